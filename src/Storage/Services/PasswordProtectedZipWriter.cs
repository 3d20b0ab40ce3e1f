using ICSharpCode.SharpZipLib.Zip;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>把目录打包成以密码（AES-256）保护的 ZIP。</summary>
public static class PasswordProtectedZipWriter
{
    public static void CreateFromDirectory(string sourceDirectory, string zipPath, string password)
    {
        var fastZip = new FastZip
        {
            Password = password,
            EntryEncryptionMethod = ZipEncryptionMethod.AES256,
            CreateEmptyDirectories = true
        };
        fastZip.CreateZip(zipPath, sourceDirectory, recurse: true, fileFilter: null);
    }
}
