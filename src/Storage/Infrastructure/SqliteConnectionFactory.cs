using Microsoft.Data.Sqlite;

namespace Peltebex.ProofMate.Storage.Infrastructure;

public sealed class SqliteConnectionFactory : IDisposable
{
    /// <summary>
    /// Count of 1 and maximum of 1, so only one of InitializeAsync, CloseAsync or Dispose runs at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SqliteConnection? _connection;
    private string? _connectionString;
    private bool _disposed;

    public bool IsInitialized => _connection is not null;

    public async Task InitializeAsync(string databasePath, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var targetCs = BuildConnectionString(databasePath);
            // The open connection is kept only when the connection string matches and the file
            // still exists on disk; if the file was deleted, the code falls through to close and
            // recreate it.
            if (_connection is not null && string.Equals(_connectionString, targetCs, StringComparison.Ordinal))
            {
                if (File.Exists(databasePath))
                    return;
            }

            await CloseCoreAsync().ConfigureAwait(false);

            // For a bare file name GetDirectoryName gives an empty string, and no directory is
            // created.
            var directory = Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            _connection = new SqliteConnection(targetCs);
            await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // Stored from the opened connection so the reuse check in a later InitializeAsync
            // compares against it.
            _connectionString = _connection.ConnectionString;
            await ApplyPerformancePragmasAsync(_connection, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken = default)
    {
        if (_connection is null)
        {
            throw new InvalidOperationException("SQLite connection is not initialized.");
        }

        if (_connection.State != System.Data.ConnectionState.Open)
        {
            await _connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await ApplyPerformancePragmasAsync(_connection, cancellationToken).ConfigureAwait(false);
        }

        return _connection;
    }

    /// <summary>
    /// Sets WAL journaling, NORMAL sync, in-memory temp storage, a memory-map size and foreign-key
    /// enforcement; foreign keys must be on for the ON DELETE CASCADE clauses in the schema to act.
    /// </summary>
    internal static async Task ApplyPerformancePragmasAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await ExecutePragmaAsync(connection, "journal_mode=WAL", cancellationToken).ConfigureAwait(false);
        await ExecutePragmaAsync(connection, "synchronous=NORMAL", cancellationToken).ConfigureAwait(false);
        await ExecutePragmaAsync(connection, "temp_store=MEMORY", cancellationToken).ConfigureAwait(false);
        await ExecutePragmaAsync(connection, "mmap_size=30000000000", cancellationToken).ConfigureAwait(false);
        await ExecutePragmaAsync(connection, "foreign_keys=ON", cancellationToken).ConfigureAwait(false);
    }

    private static async Task ExecutePragmaAsync(SqliteConnection connection, string pragma, CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = $"PRAGMA {pragma};";
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns memory mapping off, then runs a TRUNCATE checkpoint, which copies the WAL back into
    /// the main file and empties the WAL file; both statements run on one reused command.
    /// </summary>
    internal static async Task ExecuteReleasePragmasAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA mmap_size=0;";
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// ReadWriteCreate creates the file if it is missing; pooling is off, so closing the connection
    /// closes the file handle itself.
    /// </summary>
    private static string BuildConnectionString(string databasePath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = false
        };

        return builder.ToString();
    }

    public async Task CloseAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await CloseCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task CloseCoreAsync()
    {
        if (_connection is null)
        {
            return;
        }

        try
        {
            if (_connection.State == System.Data.ConnectionState.Open)
            {
                await ExecuteReleasePragmasAsync(_connection).ConfigureAwait(false);
            }
        }
        catch
        {
            // Non-fatal: DB may already be in a bad state (e.g. IOERR on close)
        }

        await _connection.CloseAsync().ConfigureAwait(false);
        await _connection.DisposeAsync().ConfigureAwait(false);
        _connection = null;
        _connectionString = null;
    }

    /// <summary>
    /// A second call returns at once. The first call blocks on the gate, closes synchronously, and
    /// disposes the semaphore after releasing it, so no gated method can be used afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _gate.Wait();
        try
        {
            CloseCoreAsync().GetAwaiter().GetResult();
        }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }
}
