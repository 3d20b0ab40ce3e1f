/*
 * Wraps file and path operations behind an interface, covering directory checks, file reads,
 * writes, copies and replacement, timestamps, temporary names and path manipulation, so callers
 * depend on this contract rather than on static file APIs.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

public interface IFileSystemService
{
    bool DirectoryExists(string path);

    void CreateDirectory(string path);

    void DeleteDirectory(string path, bool recursive);

    /// <summary>
    /// The search option defaults to TopDirectoryOnly, so subdirectories are searched only when
    /// AllDirectories is passed.
    /// </summary>
    string[] GetFiles(string path, string searchPattern, SearchOption searchOption = SearchOption.TopDirectoryOnly);

    bool FileExists(string path);

    void DeleteFile(string path);

    void ReplaceFile(string sourcePath, string destinationPath);

    void CopyFile(string sourceFileName, string destFileName, bool overwrite);

    Stream OpenRead(string path);

    FileStream CreateFile(string path);

    DateTime GetLastWriteTime(string path);

    Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken = default);

    string GetTempPath();

    string GetRandomFileName();

    string Combine(params string[] paths);

    string GetDirectoryName(string path);

    string GetFileName(string path);

    string GetFileNameWithoutExtension(string path);

    string GetExtension(string path);

    string GetRelativePath(string relativeTo, string path);

    string ChangeExtension(string path, string extension);
}
