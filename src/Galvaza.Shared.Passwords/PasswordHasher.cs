using System.Security.Cryptography;
using System.Text;

namespace Galvaza.Shared.Passwords;

/// <summary>
/// Provides cryptographic primitives for password hashing and verification.
/// Uses PBKDF2 with SHA3-512 for algorithmic diversity from SHA-2.
/// </summary>
public class PasswordHasher : IPasswordHasher
{
    private const int SaltSize = 32;    // 256-bit salt
    private const int HashSize = 64;    // 512-bit hash
    /// <summary>
    /// Iterations, HashSize and Algorithm are not stored with the hash. Changing any of them makes
    /// every existing hash fail verification.
    /// </summary>
    private const int Iterations = 1000000; // 1 Million iterations for brute-force resistance

    // Use SHA3-512 for password hashing to avoid SHA-2 dependence
    // SHA-3 is built on Keccak, distinct from the SHA-2 family.
    private static readonly HashAlgorithmName Algorithm = HashAlgorithmName.SHA3_512;

    /// <summary>
    /// Generates a cryptographically secure hash and random salt for a given password.
    /// </summary>
    /// <param name="password">The plain-text password to hash.</param>
    /// <returns>A tuple containing the Base64-encoded hash and the Base64-encoded salt.</returns>
    /// <exception cref="ArgumentNullException">Thrown if the password is null or empty.</exception>
    public (string Hash, string Salt) HashPassword(string password)
    {
        // An empty password throws ArgumentNullException too, not only null.
        if (string.IsNullOrEmpty(password)) throw new ArgumentNullException(nameof(password));

        // Generates a random salt to ensure rainbow tables are unfeasible.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
            password: Encoding.UTF8.GetBytes(password),
            salt: salt,
            iterations: Iterations,
            hashAlgorithm: Algorithm,
            outputLength: HashSize);

        // 64 hash bytes become 88 Base64 characters; 32 salt bytes become 44.
        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
    }

    /// <summary>
    /// Verifies if a provided plain-text password matches a stored hash and salt.
    /// </summary>
    /// <param name="password">The plain-text password to verify.</param>
    /// <param name="storedHash">The Base64-encoded stored hash.</param>
    /// <param name="storedSalt">The Base64-encoded stored salt.</param>
    /// <returns>True if the password is valid; otherwise, false.</returns>
    public bool VerifyPassword(string password, string storedHash, string storedSalt)
    {
        // Empty inputs are refused before the costly derivation runs.
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storedHash) || string.IsNullOrEmpty(storedSalt))
            return false;

        // Malformed Base64 in the stored values yields false rather than an exception.
        try
        {
            byte[] salt = Convert.FromBase64String(storedSalt);
            // A stored hash of a length other than 64 bytes fails the comparison below instead of
            // throwing.
            byte[] hash = Convert.FromBase64String(storedHash);

            byte[] inputHash = Rfc2898DeriveBytes.Pbkdf2(
                password: Encoding.UTF8.GetBytes(password),
                salt: salt,
                iterations: Iterations,
                hashAlgorithm: Algorithm,
                outputLength: HashSize);

            // Constant-time comparison to mitigate timing attacks
            return CryptographicOperations.FixedTimeEquals(inputHash, hash);
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Static convenience wrapper for password check primitives.
/// </summary>
public static class PasswordService
{
    /// <summary>
    /// One shared instance serves every call; it holds no state.
    /// </summary>
    private static readonly PasswordHasher Hasher = new();

    /// <summary>
    /// Same output format as the instance method, so either form can verify the other's hashes.
    /// </summary>
    public static (string Hash, string Salt) HashPassword(this string password) 
        => Hasher.HashPassword(password);

    public static bool Verify(this string password, string storedHash, string storedSalt) 
        => Hasher.VerifyPassword(password, storedHash, storedSalt);
}
