/*
 * Stores and reads a project kept in one SQLite file with a .prf extension: images with their
 * blobs, OCR text, text baselines, edit revisions with line changes, per-image workflow state,
 * activity logs, settings and migration checkpoints. Dapper runs the SQL over connections handed
 * out by SqliteConnectionFactory. A project must be opened or created first, because the data
 * methods go through RequireConnectionAsync, which throws until a project path is set and the
 * factory is initialized. An image has a row Id and a separate 64-bit ImageBizId; the other tables
 * key on ImageBizId, so Id-based methods first resolve it through RequireImageBizIdAsync. Removal
 * is mainly a soft delete through an IsDeleted flag, and multi-statement changes run in
 * ExecuteInTransactionAsync, which a semaphore limits to one at a time.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Infrastructure;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Repositories;

/// <summary>
/// Repository over one open project file at a time. The connection factory is shared state for
/// every call, and the project fields switch between open and closed as OpenProjectAsync and
/// CloseProjectAsync run.
/// </summary>
public sealed class OcrRepository : IOcrRepository, IDisposable
{
    /// <summary>
    /// Supplies the SQLite connection for the current project. Its initialized state is half of the
    /// IsOpen test, and Dispose disposes it.
    /// </summary>
    private readonly SqliteConnectionFactory _connectionFactory;
    /// <summary>
    /// A semaphore with one slot, so at most one ExecuteInTransactionAsync body runs at a time on
    /// this instance. It is not reentrant: an action that calls ExecuteInTransactionAsync again on
    /// the same instance waits on itself.
    /// </summary>
    private readonly SemaphoreSlim _transactionGate = new(1, 1);
    /// <summary>
    /// Path of the open .prf file, or null when no project is open. It is set only after opening
    /// finishes and cleared on close, and it drives IsOpen.
    /// </summary>
    private string? _projectPath;
    /// <summary>
    /// User id passed to OpenProjectAsync. It is set with the path and cleared on close.
    /// </summary>
    private string? _userId;
    /// <summary>
    /// Optional display name passed to OpenProjectAsync. It is set with the path and cleared on
    /// close.
    /// </summary>
    private string? _userName;

    public OcrRepository(SqliteConnectionFactory connectionFactory)
    {
        // A null factory fails here at construction rather than on the first database call.
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
    }

    public string? ProjectPath => _projectPath;
    /// <summary>
    /// Both conditions must hold. A path without an initialized factory, or an initialized factory
    /// with no path recorded yet, counts as closed, and RequireConnectionAsync then refuses to run
    /// queries.
    /// </summary>
    public bool IsOpen => _projectPath is not null && _connectionFactory.IsInitialized;

    public async Task OpenProjectAsync(string prfPath, string userId, string? userName = null, CancellationToken cancellationToken = default)
    {
        // Rejects null, empty and whitespace-only paths before the extension check.
        ArgumentException.ThrowIfNullOrWhiteSpace(prfPath);
        // The extension test ignores case, so "book.PRF" is accepted while "book.db" or
        // "book.prf.bak" throws ArgumentException.
        if (!prfPath.EndsWith(".prf", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Project file must use .prf extension.", nameof(prfPath));
        }
        // Order matters here. The factory must know the file before it can hand out a connection,
        // and the schema initializer needs that connection to create or update tables.
        await _connectionFactory.InitializeAsync(prfPath, cancellationToken).ConfigureAwait(false);
        var connection = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await SqliteDatabaseInitializer.InitializeAsync(connection, cancellationToken).ConfigureAwait(false);

        // The fields are assigned only after all three steps above succeed. If one of them throws,
        // the path and user fields keep whatever values they held before this call. The userId is
        // stored without validation.
        _projectPath = prfPath;
        _userId = userId;
        _userName = userName;
    }

    /// <summary>
    /// Creates a fresh project file at prfPath and writes its project name. An existing file at
    /// that path is removed first, so this overwrites rather than merges.
    /// </summary>
    public async Task CreateProjectAsync(string prfPath, string projectName, string userId, string? userName = null, CancellationToken cancellationToken = default)
    {
        // Closes a project that is already open, so the factory is not re-initialized while it
        // still points at the previous file.
        if (IsOpen)
        {
            await CloseProjectAsync(cancellationToken).ConfigureAwait(false);
        }

        // An existing file at the target path is deleted through
        // SqliteProjectFileHelper.DeleteAll, so the following open starts from an empty database
        // instead of reusing old rows.
        if (File.Exists(prfPath))
        {
            SqliteProjectFileHelper.DeleteAll(prfPath);
        }

        // Opening does the validation, factory setup and schema creation. A non-.prf path
        // therefore throws from here, after any existing file at that path has already been
        // deleted above.
        await OpenProjectAsync(prfPath, userId, userName, cancellationToken).ConfigureAwait(false);
        var connection = await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Runs after the schema exists, writing the given name into the project info data of the
        // new file.
        await SqliteDatabaseInitializer.EnsureProjectInfoAsync(connection, projectName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Closes the factory's connection state and forgets the project path and user. After this,
    /// IsOpen is false and data methods throw until a project is opened again.
    /// </summary>
    public async Task CloseProjectAsync(CancellationToken cancellationToken = default)
    {
        await _connectionFactory.CloseAsync(cancellationToken).ConfigureAwait(false);
        _projectPath = null;
        _userId = null;
        _userName = null;
    }

    /// <summary>
    /// Reads the single project info row, which the SQL fixes at Id 1. Returns null when that row
    /// is absent.
    /// </summary>
    public async Task<ProjectInfoRecord?> GetProjectInfoAsync(CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT Id, Name, CreatedAt, IsReview, GroupId, LastOpenedImageBizId FROM ProjectInfo WHERE Id = 1;
            """;
        return await connection.QuerySingleOrDefaultAsync<ProjectInfoRecord>(new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Records which image was last open by its ImageBizId. Passing null clears it. If the Id 1 row
    /// is missing, the UPDATE changes nothing and no error is raised.
    /// </summary>
    public async Task SetLastOpenedImageBizIdAsync(long? imageBizId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE ProjectInfo SET LastOpenedImageBizId = @imageBizId WHERE Id = 1;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves a row Id to its ImageBizId. ExecuteScalarAsync yields null both when no row matches
    /// and when the matching row is soft-deleted, which RequireImageBizIdAsync turns into an
    /// exception.
    /// </summary>
    public async Task<long?> GetImageBizIdAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT ImageBizId FROM Images WHERE Id = @imageId AND IsDeleted = 0;
            """;
        return await connection.ExecuteScalarAsync<long?>(new CommandDefinition(sql, new { imageId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the image list for the open project in one query, returning lightweight items without
    /// image blobs, each paired with its workflow state.
    /// </summary>
    public async Task<IReadOnlyList<ProjectImageListItem>> GetImagesAsync(CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        // HasThumbnail is computed in SQL as 1 or 0 so the ThumbData blob is never transferred for
        // the list. The LEFT JOIN keeps images that have no live workflow row, and the rows are
        // ordered by PageIndex, then FileName.
        const string sql = """
            SELECT
                i.Id,
                i.ImageBizId,
                i.FileName,
                i.LocalFilePath,
                i.PageIndex,
                i.Width,
                i.Height,
                i.IsLock,
                CASE WHEN i.ThumbData IS NOT NULL THEN 1 ELSE 0 END AS HasThumbnail,
                w.ImageBizId AS WorkflowImageBizId,
                w.IsDeleted AS WorkflowIsDeleted,
                w.IsOcr,
                w.IsProcessDone,
                w.IsReviewDone,
                w.HasUnsavedEdits,
                w.LastEditTime,
                w.LastReviewTime,
                w.LastViewTime,
                w.LastReviewViewTime,
                w.ElapsedProcessTime,
                w.ElapsedReviewProcessTime
            FROM Images i
            LEFT JOIN ImageWorkflow w ON w.ImageBizId = i.ImageBizId AND w.IsDeleted = 0
            WHERE i.IsDeleted = 0
            ORDER BY i.PageIndex, i.FileName;
            """;
        // Rows land in the flat ImageListRow first, because SQLite returns 0/1 integers and the
        // workflow columns can be null when no workflow row joined.
        var rows = await connection.QueryAsync<ImageListRow>(new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => new ProjectImageListItem
        {
            Id = r.Id,
            ImageBizId = r.ImageBizId,
            FileName = r.FileName,
            LocalFilePath = r.LocalFilePath,
            PageIndex = r.PageIndex,
            Width = r.Width,
            Height = r.Height,
            IsLock = r.IsLock == 1,
            HasThumbnail = r.HasThumbnail == 1,
            Workflow = new ImageWorkflowRecord
            {
                ImageBizId = r.WorkflowImageBizId is > 0 ? r.WorkflowImageBizId.Value : r.ImageBizId,
                IsDeleted = r.WorkflowIsDeleted == 1,
                IsOcr = r.IsOcr == 1,
                IsProcessDone = r.IsProcessDone == 1,
                IsReviewDone = r.IsReviewDone == 1,
                HasUnsavedEdits = r.HasUnsavedEdits == 1,
                LastEditTime = r.LastEditTime,
                LastReviewTime = r.LastReviewTime,
                LastViewTime = r.LastViewTime,
                LastReviewViewTime = r.LastReviewViewTime,
                ElapsedProcessTime = r.ElapsedProcessTime,
                ElapsedReviewProcessTime = r.ElapsedReviewProcessTime
            }
        }).ToList();
    }

    /// <summary>
    /// Loads a full image row, including all three blobs, by row Id. There is no IsDeleted filter,
    /// so a soft-deleted image is still returned with IsDeleted set.
    /// </summary>
    public async Task<ProjectImageRecord?> GetImageAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT Id, ImageBizId, FileName, LocalFilePath, PageIndex, Width, Height,
                   ImageData, ThumbData, OriginalImageData, IsLock, IsDeleted, CreatedAt
            FROM Images WHERE Id = @imageId;
            """;
        return await connection.QuerySingleOrDefaultAsync<ProjectImageRecord>(new CommandDefinition(sql, new { imageId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns only the current ImageData blob, or null when the row or the blob is missing.
    /// Soft-deleted rows are not filtered out.
    /// </summary>
    public async Task<byte[]?> GetImageDataAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT ImageData FROM Images WHERE Id = @imageId;
            """;
        return await connection.ExecuteScalarAsync<byte[]?>(new CommandDefinition(sql, new { imageId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns only the ThumbData blob, or null. Like GetImageDataAsync, it does not filter on
    /// IsDeleted.
    /// </summary>
    public async Task<byte[]?> GetThumbnailAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT ThumbData FROM Images WHERE Id = @imageId;
            """;
        return await connection.ExecuteScalarAsync<byte[]?>(new CommandDefinition(sql, new { imageId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts a new image row and makes sure a workflow row exists for it. Returns the new row Id.
    /// </summary>
    public async Task<int> InsertImageAsync(ProjectImageRecord image, CancellationToken cancellationToken = default)
    {
        // Mutates the caller's record, so after the call image.FileName holds the normalized name
        // that was stored.
        image.FileName = ImageFileNameHelper.NormalizeForStorage(image.FileName);
        // Zero means no ImageBizId was assigned yet. A generated id is written back into the
        // record, so the caller can read it after the insert.
        if (image.ImageBizId == 0)
        {
            image.ImageBizId = ImageBizIdGenerator.NewId();
        }

        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The batch inserts the row and then selects last_insert_rowid() on the same connection,
        // which ExecuteScalarAsync returns as the new Id. Dapper binds the @ parameters from the
        // record's properties by name.
        const string sql = """
            INSERT INTO Images (
                ImageBizId, FileName, LocalFilePath, PageIndex, Width, Height,
                ImageData, ThumbData, OriginalImageData, IsLock, IsDeleted, CreatedAt)
            VALUES (
                @ImageBizId, @FileName, @LocalFilePath, @PageIndex, @Width, @Height,
                @ImageData, @ThumbData, @OriginalImageData, @IsLock, @IsDeleted, @CreatedAt);
            SELECT last_insert_rowid();
            """;
        var id = await connection.ExecuteScalarAsync<long>(new CommandDefinition(sql, image, cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // INSERT OR IGNORE creates a default workflow row for this ImageBizId, or leaves an
        // existing one untouched. That is why inserting an image whose ImageBizId already has
        // workflow state keeps that state.
        const string workflowSql = """
            INSERT OR IGNORE INTO ImageWorkflow (ImageBizId)
            VALUES (@imageBizId);
            """;
        await connection.ExecuteAsync(new CommandDefinition(workflowSql, new { imageBizId = image.ImageBizId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);

        // The rowid comes back as a long and is narrowed to int here. Values above int.MaxValue
        // would not fit.
        return (int)id;
    }

    /// <summary>
    /// Inserts or fully replaces an image keyed by ImageBizId, and then ensures a workflow row
    /// exists, in the same way InsertImageAsync does.
    /// </summary>
    public async Task UpsertImageByBizIdAsync(ProjectImageRecord image, CancellationToken cancellationToken = default)
    {
        image.FileName = ImageFileNameHelper.NormalizeForStorage(image.FileName);
        // Unlike InsertImageAsync, no id is generated here. The conflict target is ImageBizId, so
        // zero is rejected with ArgumentException.
        if (image.ImageBizId == 0)
        {
            throw new ArgumentException("ImageBizId is required for upsert.", nameof(image));
        }

        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        // On a conflict, the existing row keeps its row Id and every other column is overwritten
        // with the incoming values, including IsDeleted and CreatedAt. Upserting a record with
        // IsDeleted false therefore revives a soft-deleted image.
        const string sql = """
            INSERT INTO Images (
                ImageBizId, FileName, LocalFilePath, PageIndex, Width, Height,
                ImageData, ThumbData, OriginalImageData, IsLock, IsDeleted, CreatedAt)
            VALUES (
                @ImageBizId, @FileName, @LocalFilePath, @PageIndex, @Width, @Height,
                @ImageData, @ThumbData, @OriginalImageData, @IsLock, @IsDeleted, @CreatedAt)
            ON CONFLICT(ImageBizId) DO UPDATE SET
                FileName = excluded.FileName,
                LocalFilePath = excluded.LocalFilePath,
                PageIndex = excluded.PageIndex,
                Width = excluded.Width,
                Height = excluded.Height,
                ImageData = excluded.ImageData,
                ThumbData = excluded.ThumbData,
                OriginalImageData = excluded.OriginalImageData,
                IsLock = excluded.IsLock,
                IsDeleted = excluded.IsDeleted,
                CreatedAt = excluded.CreatedAt;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, image, cancellationToken: cancellationToken)).ConfigureAwait(false);

        const string workflowSql = """
            INSERT OR IGNORE INTO ImageWorkflow (ImageBizId)
            VALUES (@imageBizId);
            """;
        await connection.ExecuteAsync(new CommandDefinition(workflowSql, new { imageBizId = image.ImageBizId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites the current image and thumbnail blobs and the dimensions by row Id.
    /// OriginalImageData is left unchanged, and soft-deleted rows are updated too.
    /// </summary>
    public async Task UpdateImageBlobAsync(int imageId, byte[] imageData, byte[] thumbData, int width, int height, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE Images
            SET ImageData = @imageData,
                ThumbData = @thumbData,
                Width = @width,
                Height = @height
            WHERE Id = @imageId;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { imageId, imageData, thumbData, width, height }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the displayed image while keeping the first version in OriginalImageData. Only
    /// non-deleted rows are touched.
    /// </summary>
    public async Task ReplaceImageBlobAsync(int imageId, byte[] imageData, byte[] thumbData, int width, int height, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        // SQLite evaluates the right-hand sides of an UPDATE against the old row, so ImageData in
        // the CASE is the value before this statement. Worked case: original A, replace with B
        // gives Original=A and Image=B; replacing again with C leaves Original=A and sets Image=C.
        const string sql = """
            UPDATE Images
            SET OriginalImageData = CASE WHEN OriginalImageData IS NULL THEN ImageData ELSE OriginalImageData END,
                ImageData = @imageData,
                ThumbData = @thumbData,
                Width = @width,
                Height = @height
            WHERE Id = @imageId AND IsDeleted = 0;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { imageId, imageData, thumbData, width, height }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Flags only the Images row as deleted, by row Id. Workflow, text, baseline, revisions and
    /// logs for that image are left as they are; SoftDeleteImageBundleByBizIdAsync covers those.
    /// </summary>
    public async Task SoftDeleteImageAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE Images SET IsDeleted = 1 WHERE Id = @imageId;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { imageId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads a full image row by ImageBizId, skipping soft-deleted rows, so a deleted image yields
    /// null here while GetImageAsync would still return it.
    /// </summary>
    public async Task<ProjectImageRecord?> GetImageByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT Id, ImageBizId, FileName, LocalFilePath, PageIndex, Width, Height,
                   ImageData, ThumbData, OriginalImageData, IsLock, IsDeleted, CreatedAt
            FROM Images
            WHERE ImageBizId = @imageBizId AND IsDeleted = 0;
            """;
        return await connection.QuerySingleOrDefaultAsync<ProjectImageRecord>(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Removes everything tied to one ImageBizId inside a single transaction, so either all tables
    /// change or none do.
    /// </summary>
    public async Task SoftDeleteImageBundleByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default)
    {
        await ExecuteInTransactionAsync(async token =>
        {
            var connection = await RequireConnectionAsync(token).ConfigureAwait(false);
            // Images, workflow, OCR text, baseline and activity log rows are soft-deleted, but
            // revisions and their line changes are physically deleted. Line changes must go first,
            // because they are found through their revision Ids; deleting the revisions first
            // would leave the subquery empty and the line changes behind.
            const string sql = """
                UPDATE Images SET IsDeleted = 1 WHERE ImageBizId = @imageBizId;
                UPDATE ImageWorkflow SET IsDeleted = 1 WHERE ImageBizId = @imageBizId;
                UPDATE OcrText SET IsDeleted = 1 WHERE ImageBizId = @imageBizId;
                UPDATE OcrTextBaseline SET IsDeleted = 1 WHERE ImageBizId = @imageBizId;
                DELETE FROM EditTextLineChange
                WHERE RevisionId IN (SELECT Id FROM EditTextRevision WHERE ImageBizId = @imageBizId);
                DELETE FROM EditTextRevision WHERE ImageBizId = @imageBizId;
                UPDATE ActivityLog SET IsDeleted = 1 WHERE ImageBizId = @imageBizId;
                """;
            await connection.ExecuteAsync(new CommandDefinition(sql, new { imageBizId }, cancellationToken: token)).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the live OCR text row for an ImageBizId, or null when it is missing or soft-deleted.
    /// </summary>
    public async Task<OcrTextRecord?> GetTextByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT ImageBizId, RawText, EditedText, IsDeleted, UpdatedAt
            FROM OcrText
            WHERE ImageBizId = @imageBizId AND IsDeleted = 0;
            """;
        return await connection.QuerySingleOrDefaultAsync<OcrTextRecord>(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts or updates OCR text by ImageBizId. An update also resets IsDeleted to 0, so saving
    /// revives a soft-deleted row.
    /// </summary>
    public async Task SaveTextByBizIdAsync(OcrTextRecord text, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO OcrText (ImageBizId, RawText, EditedText, IsDeleted, UpdatedAt)
            VALUES (@imageBizId, @rawText, @editedText, 0, @updatedAt)
            ON CONFLICT(ImageBizId) DO UPDATE SET
                IsDeleted = 0,
                RawText = excluded.RawText,
                EditedText = excluded.EditedText,
                UpdatedAt = excluded.UpdatedAt;
            """;
        await connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                imageBizId = text.ImageBizId,
                rawText = text.RawText ?? string.Empty,
                editedText = text.EditedText ?? string.Empty,
                updatedAt = string.IsNullOrWhiteSpace(text.UpdatedAt) ? DateTime.UtcNow.ToString("O") : text.UpdatedAt
            },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the live workflow row for an ImageBizId and converts it through WorkflowRow, turning
    /// 0/1 columns into booleans. Returns null when no live row exists.
    /// </summary>
    public async Task<ImageWorkflowRecord?> GetWorkflowByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT ImageBizId, IsOcr, IsProcessDone, IsReviewDone, HasUnsavedEdits,
                   LastEditTime, LastReviewTime, LastViewTime, LastReviewViewTime,
                   ElapsedProcessTime, ElapsedReviewProcessTime, IsDeleted
            FROM ImageWorkflow
            WHERE ImageBizId = @imageBizId AND IsDeleted = 0;
            """;
        var row = await connection.QuerySingleOrDefaultAsync<WorkflowRow>(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return row?.ToRecord();
    }

    /// <summary>
    /// Returns the live text baseline for an ImageBizId, or null. The ON CONFLICT(ImageBizId)
    /// clauses in the baseline writers mean there is at most one row per image.
    /// </summary>
    public async Task<OcrTextBaselineRecord?> GetTextBaselineByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT ImageBizId, BaselineText, BaselineLineIds, OcrEpoch, IsDeleted, CreatedAt
            FROM OcrTextBaseline
            WHERE ImageBizId = @imageBizId AND IsDeleted = 0;
            """;
        return await connection.QuerySingleOrDefaultAsync<OcrTextBaselineRecord>(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Lists live revisions for an ImageBizId across every OCR epoch, ordered by Seq. Unlike
    /// GetTextRevisionsAsync, it does not join the baseline, so revisions from earlier epochs are
    /// included.
    /// </summary>
    public async Task<IReadOnlyList<EditTextRevisionRecord>> GetTextRevisionsByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT Id, ImageBizId, OcrEpoch, Seq, SnapshotText, SnapshotLineIds, User, IsDeleted, SavedAt
            FROM EditTextRevision
            WHERE ImageBizId = @imageBizId AND IsDeleted = 0
            ORDER BY Seq ASC;
            """;
        var rows = await connection.QueryAsync<EditTextRevisionRecord>(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Lists live activity log rows for one ImageBizId in insertion order, by ascending Id.
    /// </summary>
    public async Task<IReadOnlyList<ActivityLogRecord>> GetActivityLogsByImageBizIdAsync(long imageBizId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT Id, ImageBizId, LogMode, FileName, MachineGuid, UserName, Action,
                   CreateTime, CloseTime, ProcessingDurationMs, NextFileName, IsDeleted
            FROM ActivityLog
            WHERE ImageBizId = @imageBizId AND IsDeleted = 0
            ORDER BY Id ASC;
            """;
        var rows = await connection.QueryAsync<ActivityLogRecord>(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Renames a live image. The name goes through the same normalization as InsertImageAsync and
    /// UpsertImageByBizIdAsync, so stored names follow one form.
    /// </summary>
    public async Task UpdateImageFileNameAsync(int imageId, string fileName, CancellationToken cancellationToken = default)
    {
        fileName = ImageFileNameHelper.NormalizeForStorage(fileName);
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE Images SET FileName = @fileName WHERE Id = @imageId AND IsDeleted = 0;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { imageId, fileName }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the page position of a live image. No uniqueness is enforced here;
    /// PruneToImageBizIdsAsync uses it to renumber pages 0..n-1.
    /// </summary>
    public async Task UpdateImagePageIndexAsync(int imageId, int pageIndex, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE Images SET PageIndex = @pageIndex WHERE Id = @imageId AND IsDeleted = 0;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { imageId, pageIndex }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the saved first version from OriginalImageData, which stays null until
    /// ReplaceImageBlobAsync has run once for the image. There is no IsDeleted filter.
    /// </summary>
    public async Task<byte[]?> GetOriginalImageDataAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT OriginalImageData FROM Images WHERE Id = @imageId;
            """;
        return await connection.ExecuteScalarAsync<byte[]?>(new CommandDefinition(sql, new { imageId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Id-based form of GetTextByBizIdAsync. It throws InvalidOperationException when the image is
    /// missing or soft-deleted, and returns null when the image exists but has no live text.
    /// </summary>
    public async Task<OcrTextRecord?> GetTextAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var imageBizId = await RequireImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false);
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT ImageBizId, RawText, EditedText, IsDeleted, UpdatedAt
            FROM OcrText
            WHERE ImageBizId = @imageBizId AND IsDeleted = 0;
            """;
        return await connection.QuerySingleOrDefaultAsync<OcrTextRecord>(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves both raw and edited text for an image by row Id, stamping UpdatedAt with the current
    /// UTC time. Resolving the ImageBizId first makes it throw for a missing or deleted image
    /// instead of writing orphan text.
    /// </summary>
    public async Task SaveTextAsync(int imageId, string? rawText, string? editedText, CancellationToken cancellationToken = default)
    {
        var imageBizId = await RequireImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false);
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO OcrText (ImageBizId, RawText, EditedText, IsDeleted, UpdatedAt)
            VALUES (@imageBizId, @rawText, @editedText, 0, @updatedAt)
            ON CONFLICT(ImageBizId) DO UPDATE SET
                IsDeleted = 0,
                RawText = excluded.RawText,
                EditedText = excluded.EditedText,
                UpdatedAt = excluded.UpdatedAt;
            """;
        await connection.ExecuteAsync(new CommandDefinition(
            sql,
            new { imageBizId, rawText, editedText, updatedAt = DateTime.UtcNow.ToString("O") },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves only the edited text. If no text row exists yet, one is created with an empty RawText.
    /// On conflict, only EditedText, UpdatedAt and IsDeleted change, so an existing RawText is
    /// preserved.
    /// </summary>
    public async Task SaveEditedTextAsync(int imageId, string? editedText, CancellationToken cancellationToken = default)
    {
        var imageBizId = await RequireImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false);
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO OcrText (ImageBizId, RawText, EditedText, IsDeleted, UpdatedAt)
            VALUES (@imageBizId, '', @editedText, 0, @updatedAt)
            ON CONFLICT(ImageBizId) DO UPDATE SET
                IsDeleted = 0,
                EditedText = excluded.EditedText,
                UpdatedAt = excluded.UpdatedAt;
            """;
        await connection.ExecuteAsync(new CommandDefinition(
            sql,
            new { imageBizId, editedText, updatedAt = DateTime.UtcNow.ToString("O") },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds one to the IsReview counter inside SQL, so the new value is computed from the stored
    /// one without a separate read. For example, 2 becomes 3.
    /// </summary>
    public async Task IncrementIsReviewAsync(CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE ProjectInfo SET IsReview = IsReview + 1 WHERE Id = 1;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites IsReview with the given value rather than adding to it.
    /// </summary>
    public async Task SetIsReviewAsync(int value, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE ProjectInfo SET IsReview = @value WHERE Id = 1;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { value }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the group id on the project info row at Id 1.
    /// </summary>
    public async Task SetGroupIdAsync(string groupId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE ProjectInfo SET GroupId = @groupId WHERE Id = 1;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { groupId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Renames the project. Blank names are rejected before any database work.
    /// </summary>
    public async Task SetProjectNameAsync(string name, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE ProjectInfo SET Name = @name WHERE Id = 1;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { name }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Locks or unlocks every live image at once. The boolean is bound as 1 or 0 to match the
    /// integer column that GetImagesAsync reads back with == 1.
    /// </summary>
    public async Task SetAllImagesLockAsync(bool isLock, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE Images SET IsLock = @isLock WHERE IsDeleted = 0;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { isLock = isLock ? 1 : 0 }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Locks or unlocks the live images whose ImageBizId is in the given set.
    /// </summary>
    public async Task SetImagesLockByBizIdsAsync(IReadOnlyCollection<long> imageBizIds, bool isLock, CancellationToken cancellationToken = default)
    {
        // An empty set returns at once. This skips the query, and it also skips the open-project
        // check, so the call succeeds even with no project open.
        if (imageBizIds.Count == 0)
        {
            return;
        }
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE Images SET IsLock = @isLock
            WHERE IsDeleted = 0 AND ImageBizId IN @imageBizIds;
            """;
        // Dapper expands IN @imageBizIds into one parameter per element of the array. For example,
        // {7, 9} becomes (@imageBizIds1, @imageBizIds2).
        await connection.ExecuteAsync(new CommandDefinition(sql, new { isLock = isLock ? 1 : 0, imageBizIds = imageBizIds.ToArray() }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps only the listed images and renumbers the survivors' PageIndex to 0..n-1 in their
    /// existing order. This runs as one transaction.
    /// </summary>
    public async Task PruneToImageBizIdsAsync(IReadOnlyCollection<long> keepImageBizIds, CancellationToken cancellationToken = default)
    {
        // Refuses an empty keep set with ArgumentException, so this call cannot soft-delete every
        // image in the project.
        if (keepImageBizIds.Count == 0)
        {
            throw new ArgumentException("至少保留一张图片。", nameof(keepImageBizIds));
        }

        await ExecuteInTransactionAsync(async token =>
        {
            var connection = await RequireConnectionAsync(token).ConfigureAwait(false);
            var keepArray = keepImageBizIds.ToArray();
            // Soft-deletes only Images rows that are not in the keep set. Their workflow, text and
            // other per-image rows are left as they are.
            const string sql = """
                UPDATE Images SET IsDeleted = 1
                WHERE IsDeleted = 0 AND ImageBizId NOT IN @keepArray;
                """;
            await connection.ExecuteAsync(new CommandDefinition(sql, new { keepArray }, cancellationToken: token)).ConfigureAwait(false);

            // Re-reads the surviving images, which GetImagesAsync returns ordered by PageIndex and
            // then FileName, inside the same transaction.
            var remaining = await GetImagesAsync(token).ConfigureAwait(false);
            var ordered = remaining.ToList();
            // Assigns positions by list order. For example, surviving pages 2, 5 and 9 become 0, 1
            // and 2. Pruned images keep their old PageIndex.
            for (var i = 0; i < ordered.Count; i++)
            {
                await UpdateImagePageIndexAsync(ordered[i].Id, i, token).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs SQLite's FULL WAL checkpoint, which writes the contents of the write-ahead log into the
    /// main database file.
    /// </summary>
    public async Task CheckpointAsync(CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA wal_checkpoint(FULL);";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the open project into a new file at destinationPrfPath. Unlike OpenProjectAsync, no
    /// .prf extension check is made on the destination.
    /// </summary>
    public async Task BackupToAsync(string destinationPrfPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPrfPath);
        // An existing destination file is deleted first, so the backup writes into a new database
        // rather than one with old content.
        if (File.Exists(destinationPrfPath))
        {
            File.Delete(destinationPrfPath);
        }

        // The checkpoint runs before the copy starts.
        await CheckpointAsync(cancellationToken).ConfigureAwait(false);

        var source = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        // ReadWriteCreate lets the destination connection create the file that was just removed,
        // or that never existed.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = destinationPrfPath,
            Mode = SqliteOpenMode.ReadWriteCreate
        };
        // The destination connection belongs to this method and is disposed at the end. The source
        // connection comes from the factory and is not disposed here.
        await using var destination = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
        await destination.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Uses SQLite's online backup to copy the source database page by page into the
        // destination connection.
        source.BackupDatabase(destination);
        await SqliteConnectionFactory.ExecuteReleasePragmasAsync(destination, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets or clears, with null, the local file path of an image by row Id. Soft-deleted rows are
    /// updated too.
    /// </summary>
    public async Task UpdateLocalFilePathAsync(int imageId, string? localFilePath, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE Images SET LocalFilePath = @localFilePath WHERE Id = @imageId;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { imageId, localFilePath }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Records migration progress for a source folder. Each call appends a new MigrationState row
    /// rather than updating one, so the table keeps the full history.
    /// </summary>
    public async Task SaveMigrationCheckpointAsync(
        string sourceFolder,
        string? targetPath,
        string? lastProcessedFileName,
        int processedCount,
        int totalCount,
        string status,
        string? errorMessage,
        CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO MigrationState (
                SourcePath, TargetPath, LastProcessedFileName, ProcessedCount, TotalCount, Status, ErrorMessage, UpdatedAt)
            VALUES (
                @sourceFolder, @targetPath, @lastProcessedFileName, @processedCount, @totalCount, @status, @errorMessage, @updatedAt);
            """;
        await connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                sourceFolder,
                targetPath,
                lastProcessedFileName,
                processedCount,
                totalCount,
                status,
                errorMessage,
                updatedAt = DateTime.UtcNow.ToString("O")
            },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the newest checkpoint for a source folder, or null when none exists.
    /// </summary>
    public async Task<(int ProcessedCount, string? LastProcessedFileName, string Status)?> LoadMigrationCheckpointAsync(string sourceFolder, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The highest Id is the latest save. For example, after saves with ProcessedCount 10 and
        // then 20, this returns 20.
        const string sql = """
            SELECT ProcessedCount, LastProcessedFileName, Status
            FROM MigrationState
            WHERE SourcePath = @sourceFolder
            ORDER BY Id DESC
            LIMIT 1;
            """;
        var row = await connection.QuerySingleOrDefaultAsync<MigrationCheckpointRow>(
            new CommandDefinition(sql, new { sourceFolder }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return row is null
            ? null
            : (row.ProcessedCount, row.LastProcessedFileName, row.Status);
    }

    /// <summary>
    /// Id-based form of GetWorkflowByBizIdAsync. It throws InvalidOperationException for a missing
    /// or deleted image, and returns null when the image has no live workflow row.
    /// </summary>
    public async Task<ImageWorkflowRecord?> GetWorkflowAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var imageBizId = await RequireImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false);
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT ImageBizId, IsOcr, IsProcessDone, IsReviewDone, HasUnsavedEdits,
                   LastEditTime, LastReviewTime, LastViewTime, LastReviewViewTime,
                   ElapsedProcessTime, ElapsedReviewProcessTime, IsDeleted
            FROM ImageWorkflow
            WHERE ImageBizId = @imageBizId AND IsDeleted = 0;
            """;
        var row = await connection.QuerySingleOrDefaultAsync<WorkflowRow>(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return row?.ToRecord();
    }

    /// <summary>
    /// Inserts or fully overwrites the workflow state for an ImageBizId. Zero is rejected because
    /// it cannot identify a row.
    /// </summary>
    public async Task SaveWorkflowAsync(ImageWorkflowRecord workflow, CancellationToken cancellationToken = default)
    {
        if (workflow.ImageBizId == 0)
        {
            throw new ArgumentException("ImageBizId is required.", nameof(workflow));
        }
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        // On conflict, every state column is replaced and IsDeleted is reset to 0, so saving
        // revives a soft-deleted workflow row.
        const string sql = """
            INSERT INTO ImageWorkflow (
                ImageBizId, IsOcr, IsProcessDone, IsReviewDone, HasUnsavedEdits,
                LastEditTime, LastReviewTime, LastViewTime, LastReviewViewTime,
                ElapsedProcessTime, ElapsedReviewProcessTime, IsDeleted)
            VALUES (
                @ImageBizId, @IsOcr, @IsProcessDone, @IsReviewDone, @HasUnsavedEdits,
                @LastEditTime, @LastReviewTime, @LastViewTime, @LastReviewViewTime,
                @ElapsedProcessTime, @ElapsedReviewProcessTime, 0)
            ON CONFLICT(ImageBizId) DO UPDATE SET
                IsOcr = excluded.IsOcr,
                IsProcessDone = excluded.IsProcessDone,
                IsReviewDone = excluded.IsReviewDone,
                HasUnsavedEdits = excluded.HasUnsavedEdits,
                LastEditTime = excluded.LastEditTime,
                LastReviewTime = excluded.LastReviewTime,
                LastViewTime = excluded.LastViewTime,
                LastReviewViewTime = excluded.LastReviewViewTime,
                ElapsedProcessTime = excluded.ElapsedProcessTime,
                ElapsedReviewProcessTime = excluded.ElapsedReviewProcessTime,
                IsDeleted = 0;
            """;
        // Booleans are bound as 1 or 0 for the integer columns, the same encoding
        // WorkflowRow.ToRecord reads back with == 1.
        await connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                workflow.ImageBizId,
                IsOcr = workflow.IsOcr ? 1 : 0,
                IsProcessDone = workflow.IsProcessDone ? 1 : 0,
                IsReviewDone = workflow.IsReviewDone ? 1 : 0,
                HasUnsavedEdits = workflow.HasUnsavedEdits ? 1 : 0,
                workflow.LastEditTime,
                workflow.LastReviewTime,
                workflow.LastViewTime,
                workflow.LastReviewViewTime,
                workflow.ElapsedProcessTime,
                workflow.ElapsedReviewProcessTime
            },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a baseline only when the ImageBizId has none. ON CONFLICT DO NOTHING keeps the first
    /// baseline, and it also leaves a soft-deleted baseline deleted.
    /// </summary>
    public async Task SaveTextBaselineAsync(OcrTextBaselineRecord baseline, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO OcrTextBaseline (ImageBizId, BaselineText, BaselineLineIds, OcrEpoch, IsDeleted, CreatedAt)
            VALUES (@ImageBizId, @BaselineText, @BaselineLineIds, @OcrEpoch, 0, @CreatedAt)
            ON CONFLICT(ImageBizId) DO NOTHING;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, baseline, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the baseline for an ImageBizId, including its OcrEpoch and CreatedAt, and revives
    /// it by setting IsDeleted to 0. GetTextRevisionsAsync then shows only revisions for the new
    /// epoch.
    /// </summary>
    public async Task UpsertTextBaselineAsync(OcrTextBaselineRecord baseline, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO OcrTextBaseline (ImageBizId, BaselineText, BaselineLineIds, OcrEpoch, IsDeleted, CreatedAt)
            VALUES (@ImageBizId, @BaselineText, @BaselineLineIds, @OcrEpoch, 0, @CreatedAt)
            ON CONFLICT(ImageBizId) DO UPDATE SET
                BaselineText = excluded.BaselineText,
                BaselineLineIds = excluded.BaselineLineIds,
                OcrEpoch = excluded.OcrEpoch,
                IsDeleted = 0,
                CreatedAt = excluded.CreatedAt;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, baseline, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Id-based form of GetTextBaselineByBizIdAsync. It throws for a missing or deleted image, and
    /// returns null when there is no live baseline.
    /// </summary>
    public async Task<OcrTextBaselineRecord?> GetTextBaselineAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var imageBizId = await RequireImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false);
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT ImageBizId, BaselineText, BaselineLineIds, OcrEpoch, IsDeleted, CreatedAt
            FROM OcrTextBaseline
            WHERE ImageBizId = @imageBizId AND IsDeleted = 0;
            """;
        return await connection.QuerySingleOrDefaultAsync<OcrTextBaselineRecord>(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the next revision number within one OCR epoch of an image, so numbering restarts in
    /// each epoch.
    /// </summary>
    public async Task<int> GetNextTextRevisionSeqAsync(int imageId, int ocrEpoch, CancellationToken cancellationToken = default)
    {
        var imageBizId = await RequireImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false);
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT MAX(Seq) FROM EditTextRevision
            WHERE ImageBizId = @imageBizId AND OcrEpoch = @ocrEpoch AND IsDeleted = 0;
            """;
        // MAX returns NULL when there are no live revisions, which reads as null and gives 0 + 1 =
        // 1. With live Seq values 1, 2 and 3 in that epoch, the result is 4.
        var maxSeq = await connection.ExecuteScalarAsync<int?>(new CommandDefinition(sql, new { imageBizId, ocrEpoch }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return (maxSeq ?? 0) + 1;
    }

    /// <summary>
    /// Inserts a live revision and returns its new row Id from last_insert_rowid(). That Id is the
    /// RevisionId the line changes refer to.
    /// </summary>
    public async Task<int> InsertTextRevisionAsync(EditTextRevisionRecord revision, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO EditTextRevision (
                ImageBizId, OcrEpoch, Seq, SnapshotText, SnapshotLineIds, User, IsDeleted, SavedAt)
            VALUES (
                @ImageBizId, @OcrEpoch, @Seq, @SnapshotText, @SnapshotLineIds, @User, 0, @SavedAt);
            SELECT last_insert_rowid();
            """;
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, revision, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores one line change of a revision. Guids and the operation enum are written as text,
    /// which EditTextLineChangeRow.ToRecord parses back.
    /// </summary>
    public async Task InsertTextLineChangeAsync(EditTextLineChangeRecord change, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO EditTextLineChange (
                RevisionId, ChangeIndex, LineId, PrevLineId, OperationKind,
                PreviousText, CurrentText, InsertedText, DeletedText, SegmentsJson, IsDeleted)
            VALUES (
                @RevisionId, @ChangeIndex, @LineId, @PrevLineId, @OperationKind,
                @PreviousText, @CurrentText, @InsertedText, @DeletedText, @SegmentsJson, 0);
            """;
        await connection.ExecuteAsync(new CommandDefinition(
            sql,
            new
            {
                change.RevisionId,
                change.ChangeIndex,
                LineId = change.LineId.ToString(),
                PrevLineId = change.PrevLineId?.ToString(),
                OperationKind = change.OperationKind.ToString(),
                change.PreviousText,
                change.CurrentText,
                change.InsertedText,
                change.DeletedText,
                change.SegmentsJson
            },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the live revisions that belong to the image's current baseline epoch, ordered by
    /// Seq.
    /// </summary>
    public async Task<IReadOnlyList<EditTextRevisionRecord>> GetTextRevisionsAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var imageBizId = await RequireImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false);
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The inner join keeps only revisions whose OcrEpoch matches the live baseline's epoch.
        // With a baseline at epoch 2 and revisions at epochs 1 and 2, only epoch 2 is returned.
        // When there is no live baseline, the result is empty.
        const string sql = """
            SELECT r.Id, r.ImageBizId, r.OcrEpoch, r.Seq, r.SnapshotText,
                   r.SnapshotLineIds, r.User, r.IsDeleted, r.SavedAt
            FROM EditTextRevision r
            INNER JOIN OcrTextBaseline b ON b.ImageBizId = r.ImageBizId AND b.OcrEpoch = r.OcrEpoch AND b.IsDeleted = 0
            WHERE r.ImageBizId = @imageBizId AND r.IsDeleted = 0
            ORDER BY r.Seq ASC;
            """;
        var rows = await connection.QueryAsync<EditTextRevisionRecord>(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Counts with the same baseline join as GetTextRevisionsAsync, so the count matches that
    /// list's length.
    /// </summary>
    public async Task<int> GetTextRevisionCountAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var imageBizId = await RequireImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false);
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT COUNT(*)
            FROM EditTextRevision r
            INNER JOIN OcrTextBaseline b ON b.ImageBizId = r.ImageBizId AND b.OcrEpoch = r.OcrEpoch AND b.IsDeleted = 0
            WHERE r.ImageBizId = @imageBizId AND r.IsDeleted = 0;
            """;
        return await connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, new { imageBizId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the live changes of one revision in ChangeIndex order, converted through
    /// EditTextLineChangeRow to restore the Guid and enum values.
    /// </summary>
    public async Task<IReadOnlyList<EditTextLineChangeRecord>> GetTextLineChangesAsync(int revisionId, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT Id, RevisionId, ChangeIndex, LineId, PrevLineId, OperationKind,
                   PreviousText, CurrentText, InsertedText, DeletedText, SegmentsJson, IsDeleted
            FROM EditTextLineChange
            WHERE RevisionId = @revisionId AND IsDeleted = 0
            ORDER BY ChangeIndex ASC;
            """;
        var rows = await connection.QueryAsync<EditTextLineChangeRow>(new CommandDefinition(sql, new { revisionId }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.Select(r => r.ToRecord()).ToList();
    }

    /// <summary>
    /// Returns every live baseline in the project, with no ordering.
    /// </summary>
    public async Task<IReadOnlyList<OcrTextBaselineRecord>> GetAllTextBaselinesAsync(CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT ImageBizId, BaselineText, BaselineLineIds, OcrEpoch, IsDeleted, CreatedAt
            FROM OcrTextBaseline
            WHERE IsDeleted = 0;
            """;
        var rows = await connection.QueryAsync<OcrTextBaselineRecord>(new CommandDefinition(sql, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Returns every live revision, grouped by image, then epoch, then Seq through the ORDER BY.
    /// </summary>
    public async Task<IReadOnlyList<EditTextRevisionRecord>> GetAllTextRevisionsAsync(CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT Id, ImageBizId, OcrEpoch, Seq, SnapshotText, SnapshotLineIds, User, IsDeleted, SavedAt
            FROM EditTextRevision
            WHERE IsDeleted = 0
            ORDER BY ImageBizId, OcrEpoch, Seq;
            """;
        var rows = await connection.QueryAsync<EditTextRevisionRecord>(new CommandDefinition(sql, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Returns every live line change, ordered by revision and then by position within the
    /// revision.
    /// </summary>
    public async Task<IReadOnlyList<EditTextLineChangeRecord>> GetAllTextLineChangesAsync(CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT Id, RevisionId, ChangeIndex, LineId, PrevLineId, OperationKind,
                   PreviousText, CurrentText, InsertedText, DeletedText, SegmentsJson, IsDeleted
            FROM EditTextLineChange
            WHERE IsDeleted = 0
            ORDER BY RevisionId, ChangeIndex;
            """;
        var rows = await connection.QueryAsync<EditTextLineChangeRow>(new CommandDefinition(sql, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.Select(r => r.ToRecord()).ToList();
    }

    /// <summary>
    /// Rewrites the text and line-id columns of an existing live baseline in place. It never
    /// inserts, so an absent or deleted baseline is left as it is.
    /// </summary>
    public async Task UpdateTextBaselineEncryptedAsync(long imageBizId, string? baselineText, string baselineLineIds, CancellationToken cancellationToken = default)
    {
        // Zero is rejected with ArgumentException before the connection is requested.
        if (imageBizId == 0)
        {
            throw new ArgumentException("ImageBizId is required.", nameof(imageBizId));
        }

        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE OcrTextBaseline
            SET BaselineText = @baselineText, BaselineLineIds = @baselineLineIds
            WHERE ImageBizId = @imageBizId AND IsDeleted = 0;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { imageBizId, baselineText, baselineLineIds }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Rewrites the snapshot columns of one live revision by row Id. A missing or deleted revision
    /// matches no row.
    /// </summary>
    public async Task UpdateTextRevisionEncryptedAsync(int id, string? snapshotText, string snapshotLineIds, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE EditTextRevision
            SET SnapshotText = @snapshotText, SnapshotLineIds = @snapshotLineIds
            WHERE Id = @id AND IsDeleted = 0;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { id, snapshotText, snapshotLineIds }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Rewrites the text and segment columns of one live line change by row Id. Id, revision link,
    /// index, line ids and operation kind stay unchanged.
    /// </summary>
    public async Task UpdateTextLineChangeEncryptedAsync(
        int id,
        string previousText,
        string currentText,
        string insertedText,
        string deletedText,
        string segmentsJson,
        CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            UPDATE EditTextLineChange
            SET PreviousText = @previousText,
                CurrentText = @currentText,
                InsertedText = @insertedText,
                DeletedText = @deletedText,
                SegmentsJson = @segmentsJson
            WHERE Id = @id AND IsDeleted = 0;
            """;
        await connection.ExecuteAsync(new CommandDefinition(
            sql,
            new { id, previousText, currentText, insertedText, deletedText, segmentsJson },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends one activity log row. IsDeleted is forced to 0 regardless of the record's value.
    /// </summary>
    public async Task AddActivityLogAsync(ActivityLogRecord log, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO ActivityLog (
                ImageBizId, LogMode, FileName, MachineGuid, UserName, Action,
                CreateTime, CloseTime, ProcessingDurationMs, NextFileName, IsDeleted)
            VALUES (
                @ImageBizId, @LogMode, @FileName, @MachineGuid, @UserName, @Action,
                @CreateTime, @CloseTime, @ProcessingDurationMs, @NextFileName, 0);
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, log, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends several log rows. An empty list returns before the open-project check.
    /// </summary>
    public async Task AddActivityLogBatchAsync(IReadOnlyList<ActivityLogRecord> logs, CancellationToken cancellationToken = default)
    {
        if (logs.Count == 0)
        {
            return;
        }

        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO ActivityLog (
                ImageBizId, LogMode, FileName, MachineGuid, UserName, Action,
                CreateTime, CloseTime, ProcessingDurationMs, NextFileName, IsDeleted)
            VALUES (
                @ImageBizId, @LogMode, @FileName, @MachineGuid, @UserName, @Action,
                @CreateTime, @CloseTime, @ProcessingDurationMs, @NextFileName, 0);
            """;
        // Given an enumerable parameter, Dapper runs the INSERT once for each record in the list.
        await connection.ExecuteAsync(new CommandDefinition(sql, logs, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns live log rows for one mode, newest first by CreateTime.
    /// </summary>
    public async Task<IReadOnlyList<ActivityLogRecord>> GetActivityLogsAsync(ActivityLogMode logMode, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT Id, ImageBizId, LogMode, FileName, MachineGuid, UserName, Action,
                   CreateTime, CloseTime, ProcessingDurationMs, NextFileName, IsDeleted
            FROM ActivityLog
            WHERE LogMode = @logMode AND IsDeleted = 0
            ORDER BY CreateTime DESC;
            """;
        // The mode is bound through ToStorageValue, the form stored in the LogMode column, rather
        // than as the enum itself.
        var rows = await connection.QueryAsync<ActivityLogRecord>(new CommandDefinition(sql, new { logMode = logMode.ToStorageValue() }, cancellationToken: cancellationToken))
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Physically deletes every ActivityLog row, soft-deleted ones included, and returns the number
    /// of rows removed.
    /// </summary>
    public async Task<int> ClearActivityLogsAsync(CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "DELETE FROM ActivityLog;";
        return await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds the database file. SQLite cannot run VACUUM inside an open transaction, so this
    /// must not be called from an ExecuteInTransactionAsync action.
    /// </summary>
    public async Task VacuumAsync(CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "VACUUM;";
        await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Key-value upsert into ProjectSettings. A second write to the same key replaces its value.
    /// </summary>
    public async Task SetSettingAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            INSERT INTO ProjectSettings (Key, Value) VALUES (@key, @value)
            ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
            """;
        await connection.ExecuteAsync(new CommandDefinition(sql, new { key, value }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the stored value for the key, or null when the key is absent.
    /// </summary>
    public async Task<string?> GetSettingAsync(string key, CancellationToken cancellationToken = default)
    {
        var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "SELECT Value FROM ProjectSettings WHERE Key = @key;";
        return await connection.ExecuteScalarAsync<string?>(new CommandDefinition(sql, new { key }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the action as one SQLite transaction, committing when it completes and rolling back and
    /// rethrowing when it throws.
    /// </summary>
    public async Task ExecuteInTransactionAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken = default)
    {
        // Waiting on the gate before opening the transaction keeps a second caller on this
        // instance from starting another one while this one is in progress.
        await _transactionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = await RequireConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The transaction is begun on the connection that RequireConnectionAsync returns. The
            // action obtains its own connection through the same method.
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The action receives the caller's cancellation token, which is also used for
                // commit.
                await action(cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Any exception, cancellation included, undoes the work. The bare throw then
                // rethrows the original exception with its stack trace.
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            // Releasing in finally frees the gate even when opening, committing or rolling back
            // fails, so later transactions are not blocked forever.
            _transactionGate.Release();
        }
    }

    /// <summary>
    /// Turns a row Id into a usable ImageBizId or fails. This is how every Id-based text, workflow,
    /// baseline and revision method rejects unknown or deleted images.
    /// </summary>
    private async Task<long> RequireImageBizIdAsync(int imageId, CancellationToken cancellationToken)
    {
        var imageBizId = await GetImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false);
        // The pattern "is not > 0" is true for null and for zero or negative values. Image 5
        // missing or deleted gives null and throws, while a live image with ImageBizId 42 returns
        // 42.
        return imageBizId is not > 0
            ? throw new InvalidOperationException($"Image id {imageId} was not found or is deleted.")
            : imageBizId.Value;
    }

    /// <summary>
    /// Gate used by every data method: it throws InvalidOperationException when IsOpen is false,
    /// and otherwise asks the factory for the connection. No method in this class disposes the
    /// connection it gets from here.
    /// </summary>
    private async Task<SqliteConnection> RequireConnectionAsync(CancellationToken cancellationToken)
    {
        if (!IsOpen)
        {
            throw new InvalidOperationException("No .prf project is open.");
        }

        return await _connectionFactory.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposes the connection factory. A closed project is not required first.
    /// </summary>
    public void Dispose()
    {
        _connectionFactory.Dispose();
    }

    /// <summary>
    /// Dapper target for the checkpoint query. Status starts as an empty string, so it is not null
    /// before mapping.
    /// </summary>
    private sealed class MigrationCheckpointRow
    {
        public int ProcessedCount { get; set; }
        public string? LastProcessedFileName { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    /// <summary>
    /// Flat Dapper target for the image list query. The 0/1 flags stay ints and the workflow
    /// columns come from the LEFT JOIN, and GetImagesAsync turns them into ProjectImageListItem and
    /// ImageWorkflowRecord.
    /// </summary>
    private sealed class ImageListRow
    {
        public int Id { get; set; }
        public long ImageBizId { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string? LocalFilePath { get; set; }
        public int PageIndex { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int IsLock { get; set; }
        public int HasThumbnail { get; set; }
        /// <summary>
        /// Nullable so a missing workflow row shows up as null, which GetImagesAsync uses to fall
        /// back to the image's own ImageBizId.
        /// </summary>
        public long? WorkflowImageBizId { get; set; }
        public int WorkflowIsDeleted { get; set; }
        public int IsOcr { get; set; }
        public int IsProcessDone { get; set; }
        public int IsReviewDone { get; set; }
        public int HasUnsavedEdits { get; set; }
        public string? LastEditTime { get; set; }
        public string? LastReviewTime { get; set; }
        public string? LastViewTime { get; set; }
        public string? LastReviewViewTime { get; set; }
        public long ElapsedProcessTime { get; set; }
        public long ElapsedReviewProcessTime { get; set; }
    }

    /// <summary>
    /// Dapper target for the workflow queries, holding the SQLite 0/1 integers before they become
    /// booleans in ToRecord.
    /// </summary>
    private sealed class WorkflowRow
    {
        public long ImageBizId { get; set; }
        public int IsDeleted { get; set; }
        public int IsOcr { get; set; }
        public int IsProcessDone { get; set; }
        public int IsReviewDone { get; set; }
        public int HasUnsavedEdits { get; set; }
        public string? LastEditTime { get; set; }
        public string? LastReviewTime { get; set; }
        public string? LastViewTime { get; set; }
        public string? LastReviewViewTime { get; set; }
        public long ElapsedProcessTime { get; set; }
        public long ElapsedReviewProcessTime { get; set; }

        /// <summary>
        /// Converts this row to the domain record. A flag is true only when its column is exactly
        /// 1, so 0 and any other value read as false, while text and elapsed values pass through
        /// unchanged.
        /// </summary>
        public ImageWorkflowRecord ToRecord()
        {
            return new ImageWorkflowRecord
            {
                ImageBizId = ImageBizId,
                IsDeleted = IsDeleted == 1,
                IsOcr = IsOcr == 1,
                IsProcessDone = IsProcessDone == 1,
                IsReviewDone = IsReviewDone == 1,
                HasUnsavedEdits = HasUnsavedEdits == 1,
                LastEditTime = LastEditTime,
                LastReviewTime = LastReviewTime,
                LastViewTime = LastViewTime,
                LastReviewViewTime = LastReviewViewTime,
                ElapsedProcessTime = ElapsedProcessTime,
                ElapsedReviewProcessTime = ElapsedReviewProcessTime
            };
        }
    }

    /// <summary>
    /// Dapper target for line change queries. LineId, PrevLineId and OperationKind arrive as the
    /// text written by InsertTextLineChangeAsync.
    /// </summary>
    private sealed class EditTextLineChangeRow
    {
        public int Id { get; set; }
        public int RevisionId { get; set; }
        public int IsDeleted { get; set; }
        public int ChangeIndex { get; set; }
        public string LineId { get; set; } = string.Empty;
        public string? PrevLineId { get; set; }
        /// <summary>
        /// Defaults to the None name, so a row mapped without this column parses to None.
        /// </summary>
        public string OperationKind { get; set; } = nameof(RowChangeOperationKind.None);
        public string PreviousText { get; set; } = string.Empty;
        public string CurrentText { get; set; } = string.Empty;
        public string InsertedText { get; set; } = string.Empty;
        public string DeletedText { get; set; } = string.Empty;
        public string SegmentsJson { get; set; } = string.Empty;

        /// <summary>
        /// Parses the text columns back into typed values and falls back instead of throwing when
        /// parsing fails.
        /// </summary>
        public EditTextLineChangeRecord ToRecord()
        {
            return new EditTextLineChangeRecord
            {
                Id = Id,
                RevisionId = RevisionId,
                IsDeleted = IsDeleted == 1,
                ChangeIndex = ChangeIndex,
                LineId = Guid.TryParse(LineId, out var lineId) ? lineId : Guid.Empty,
                PrevLineId = Guid.TryParse(PrevLineId, out var prevLineId) ? prevLineId : null,
                PreviousText = PreviousText,
                CurrentText = CurrentText,
                InsertedText = InsertedText,
                DeletedText = DeletedText,
                SegmentsJson = SegmentsJson,
                OperationKind = Enum.TryParse<RowChangeOperationKind>(OperationKind, out var kind)
                    ? kind
                    : RowChangeOperationKind.None
            };
        }
    }
}
