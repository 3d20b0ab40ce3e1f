/*
 * Implements IFileSystemService by passing each call straight to System.IO's Directory, File and
 * Path, so other code can work against the interface.
 */
using Peltebex.ProofMate.Abstractions;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 本地文件系统
/// </summary>
public sealed class FileSystemService : IFileSystemService
{
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    /// <summary>
    /// Directory.Delete throws IOException on a folder that is not empty unless recursive is true.
    /// </summary>
    public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);
    public string[] GetFiles(string path, string searchPattern, SearchOption searchOption = SearchOption.TopDirectoryOnly)
        => Directory.GetFiles(path, searchPattern, searchOption);
    public bool FileExists(string path) => File.Exists(path);
    /// <summary>
    /// File.Delete does not treat a missing file as an error.
    /// </summary>
    public void DeleteFile(string path) => File.Delete(path);
    /// <summary>
    /// A move with overwrite, so an existing destination is replaced and the source path no longer
    /// exists afterwards.
    /// </summary>
    public void ReplaceFile(string sourcePath, string destinationPath) => File.Move(sourcePath, destinationPath, true);
    public void CopyFile(string sourceFileName, string destFileName, bool overwrite) => File.Copy(sourceFileName, destFileName, overwrite);
    public Stream OpenRead(string path) => File.OpenRead(path);
    /// <summary>
    /// File.Create truncates an existing file. The caller owns the returned stream and must dispose
    /// it.
    /// </summary>
    public FileStream CreateFile(string path) => File.Create(path);
    /// <summary>
    /// The result is local time. A missing file yields a fixed default value rather than an
    /// exception.
    /// </summary>
    public DateTime GetLastWriteTime(string path) => File.GetLastWriteTime(path);
    public Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken = default)
        => File.WriteAllTextAsync(path, contents, cancellationToken);
    public string GetTempPath() => Path.GetTempPath();
    /// <summary>
    /// Only a name is produced; no file is created, unlike Path.GetTempFileName.
    /// </summary>
    public string GetRandomFileName() => Path.GetRandomFileName();
    public string Combine(params string[] paths) => Path.Combine(paths);
    /// <summary>
    /// GetDirectoryName returns null for a root, empty or null path. That case becomes an empty
    /// string here, so callers get no null.
    /// </summary>
    public string GetDirectoryName(string path) => Path.GetDirectoryName(path) ?? string.Empty;
    public string GetFileName(string path) => Path.GetFileName(path);
    public string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);
    public string GetExtension(string path) => Path.GetExtension(path);
    public string GetRelativePath(string relativeTo, string path) => Path.GetRelativePath(relativeTo, path);
    public string ChangeExtension(string path, string extension) => Path.ChangeExtension(path, extension);
}
