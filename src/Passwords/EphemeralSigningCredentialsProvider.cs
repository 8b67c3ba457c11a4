using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Galvaza.Shared.Passwords;

/// <summary>
/// A signing credentials provider that uses an RSA key generated in memory.
/// </summary>
public class EphemeralSigningCredentialsProvider : ISigningCredentialsProvider
{
    /// <summary>
    /// Created once in the constructor, so every call returns the same key.
    /// </summary>
    private readonly SigningCredentials _credentials;

    /// <summary>
    /// Initializes a new instance of the <see cref="EphemeralSigningCredentialsProvider" /> class.
    /// </summary>
    /// <param name="issuer">The issuer identifying the API that issued the JWT.</param>
    /// <param name="audience">The audience for the JWT.</param>
    public EphemeralSigningCredentialsProvider(string issuer, string audience)
    {
        // The key lives only in this instance's memory. Tokens it signs cannot be verified after a
        // restart or by another instance.
        _credentials = new SigningCredentials(new RsaSecurityKey(RSA.Create(2048)), SecurityAlgorithms.RsaSha256);
        Issuer = issuer;
        Audience = audience;
    }

    public string Issuer { get; }
    public string Audience { get; }

    /// <inheritdoc />
    public Task<SigningCredentials> GetCredentialsAsync() => Task.FromResult(_credentials);
}
