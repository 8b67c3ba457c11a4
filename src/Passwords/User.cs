namespace Galvaza.Shared.Passwords;

/// <summary>
/// A user account. The identifier is stored only as a keyed hash and, when an encryption key is set, encrypted.
/// </summary>
public class User
{
    public Guid Id { get; set; }

    /// <summary>
    /// Lookups match this keyed hash, so a different pepper leaves existing users unfindable.
    /// </summary>
    public string IdentifierHash { get; set; } = string.Empty;

    /// <summary>
    /// Null when no encryption key is configured.
    /// </summary>
    public string? EncryptedIdentifier { get; set; }

    public string PasswordHash { get; set; } = string.Empty;

    public string Salt { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;

    public int FailedLoginAttempts { get; set; }

    public DateTime? LockoutEnd { get; set; }

    public DateTime? LastLoginAt { get; set; }
}
