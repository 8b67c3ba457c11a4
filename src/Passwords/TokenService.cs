/*
 * Builds a JWT whose only claim is the user id as subject. The issuer, audience and signing
 * credentials come from the credentials provider, and the lifetime comes from the options.
 */
using Microsoft.Extensions.Options;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace Galvaza.Shared.Passwords;

/// <summary>
/// Issues RS256 JWT session tokens signed with the credentials of the <see cref="ISigningCredentialsProvider" />.
/// </summary>
public class TokenService : ITokenService
{
    private readonly ISigningCredentialsProvider _credentialsProvider;
    private readonly GalvazaIdentityOptions _options;

    public TokenService(ISigningCredentialsProvider credentialsProvider, IOptions<GalvazaIdentityOptions> options)
    {
        _credentialsProvider = credentialsProvider;
        _options = options.Value;
    }

    /// <inheritdoc />
    public async Task<string> GenerateTokenAsync(Guid userId)
    {
        var token = new JwtSecurityToken(
            issuer: _credentialsProvider.Issuer,
            audience: _credentialsProvider.Audience,
            claims: new[] { new Claim(JwtRegisteredClaimNames.Sub, userId.ToString()) },
            expires: DateTime.UtcNow.AddDays(_options.TokenExpirationDays),
            signingCredentials: await _credentialsProvider.GetCredentialsAsync());

        // WriteToken signs the token with the given credentials and returns the compact
        // header.payload.signature string.
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
