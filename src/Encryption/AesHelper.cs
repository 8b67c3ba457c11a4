using System.Security.Cryptography;
using System.Text;

namespace Galvaza.Shared.Encryption;

/// <summary>
/// AES-256-GCM encryption of strings. The key is derived from the key string with SHA-256;
/// each ciphertext carries its own random nonce and authentication tag.
/// </summary>
public static class AesHelper
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// Encrypts a string and returns the Base64 of nonce, tag and ciphertext.
    /// </summary>
    public static string Encrypt(string plainText, string key)
    {
        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
        // Layout is nonce (12) | tag (16) | ciphertext (same length as the UTF-8 text). For
        // example, 5 text bytes give 33 bytes, or 44 Base64 characters.
        byte[] output = new byte[NonceSize + TagSize + plainBytes.Length];
        Span<byte> nonce = output.AsSpan(0, NonceSize);
        // A fresh nonce on every call, so the same text and key never give the same output twice.
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(DeriveKey(key), TagSize);
        aes.Encrypt(nonce, plainBytes, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(output);
    }

    /// <summary>
    /// Decrypts a string encrypted by <see cref="Encrypt" /> with the same key.
    /// </summary>
    public static string Decrypt(string cipherText, string key)
    {
        byte[] input = Convert.FromBase64String(cipherText);
        byte[] plainBytes = new byte[input.Length - NonceSize - TagSize];

        using var aes = new AesGcm(DeriveKey(key), TagSize);
        // Throws a CryptographicException when the key differs or any byte was altered.
        aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize + TagSize), input.AsSpan(NonceSize, TagSize), plainBytes);
        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// Any key string, of any length, becomes a 32-byte AES-256 key.
    /// </summary>
    private static byte[] DeriveKey(string key) => SHA256.HashData(Encoding.UTF8.GetBytes(key));
}
