using Galvaza.Shared.Encryption;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;

namespace Galvaza.Shared.Passwords;

public class IdentifierHasher : IIdentifierHasher
{
    private readonly GalvazaIdentityOptions _options;

    public IdentifierHasher(IOptions<GalvazaIdentityOptions> options)
    {
        _options = options.Value;
    }

    public string HashIdentifier(string identifier)
    {
        // Blank or whitespace-only input throws instead of producing a digest.
        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new ArgumentException("Identifier cannot be empty.", nameof(identifier));
        }

        // Normalize the identifier (e.g., lowercase, trim whitespace)
        string normalized = identifier.Trim().ToLowerInvariant();

        byte[] pepperBytes = Encoding.UTF8.GetBytes(_options.Pepper);
        byte[] identifierBytes = Encoding.UTF8.GetBytes(normalized);

        // Keyed hash (MAC) of the identifier using the server pepper
        byte[] hashBytes = HMACSHA256.HashData(pepperBytes, identifierBytes);
        // The 32 HMAC bytes become 64 hex characters, and ToHexString emits uppercase, so
        // lowercasing keeps stored hashes in one form.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    public string? EncryptIdentifier(string identifier)
    {
        // Returns null instead of throwing when the identifier is blank or no encryption key is
        // configured.
        if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrWhiteSpace(_options.EncryptionKey))
        {
            return null;
        }

        // Decrypting gives back this trimmed, lowercased form, not the caller's original text.
        string normalized = identifier.Trim().ToLowerInvariant();
        return AesHelper.Encrypt(normalized, _options.EncryptionKey);
    }

    public string? DecryptIdentifier(string encryptedIdentifier)
    {
        if (string.IsNullOrWhiteSpace(encryptedIdentifier) || string.IsNullOrWhiteSpace(_options.EncryptionKey))
        {
            return null;
        }

        return AesHelper.Decrypt(encryptedIdentifier, _options.EncryptionKey);
    }
}
