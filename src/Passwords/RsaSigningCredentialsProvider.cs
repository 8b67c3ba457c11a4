using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;

namespace Galvaza.Shared.Passwords;

/// <summary>
/// A signing credentials provider that uses an RSA private key given as PEM text.
/// </summary>
public class RsaSigningCredentialsProviderFromContent : ISigningCredentialsProvider
{
    private readonly SigningCredentials _credentials;

    /// <summary>
    /// Initializes a new instance of the <see cref="RsaSigningCredentialsProviderFromContent" /> class.
    /// </summary>
    /// <param name="pemContent">The PEM text of the RSA private key.</param>
    /// <param name="issuer">The issuer identifying the API that issued the JWT.</param>
    /// <param name="audience">The audience for the JWT.</param>
    public RsaSigningCredentialsProviderFromContent(string pemContent, string issuer, string audience)
    {
        var rsa = RSA.Create();
        // Throws if the text holds no importable key PEM. Bad key text therefore fails when the
        // provider is constructed, not at the first signing.
        rsa.ImportFromPem(pemContent);
        // RS256: validators need only the public half of this key.
        _credentials = new SigningCredentials(new RsaSecurityKey(rsa), SecurityAlgorithms.RsaSha256);
        Issuer = issuer;
        Audience = audience;
    }

    /// <summary>
    /// Must equal the ValidIssuer the bearer handler checks, or every token is refused.
    /// </summary>
    public string Issuer { get; }
    /// <summary>
    /// Must equal the ValidAudience the bearer handler checks.
    /// </summary>
    public string Audience { get; }

    /// <inheritdoc />
    public Task<SigningCredentials> GetCredentialsAsync() => Task.FromResult(_credentials);
}

/// <summary>
/// A signing credentials provider that uses the RSA private key in a PEM file.
/// </summary>
public class RsaSigningCredentialsProvider : RsaSigningCredentialsProviderFromContent
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RsaSigningCredentialsProvider" /> class.
    /// </summary>
    /// <param name="pemPath">The path of the PEM file holding the RSA private key.</param>
    /// <param name="issuer">The issuer identifying the API that issued the JWT.</param>
    /// <param name="audience">The audience for the JWT.</param>
    public RsaSigningCredentialsProvider(string pemPath, string issuer, string audience)
        : base(File.ReadAllText(pemPath), issuer, audience)
    {
    }
}
