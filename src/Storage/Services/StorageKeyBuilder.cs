/*
 * Builds the AES key bytes for DatabaseEncryptionService from several concatenated string parts.
 * The default key is those parts' UTF-8 bytes fitted to exactly 32 bytes. A user key is the
 * SHA-256 hash of the same parts followed by the user id, which is always 32 bytes and so also an
 * AES-256 key.
 */
using System.Security.Cryptography;
using System.Text;

namespace Peltebex.ProofMate.Storage.Services;

internal static class StorageKeyBuilder
{
    private static readonly char[] Value = ['K', 'E', 'Y', '_', 'P', 'A', 'R', 'T', '_', 'B'];

    private static string PartA() => "KEY_PART_A";
    private static string PartB() => new(Value);
    private static string PartC() => Encoding.UTF8.GetString(Convert.FromBase64String(""));
    /// <summary>
    /// Removes every underscore from the returned text before it joins the key material.
    /// </summary>
    private static string HiddenPart() => GetObscurePart().Replace("_", string.Empty);
    private static string GetObscurePart() => "_KEY_PART_D";

    internal static byte[] GetDefaultKeyBytes()
    {
        var combined = PartA() + PartB() + PartC() + HiddenPart();
        var bytes = Encoding.UTF8.GetBytes(combined);
        return CombinePreferSuffix(bytes, []);
    }

    internal static byte[] GetUserKeyBytes(string userId)
    {
        using var sha = SHA256.Create();
        var data = Encoding.UTF8.GetBytes(PartA() + PartB() + PartC() + HiddenPart() + userId);
        return sha.ComputeHash(data);
    }

    /// <summary>
    /// Fits bytes into exactly 32. A suffix of 32 or more bytes supplies its last 32. Otherwise the
    /// suffix fills the end, the tail of the base fills the space before it, and any front bytes
    /// left over stay zero. With an empty suffix, a 40-byte base keeps its last 32 bytes, while a
    /// 20-byte base lands at offsets 12 to 31 after 12 zero bytes.
    /// </summary>
    private static byte[] CombinePreferSuffix(byte[] baseBytes, byte[] suffixBytes)
    {
        var result = new byte[32];

        if (suffixBytes.Length >= 32)
        {
            Buffer.BlockCopy(suffixBytes, suffixBytes.Length - 32, result, 0, 32);
            return result;
        }

        var suffixLength = suffixBytes.Length;

        if (suffixLength > 0)
            Buffer.BlockCopy(suffixBytes, 0, result, 32 - suffixLength, suffixLength);

        var remain = 32 - suffixLength;
        var baseTake = Math.Min(remain, baseBytes.Length);

        if (baseTake > 0)
        {
            var baseSkip = baseBytes.Length - baseTake;
            var resultOffset = remain - baseTake;
            Buffer.BlockCopy(baseBytes, baseSkip, result, resultOffset, baseTake);
        }

        return result;
    }
}
