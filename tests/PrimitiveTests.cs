/*
 * Tests the building blocks on their own, without the host: password hashing, identifier hashing
 * and encryption, each password rule, RS256 session tokens from a PEM key, and option binding from
 * GALVAZA_IDENTITY_* configuration keys.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Galvaza.Shared.Passwords.Tests;

/// <summary>
/// Password hashing, identifier hashing and encryption, password rules, signing keys and registration.
/// </summary>
public class PrimitiveTests
{
    [Fact]
    public void PasswordHash_VerifiesOnlyTheSamePassword()
    {
        // HashPassword and Verify are used here as string extension methods, alongside the
        // PasswordHasher class.
        var (hash, salt) = "Str0ng!pass".HashPassword();

        Assert.True(new PasswordHasher().VerifyPassword("Str0ng!pass", hash, salt));
        // A change of one letter's case fails verification.
        Assert.False("Str0ng!pasS".Verify(hash, salt));
        // A stored hash that is not Base64 gives false instead of an exception.
        Assert.False("Str0ng!pass".Verify("not base64!", salt));
        // An empty password throws ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => "".HashPassword());
    }

    [Fact]
    public void Identifier_HashedNormalizedWithPepper_EncryptedOnlyWithKey()
    {
        var hasher = new IdentifierHasher(Options.Create(new GalvazaIdentityOptions { Pepper = "pepper" }));
        // Identifiers are trimmed and lowercased before hashing, so "  ALICE " hashes like
        // "alice".
        Assert.Equal(hasher.HashIdentifier("alice"), hasher.HashIdentifier("  ALICE "));
        // The pepper keys the hash, so a different pepper gives a different hash for the same
        // identifier.
        Assert.NotEqual(hasher.HashIdentifier("alice"), new IdentifierHasher(Options.Create(new GalvazaIdentityOptions { Pepper = "other" })).HashIdentifier("alice"));
        // A whitespace-only identifier throws ArgumentException.
        Assert.Throws<ArgumentException>(() => hasher.HashIdentifier(" "));
        // Without an EncryptionKey, encryption returns null.
        Assert.Null(hasher.EncryptIdentifier("alice"));

        var encrypting = new IdentifierHasher(Options.Create(new GalvazaIdentityOptions { Pepper = "pepper", EncryptionKey = "key" }));
        string encrypted = encrypting.EncryptIdentifier(" Alice ")!;
        // Two encryptions of the same identifier differ.
        Assert.NotEqual(encrypted, encrypting.EncryptIdentifier(" Alice "));
        // Decryption returns the normalized form, "alice".
        Assert.Equal("alice", encrypting.DecryptIdentifier(encrypted));
        // A hasher without the key returns null instead of decrypting.
        Assert.Null(hasher.DecryptIdentifier(encrypted));
    }

    [Fact]
    public void PasswordRules_EachSwitchOnAndOff()
    {
        // Under default options each password breaks exactly one rule, and its lambda relaxes only
        // that rule. For example, "Aa1!a" is 5 characters long and fails only the minimum of 8;
        // setting the minimum to 5 makes it valid.
        var cases = new (string Password, string Error, Action<GalvazaIdentityOptions> SwitchOff)[]
        {
            ("Aa1!a", "at least 8 characters", o => o.RequiredMinLength = 5),
            ("Aaaaaaa!", "digit", o => o.RequireDigit = false),
            ("AAAAAAA1!", "lowercase", o => o.RequireLowercase = false),
            ("aaaaaaa1!", "uppercase", o => o.RequireUppercase = false),
            ("Aaaaaaa1", "non-alphanumeric", o => o.RequireNonAlphanumeric = false),
        };
        foreach (var (password, error, switchOff) in cases)
        {
            var options = new GalvazaIdentityOptions();
            // The first validator checks the password against the defaults; the second is built
            // only after the same options object has been changed.
            var (isValid, errors) = new PasswordValidator(Options.Create(options)).Validate(password);
            Assert.False(isValid);
            // Assert.Single requires exactly one error message.
            Assert.Contains(error, Assert.Single(errors));

            switchOff(options);
            Assert.True(new PasswordValidator(Options.Create(options)).Validate(password).IsValid, password);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SessionToken_SignedWithPemKey_ValidatesAgainstItsPublicHalf(bool fromFile)
    {
        // A fresh key is passed to the library as PEM, either as text or through a temporary file,
        // depending on fromFile.
        using var rsa = RSA.Create(2048);
        string pem = rsa.ExportRSAPrivateKeyPem();
        string path = Path.GetTempFileName();
        File.WriteAllText(path, pem);
        var services = new ServiceCollection().AddGalvazaIdentity(o =>
        {
            o.PemContent = fromFile ? null : pem;
            o.PemPath = fromFile ? path : null;
            o.Issuer = "issuer";
            o.Audience = "audience";
            o.TokenExpirationDays = 3;
        }).BuildServiceProvider();
        var userId = Guid.NewGuid();

        string token = await services.GetRequiredService<ITokenService>().GenerateTokenAsync(userId);
        File.Delete(path);

        // Only the public half is given to the validator, so success shows that the token was
        // signed with the matching private key.
        new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
        {
            ValidIssuer = "issuer",
            ValidAudience = "audience",
            IssuerSigningKey = new RsaSecurityKey(rsa.ExportParameters(false)),
        }, out var validated);
        var jwt = (JwtSecurityToken)validated;
        Assert.Equal(SecurityAlgorithms.RsaSha256, jwt.Header.Alg);
        Assert.Equal(userId.ToString(), jwt.Subject);
        // The expiry must fall within one minute of three days from now, matching
        // TokenExpirationDays = 3.
        Assert.InRange(jwt.ValidTo, DateTime.UtcNow.AddDays(3).AddMinutes(-1), DateTime.UtcNow.AddDays(3).AddMinutes(1));
    }

    [Fact]
    public void AddGalvazaIdentity_FromConfiguration_ReadsIdentityKeys()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["GALVAZA_IDENTITY_KEY_PATH"] = "/keys/identity.pem",
            ["GALVAZA_IDENTITY_ISSUER"] = "issuer",
            ["GALVAZA_IDENTITY_AUDIENCE"] = "audience",
            ["GALVAZA_IDENTITY_PEPPER"] = "pepper",
            ["GALVAZA_IDENTITY_ENCRYPTION_KEY"] = "key",
            ["GALVAZA_IDENTITY_TOKEN_EXPIRATION_DAYS"] = "3",
            ["GALVAZA_IDENTITY_MAX_FAILED_ATTEMPTS"] = "2",
            ["GALVAZA_IDENTITY_LOCKOUT_MINUTES"] = "9",
        }).Build();

        // The options are read back through IOptions after the configuration has been bound.
        var o = new ServiceCollection().AddGalvazaIdentity(config).BuildServiceProvider().GetRequiredService<IOptions<GalvazaIdentityOptions>>().Value;

        // KEY_PATH maps to PemPath, MAX_FAILED_ATTEMPTS to MaxFailedLoginAttempts and
        // LOCKOUT_MINUTES to LockoutDurationMinutes; the other keys map to the options of the same
        // name.
        Assert.Equal(("/keys/identity.pem", "issuer", "audience", "pepper", "key", 3, 2, 9),
            (o.PemPath, o.Issuer, o.Audience, o.Pepper, o.EncryptionKey, o.TokenExpirationDays, o.MaxFailedLoginAttempts, o.LockoutDurationMinutes));
    }
}
