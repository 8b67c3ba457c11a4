using Microsoft.IdentityModel.Tokens;

namespace Galvaza.Shared.Passwords;

/// <summary>
/// Provides the credentials, issuer and audience used to sign JWT session tokens.
/// </summary>
public interface ISigningCredentialsProvider
{
    /// <summary>
    /// Gets the issuer identifying the API that issued the JWT.
    /// </summary>
    string Issuer { get; }

    /// <summary>
    /// Gets the audience for the JWT.
    /// </summary>
    string Audience { get; }

    /// <summary>
    /// Gets the credentials used to sign the JWT.
    /// </summary>
    Task<SigningCredentials> GetCredentialsAsync();
}
