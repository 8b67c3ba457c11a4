namespace Galvaza.Shared.Passwords;

/// <summary>
/// Hashes passwords with a random salt and verifies passwords against a stored hash and salt.
/// </summary>
public interface IPasswordHasher
{
    /// <summary>
    /// Generates a hash and random salt for a given password.
    /// </summary>
    (string Hash, string Salt) HashPassword(string password);

    /// <summary>
    /// Verifies if a provided plain-text password matches a stored hash and salt.
    /// </summary>
    bool VerifyPassword(string password, string storedHash, string storedSalt);
}
