/*
 * Checks, backs up, deletes and moves SQLite project files together with their -wal, -shm and
 * -journal companion files. CanOpenAsync runs the cheap header check first, so files without the
 * SQLite header never reach a SQLite connection. BackupInvalidFile moves the main file away and
 * then reuses DeleteAll to clear its companions. EnsureFileReleasedAsync clears the connection
 * pools and then polls until the file can be opened exclusively.
 */
using Microsoft.Data.Sqlite;

namespace Peltebex.ProofMate.Storage.Infrastructure;

public static class ProjectFileConstants
{
    public const string PrfExtension = ".prf";
}

/// <summary>
/// .prf 文件（SQLite）及其伴生文件（-wal / -shm / -journal）的磁盘操作。
/// </summary>
public static class SqliteProjectFileHelper
{
    private static readonly byte[] SqliteHeader = "SQLite format 3\0"u8.ToArray();
    private static readonly string[] SidecarSuffixes = ["-wal", "-shm", "-journal"];

    /// <summary>文件头是否为 SQLite 格式。</summary>
    public static bool LooksLikeSqliteFile(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the header be read even while a SQLite connection has the
            // file open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = new byte[SqliteHeader.Length];
            // A file shorter than the 16-byte header gives a short read, so this returns false.
            return stream.Read(header, 0, header.Length) == header.Length && header.AsSpan().SequenceEqual(SqliteHeader);
        }
        catch (IOException)
        {
            // A missing file also ends up here, because FileNotFoundException is an IOException.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>能否作为 SQLite 数据库打开并读取结构。</summary>
    public static async Task<bool> CanOpenAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!LooksLikeSqliteFile(path))
            return false;

        try
        {
            // Pooling is off so that no pooled handle keeps the file open after this check.
            await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString());
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // Opening alone may not read the file; querying sqlite_master makes SQLite read the
            // schema, so a corrupt database throws SqliteException here.
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master;";
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    /// <summary>把无法使用的文件改名备份，伴生文件一并删除。</summary>
    public static void BackupInvalidFile(string path)
    {
        // The name is precise only to the second, so two backups of one file within the same
        // second overwrite each other.
        var backupPath = $"{path}.invalid-{DateTime.Now:yyyyMMddHHmmss}.bak";
        File.Move(path, backupPath, overwrite: true);
        // The main file is already moved, so this only removes leftover companions; File.Delete
        // does not throw for missing files.
        DeleteAll(path);
    }

    /// <summary>删除 .prf 及其伴生文件。</summary>
    public static void DeleteAll(string path)
    {
        File.Delete(path);
        foreach (var suffix in SidecarSuffixes)
        {
            File.Delete(path + suffix);
        }
    }

    /// <summary>移动 .prf 及其伴生文件；目标处遗留的伴生文件被覆盖。</summary>
    public static void MoveAll(string path, string destination)
    {
        // Without overwrite this throws if destination already exists, before any companion file
        // is moved.
        File.Move(path, destination);
        foreach (var suffix in SidecarSuffixes)
        {
            if (File.Exists(path + suffix))
                File.Move(path + suffix, destination + suffix, overwrite: true);
        }
    }

    /// <summary>等待 SQLite 句柄释放，直到文件可被独占打开。</summary>
    public static async Task EnsureFileReleasedAsync(string path, CancellationToken cancellationToken = default)
    {
        // Clearing the pools closes idle pooled connections that would otherwise still hold a
        // handle on the file.
        SqliteConnection.ClearAllPools();
        // Attempts 0 to 19 retry after a 100 ms pause, so after about two seconds the IOException
        // from attempt 20 propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return;
                }
            }
            catch (IOException) when (attempt < 20)
            {
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
