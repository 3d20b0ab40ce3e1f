/*
 * Tests DatabaseEncryptionService. Storage ciphertext decrypts only under the same user string,
 * while export ciphertext decrypts under any user string through the default-key fallback.
 * SafeDecrypt turns a CryptographicException from a wrong key into null, so a wrong key may either
 * throw or return other text.
 */
using Peltebex.ProofMate.Storage.Services;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public class StorageEncryptionTests
{
    [Fact]
    public void PageText_IsReadBackOnlyWithTheSameUsersKey()
    {
        var service = new DatabaseEncryptionService();
        var cipher = service.EncryptForStorage("བཀྲ་ཤིས་ 校对文本", "user-1");

        Assert.NotEqual("བཀྲ་ཤིས་ 校对文本", cipher);
        Assert.Equal("བཀྲ་ཤིས་ 校对文本", service.DecryptForStorage(cipher, "user-1"));
        // With a wrong key the result is null (padding rejected) or garbled text; both pass.
        Assert.NotEqual("བཀྲ་ཤིས་ 校对文本", SafeDecrypt(service, cipher, "user-2"));
    }

    [Fact]
    public void PackageText_IsReadIntactByEveryOtherUser_ThroughTheDefaultKeyFallback()
    {
        var service = new DatabaseEncryptionService();
        var cipher = service.EncryptForExport("{\"words_result\":[]} 校对");

        // A wrong user key passes AES padding about once in 256 tries; the fallback must still win.
        Assert.All(Enumerable.Range(0, 3000), i =>
            Assert.Equal("{\"words_result\":[]} 校对", service.DecryptForStorage(cipher, "user-" + i)));
    }

    private static string? SafeDecrypt(DatabaseEncryptionService service, string cipher, string user)
    {
        try { return service.DecryptForStorage(cipher, user); }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }
}
