namespace Galvaza.Shared.Passwords;

/// <summary>
/// Hashes, encrypts and decrypts user identifiers so that they are never stored in plain text.
/// </summary>
public interface IIdentifierHasher
{
    /// <summary>
    /// Returns the keyed hash of the normalized identifier, used for lookups.
    /// </summary>
    string HashIdentifier(string identifier);

    /// <summary>
    /// Encrypts the normalized identifier, or returns null when no encryption key is set.
    /// </summary>
    string? EncryptIdentifier(string identifier);

    /// <summary>
    /// Decrypts an identifier encrypted by <see cref="EncryptIdentifier"/>, or returns null when no encryption key is set.
    /// </summary>
    string? DecryptIdentifier(string encryptedIdentifier);
}
