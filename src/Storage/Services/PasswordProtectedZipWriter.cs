using ICSharpCode.SharpZipLib.Zip;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>把目录打包成以密码（ZipCrypto）保护的 ZIP：打开工程包时按 ZipInputStream 解压，它不支持 AES。</summary>
public static class PasswordProtectedZipWriter
{
    public static void CreateFromDirectory(string sourceDirectory, string zipPath, string password)
    {
        var fastZip = new FastZip
        {
            Password = password,
            CreateEmptyDirectories = true
        };
        // This recurses into subfolders and keeps empty folders, so the package mirrors the whole
        // directory tree.
        fastZip.CreateZip(zipPath, sourceDirectory, recurse: true, fileFilter: null);
    }
}
