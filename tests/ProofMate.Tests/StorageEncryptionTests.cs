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
        Assert.NotEqual("བཀྲ་ཤིས་ 校对文本", SafeDecrypt(service, cipher, "user-2"));
    }

    private static string? SafeDecrypt(DatabaseEncryptionService service, string cipher, string user)
    {
        try { return service.DecryptForStorage(cipher, user); }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }
}
