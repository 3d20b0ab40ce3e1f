using ICSharpCode.SharpZipLib.Zip;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>用密码解压 ZIP（AES 或 ZipCrypto 均可）。</summary>
public static class PasswordProtectedZipExtractor
{
    public static void ExtractToDirectory(string zipPath, string targetDirectory, string password)
    {
        var fastZip = new FastZip { Password = password };
        // A null file filter extracts every entry.
        fastZip.ExtractZip(zipPath, targetDirectory, fileFilter: null);
    }
}
