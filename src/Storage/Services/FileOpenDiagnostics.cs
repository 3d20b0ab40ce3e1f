using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>打开文件时写日志用的文件描述。</summary>
public static class FileOpenDiagnostics
{
    public static string Describe(FileDataInfo? file, bool isPrfProjectOpen)
    {
        // A null file still yields a log line, so callers may log before checking.
        if (file is null)
            return "文件=null";

        return $"文件={file.FileName} | ImageId={file.ImageId} | ImageBizId={file.ImageBizId} | 路径={file.FilePath} | 本地路径={file.LocalFilePath} | 已打开PRF={isPrfProjectOpen} | 锁定={file.IsLock} | 已OCR={file.IsOcr}";
    }
}
