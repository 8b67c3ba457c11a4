using System.Security.Cryptography;

namespace Galvaza.Shared.Passwords;

/// <summary>
/// Settings shared by the identity services. Pepper gets a fresh random 32-byte value for every
/// instance. Unless it is configured, reset tokens stop verifying after a restart and differ
/// between processes. When both PemContent and PemPath are set, the registration code uses
/// PemContent. Numeric settings are not range-checked. A MaxFailedLoginAttempts of 0 or less locks
/// the account on the first failed login, because the incremented count is already at or above it.
/// </summary>
public class GalvazaIdentityOptions
{
    /// <summary>
    /// File path to the PEM containing the RSA private key used to sign JWT tokens.
    /// If neither a path nor content is specified, an ephemeral key is used.
    /// </summary>
    public string? PemPath { get; set; }

    /// <summary>
    /// The actual content of the PEM containing the RSA private key.
    /// </summary>
    public string? PemContent { get; set; }

    /// <summary>
    /// Gets or sets the key for encryption of identifiers.
    /// </summary>
    public string? EncryptionKey { get; set; }

    /// <summary>
    /// Gets or sets the issuer claim for generated JWTs.
    /// </summary>
    public string Issuer { get; set; } = "Galvaza.Shared.Passwords";

    /// <summary>
    /// Gets or sets the audience claim for generated JWTs.
    /// </summary>
    public string Audience { get; set; } = "Galvaza.Shared.Clients";

    /// <summary>
    /// Gets or sets the pepper secret used to sign password reset tokens.
    /// If not specified, an ephemeral random secret is used.
    /// </summary>
    public string Pepper { get; set; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Gets or sets the JWT session token expiration duration in days (default: 7 days).
    /// </summary>
    public int TokenExpirationDays { get; set; } = 7;

    /// <summary>
    /// Gets or sets whether account lockouts for failed logins are enabled (default: true).
    /// </summary>
    public bool EnableLockout { get; set; } = true;

    /// <summary>
    /// Gets or sets the maximum number of consecutive failed login attempts before locking the account (default: 5).
    /// </summary>
    public int MaxFailedLoginAttempts { get; set; } = 5;

    /// <summary>
    /// Gets or sets the duration in minutes to lock out an account after exceeding failed login attempts (default: 15).
    /// </summary>
    public int LockoutDurationMinutes { get; set; } = 15;

    /// <summary>
    /// Gets or sets the minimum password length requirement (default: 8).
    /// </summary>
    public int RequiredMinLength { get; set; } = 8;

    /// <summary>
    /// Gets or sets whether passwords must contain at least one digit (default: true).
    /// </summary>
    public bool RequireDigit { get; set; } = true;

    /// <summary>
    /// Gets or sets whether passwords must contain at least one lowercase letter (default: true).
    /// </summary>
    public bool RequireLowercase { get; set; } = true;

    /// <summary>
    /// Gets or sets whether passwords must contain at least one uppercase letter (default: true).
    /// </summary>
    public bool RequireUppercase { get; set; } = true;

    /// <summary>
    /// Gets or sets whether passwords must contain at least one non-alphanumeric character (default: true).
    /// </summary>
    public bool RequireNonAlphanumeric { get; set; } = true;
}
