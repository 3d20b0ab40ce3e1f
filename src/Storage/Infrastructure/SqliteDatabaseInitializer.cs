/*
 * Builds the project database schema with CREATE TABLE and CREATE INDEX IF NOT EXISTS statements
 * run through Dapper, then seeds a single ProjectInfo row with Id 1. Images carries a surrogate Id
 * and a separate ImageBizId; ImageWorkflow, OcrText, OcrTextBaseline and EditTextRevision point at
 * Images(ImageBizId), and EditTextLineChange points at EditTextRevision(Id), all with ON DELETE
 * CASCADE. SQLite needs a foreign key's parent key to be unique, and for ImageBizId that is
 * provided by UX_Images_ImageBizId in the index batch. Because every statement is conditional,
 * both methods can be run again on an existing database.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Infrastructure;

public static class SqliteDatabaseInitializer
{
    /// <summary>
    /// Single-row table; EnsureProjectInfoAsync only ever reads or writes Id 1. IsReview is stored
    /// as an integer flag and CreatedAt as text.
    /// </summary>
    private const string CreateProjectInfoSql = "CREATE TABLE IF NOT EXISTS ProjectInfo (\n    Id INTEGER PRIMARY KEY,\n    Name TEXT NOT NULL,\n    CreatedAt TEXT NOT NULL,\n    IsReview INTEGER NOT NULL DEFAULT 0,\n    GroupId TEXT,\n    LastOpenedImageBizId INTEGER\n);";

    /// <summary>
    /// Key and value store in which each key can appear once, since Key is the primary key.
    /// </summary>
    private const string CreateProjectSettingsSql = "CREATE TABLE IF NOT EXISTS ProjectSettings (\n    Key TEXT PRIMARY KEY,\n    Value TEXT NOT NULL\n);";

    /// <summary>
    /// One row per migration run, with counters that default to 0 and the last processed file name,
    /// so progress can be read back.
    /// </summary>
    private const string CreateMigrationStateSql = "CREATE TABLE IF NOT EXISTS MigrationState (\n    Id INTEGER PRIMARY KEY AUTOINCREMENT,\n    SourcePath TEXT NOT NULL,\n    TargetPath TEXT NOT NULL,\n    Status TEXT NOT NULL,\n    LastProcessedFileName TEXT,\n    ProcessedCount INTEGER NOT NULL DEFAULT 0,\n    TotalCount INTEGER NOT NULL DEFAULT 0,\n    ErrorMessage TEXT,\n    UpdatedAt TEXT NOT NULL\n);";

    /// <summary>
    /// The autoincrement Id is internal; other tables join on ImageBizId. The three BLOB columns
    /// are nullable, and IsDeleted marks a row as deleted without removing it.
    /// </summary>
    private const string CreateImagesSql = "CREATE TABLE IF NOT EXISTS Images (\n    Id INTEGER PRIMARY KEY AUTOINCREMENT,\n    ImageBizId INTEGER NOT NULL,\n    FileName TEXT NOT NULL,\n    LocalFilePath TEXT,\n    PageIndex INTEGER NOT NULL DEFAULT 0,\n    Width INTEGER NOT NULL DEFAULT 0,\n    Height INTEGER NOT NULL DEFAULT 0,\n    ImageData BLOB,\n    ThumbData BLOB,\n    OriginalImageData BLOB,\n    IsLock INTEGER NOT NULL DEFAULT 0,\n    IsDeleted INTEGER NOT NULL DEFAULT 0,\n    CreatedAt TEXT NOT NULL\n);";

    /// <summary>
    /// ImageBizId is the primary key here, so each image has at most one workflow row, and that row
    /// is removed when its image row is deleted.
    /// </summary>
    private const string CreateImageWorkflowSql = "CREATE TABLE IF NOT EXISTS ImageWorkflow (\n    ImageBizId INTEGER PRIMARY KEY,\n    IsOcr INTEGER NOT NULL DEFAULT 0,\n    IsProcessDone INTEGER NOT NULL DEFAULT 0,\n    IsReviewDone INTEGER NOT NULL DEFAULT 0,\n    HasUnsavedEdits INTEGER NOT NULL DEFAULT 0,\n    ElapsedProcessTime INTEGER NOT NULL DEFAULT 0,\n    ElapsedReviewProcessTime INTEGER NOT NULL DEFAULT 0,\n    LastEditTime TEXT,\n    LastReviewTime TEXT,\n    LastViewTime TEXT,\n    LastReviewViewTime TEXT,\n    IsDeleted INTEGER NOT NULL DEFAULT 0,\n    FOREIGN KEY (ImageBizId) REFERENCES Images(ImageBizId) ON DELETE CASCADE\n);";

    /// <summary>
    /// At most one OCR text row per image, holding both the raw and the edited text.
    /// </summary>
    private const string CreateOcrTextSql = "CREATE TABLE IF NOT EXISTS OcrText (\n    ImageBizId INTEGER PRIMARY KEY,\n    RawText TEXT,\n    EditedText TEXT,\n    IsDeleted INTEGER NOT NULL DEFAULT 0,\n    UpdatedAt TEXT NOT NULL,\n    FOREIGN KEY (ImageBizId) REFERENCES Images(ImageBizId) ON DELETE CASCADE\n);";

    /// <summary>
    /// One baseline per image; OcrEpoch starts at 1 and BaselineLineIds defaults to an empty
    /// string.
    /// </summary>
    private const string CreateOcrTextBaselineSql = "CREATE TABLE IF NOT EXISTS OcrTextBaseline (\n    ImageBizId INTEGER PRIMARY KEY,\n    BaselineText TEXT NOT NULL,\n    BaselineLineIds TEXT NOT NULL DEFAULT '',\n    OcrEpoch INTEGER NOT NULL DEFAULT 1,\n    IsDeleted INTEGER NOT NULL DEFAULT 0,\n    CreatedAt TEXT NOT NULL,\n    FOREIGN KEY (ImageBizId) REFERENCES Images(ImageBizId) ON DELETE CASCADE\n);";

    /// <summary>
    /// UNIQUE(ImageBizId, OcrEpoch, Seq) makes an insert fail when it reuses a sequence number
    /// within the same image and epoch.
    /// </summary>
    private const string CreateEditTextRevisionSql = "CREATE TABLE IF NOT EXISTS EditTextRevision (\n    Id INTEGER PRIMARY KEY AUTOINCREMENT,\n    ImageBizId INTEGER NOT NULL,\n    OcrEpoch INTEGER NOT NULL DEFAULT 1,\n    Seq INTEGER NOT NULL,\n    SnapshotText TEXT NOT NULL,\n    SnapshotLineIds TEXT NOT NULL DEFAULT '',\n    User TEXT,\n    IsDeleted INTEGER NOT NULL DEFAULT 0,\n    SavedAt TEXT NOT NULL,\n    UNIQUE(ImageBizId, OcrEpoch, Seq),\n    FOREIGN KEY (ImageBizId) REFERENCES Images(ImageBizId) ON DELETE CASCADE\n);";

    /// <summary>
    /// Each revision owns its ordered line changes, which are removed with it; the text columns
    /// default to empty strings rather than NULL.
    /// </summary>
    private const string CreateEditTextLineChangeSql = "CREATE TABLE IF NOT EXISTS EditTextLineChange (\n    Id INTEGER PRIMARY KEY AUTOINCREMENT,\n    RevisionId INTEGER NOT NULL,\n    ChangeIndex INTEGER NOT NULL,\n    LineId TEXT NOT NULL,\n    PrevLineId TEXT,\n    OperationKind TEXT NOT NULL DEFAULT 'None',\n    PreviousText TEXT NOT NULL DEFAULT '',\n    CurrentText TEXT NOT NULL DEFAULT '',\n    InsertedText TEXT NOT NULL DEFAULT '',\n    DeletedText TEXT NOT NULL DEFAULT '',\n    SegmentsJson TEXT NOT NULL DEFAULT '',\n    IsDeleted INTEGER NOT NULL DEFAULT 0,\n    FOREIGN KEY (RevisionId) REFERENCES EditTextRevision(Id) ON DELETE CASCADE\n);";

    /// <summary>
    /// ImageBizId is nullable and has no foreign key, so log rows outlive deleted images. LogMode
    /// defaults to the same text that ToStorageValue writes for proofreading.
    /// </summary>
    private const string CreateActivityLogSql = "CREATE TABLE IF NOT EXISTS ActivityLog (\n    Id INTEGER PRIMARY KEY AUTOINCREMENT,\n    ImageBizId INTEGER,\n    LogMode TEXT NOT NULL DEFAULT 'Proofreading',\n    FileName TEXT NOT NULL,\n    MachineGuid TEXT,\n    UserName TEXT,\n    Action TEXT NOT NULL,\n    CreateTime TEXT NOT NULL,\n    CloseTime TEXT,\n    ProcessingDurationMs INTEGER,\n    NextFileName TEXT,\n    IsDeleted INTEGER NOT NULL DEFAULT 0\n);";

    /// <summary>
    /// Several statements sent as one command. The activity-log index sorts CreateTime in
    /// descending order within each LogMode, which fits newest-first listing.
    /// </summary>
    private const string CreateIndexesSql = "CREATE INDEX IF NOT EXISTS IX_Images_PageIndex ON Images(PageIndex);\nCREATE INDEX IF NOT EXISTS IX_Images_FileName ON Images(FileName);\nCREATE INDEX IF NOT EXISTS IX_Images_IsDeleted ON Images(IsDeleted);\nCREATE UNIQUE INDEX IF NOT EXISTS UX_Images_ImageBizId ON Images(ImageBizId);\nCREATE INDEX IF NOT EXISTS IX_EditTextRevision_ImageBizId_Epoch_Seq ON EditTextRevision(ImageBizId, OcrEpoch, Seq);\nCREATE INDEX IF NOT EXISTS IX_EditTextLineChange_RevisionId ON EditTextLineChange(RevisionId);\nCREATE INDEX IF NOT EXISTS IX_ActivityLog_LogMode_CreateTime ON ActivityLog(LogMode, CreateTime DESC);\nCREATE INDEX IF NOT EXISTS IX_ActivityLog_ImageBizId ON ActivityLog(ImageBizId);";

    /// <summary>
    /// The statements run one after another without a transaction, so a failure partway through
    /// leaves the earlier tables in place; running it again only adds what is missing.
    /// </summary>
    public static async Task InitializeAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        await connection.ExecuteAsync(new CommandDefinition(CreateProjectInfoSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(CreateProjectSettingsSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(CreateMigrationStateSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(CreateImagesSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(CreateImageWorkflowSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(CreateOcrTextSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(CreateOcrTextBaselineSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(CreateEditTextRevisionSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(CreateEditTextLineChangeSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(CreateActivityLogSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition(CreateIndexesSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    /// <summary>
    /// An existing row with Id 1 is left as it is, even when projectName differs. Otherwise a row
    /// is inserted with that name, a UTC round-trip timestamp, IsReview 0, and GroupId and
    /// LastOpenedImageBizId null.
    /// </summary>
    public static async Task EnsureProjectInfoAsync(SqliteConnection connection, string projectName, CancellationToken cancellationToken = default)
    {
        const string countSql = "SELECT Id, Name, CreatedAt, IsReview, GroupId, LastOpenedImageBizId FROM ProjectInfo WHERE Id = 1;";
        var existing = await connection.QuerySingleOrDefaultAsync<ProjectInfoRecord>(new CommandDefinition(countSql, cancellationToken: cancellationToken)).ConfigureAwait(false);
        if (existing is not null)
        {
            return;
        }

        const string insertSql = "INSERT INTO ProjectInfo (Id, Name, CreatedAt, IsReview, GroupId, LastOpenedImageBizId)\nVALUES (1, @Name, @CreatedAt, @IsReview, @GroupId, @LastOpenedImageBizId);";

        // Properties not set here keep their record defaults, so the parameters bind IsReview 0
        // and NULL for the two nullable columns.
        await connection.ExecuteAsync(new CommandDefinition(insertSql, new ProjectInfoRecord
        {
            Id = 1,
            Name = projectName,
            CreatedAt = DateTime.UtcNow.ToString("O")
        }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }
}
