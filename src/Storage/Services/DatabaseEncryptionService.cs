/*
 * Encrypts and decrypts text as Base64 AES with one fixed IV. The key is either derived from a
 * user id or the default key from StorageKeyBuilder. Storage calls use the user key when a user id
 * is given, and on decrypt fall back to the default key if the user key fails. Export calls always
 * use the default key, so exported text does not depend on the user.
 */
using System.Security.Cryptography;
using System.Text;
using Peltebex.ProofMate.Storage.Abstractions;

namespace Peltebex.ProofMate.Storage.Services;

public sealed class DatabaseEncryptionService : IDatabaseEncryptionService
{
    /// <summary>
    /// Used in both directions: decryption only succeeds with the same IV the text was encrypted
    /// with.
    /// </summary>
    private static readonly byte[] IV = Convert.FromBase64String("L0bKeFQ10As0kS3B9L9W9g==");

    public string EncryptForStorage(string plainText, string userId)
    {
        ArgumentNullException.ThrowIfNull(plainText);

        // A null, empty or whitespace user id selects the default key, matching the rule
        // DecryptForStorage uses.
        return string.IsNullOrWhiteSpace(userId)
            ? EncryptWithDefaultKey(plainText)
            : EncryptWithUserKey(plainText, userId);
    }

    public string EncryptForExport(string plainText)
    {
        ArgumentNullException.ThrowIfNull(plainText);
        return EncryptWithDefaultKey(plainText);
    }

    public string DecryptForStorage(string cipherText, string userId)
    {
        ArgumentNullException.ThrowIfNull(cipherText);

        // Text stored with the default key still decrypts after a user id is supplied: the
        // user-key attempt throws CryptographicException and control falls through. Malformed
        // Base64 throws FormatException instead, which is not caught here.
        if (!string.IsNullOrWhiteSpace(userId))
        {
            try
            {
                return DecryptWithUserKey(cipherText, userId);
            }
            catch (CryptographicException)
            {
                // Fallback to default key.
            }
        }

        return DecryptWithDefaultKey(cipherText);
    }

    public string DecryptForExport(string cipherText)
    {
        ArgumentNullException.ThrowIfNull(cipherText);
        return DecryptWithDefaultKey(cipherText);
    }

    private static string EncryptWithDefaultKey(string plainText)
    {
        var bytes = Encoding.UTF8.GetBytes(plainText);
        var keyBytes = StorageKeyBuilder.GetDefaultKeyBytes();
        return Convert.ToBase64String(EncryptBytes(bytes, keyBytes));
    }

    private static string EncryptWithUserKey(string plainText, string userId)
    {
        var bytes = Encoding.UTF8.GetBytes(plainText);
        var keyBytes = StorageKeyBuilder.GetUserKeyBytes(userId);
        return Convert.ToBase64String(EncryptBytes(bytes, keyBytes));
    }

    private static string DecryptWithDefaultKey(string cipherText)
    {
        var bytes = Convert.FromBase64String(cipherText);
        var keyBytes = StorageKeyBuilder.GetDefaultKeyBytes();
        return Encoding.UTF8.GetString(DecryptBytes(bytes, keyBytes));
    }

    private static string DecryptWithUserKey(string cipherText, string userId)
    {
        var bytes = Convert.FromBase64String(cipherText);
        var keyBytes = StorageKeyBuilder.GetUserKeyBytes(userId);
        try
        {
            // A wrong key still passes the padding check about once in 256 tries; its output is
            // then not UTF-8, and failing here lets the caller fall back to the default key.
            return StrictUtf8.GetString(DecryptBytes(bytes, keyBytes));
        }
        catch (DecoderFallbackException ex)
        {
            // Rewrapping the error as CryptographicException routes this case into the same
            // fallback catch in DecryptForStorage.
            throw new CryptographicException("Decrypted data is not UTF-8 text.", ex);
        }
    }

    /// <summary>
    /// Strict decoding (no BOM, throw on invalid bytes) turns a wrong-key result into an exception
    /// instead of replacement characters.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    private static byte[] EncryptBytes(byte[] plainBytes, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = IV;
        using var encryptor = aes.CreateEncryptor();
        // Aes.Create defaults to CBC with PKCS7 padding, so output is rounded up to the next
        // 16-byte block. For example, 5 bytes become 16, and 16 bytes become 32.
        return encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
    }

    private static byte[] DecryptBytes(byte[] encryptedBytes, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = IV;
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
    }
}
