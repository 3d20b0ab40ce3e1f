/*
 * Makes export copies of a project file (.prf, opened through SQLite) and rewrites its encrypted
 * text fields. An export first copies the source into a new session temp file. If the caller's
 * open repository already holds that file, the copy goes through its backup; otherwise a direct
 * SQLite backup runs after a WAL checkpoint. The copy is then opened in a separate repository, its
 * review flag and last-opened image are adjusted, every encrypted field is rewritten in export
 * form, and activity logs are optionally removed before the file is closed and released. The same
 * four-pass re-encryption, run for storage, rewrites a file in place for one user, and static
 * helpers locate a SQLite-looking .prf in a folder or directory tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Infrastructure;
using Peltebex.ProofMate.Storage.Repositories;

namespace Peltebex.ProofMate.Storage.Services;

public sealed class ReviewPackageService
{
    /// <summary>
    /// The only instance state, used by every encrypt and decrypt call. Each public operation
    /// builds its own connection factory and repository, so calls share nothing else.
    /// </summary>
    private readonly IDatabaseEncryptionService _encryption;

    public ReviewPackageService(IDatabaseEncryptionService encryption)
    {
        _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
    }

    /// <summary>
    /// Export in review form: the copy's review counter is incremented rather than reset.
    /// </summary>
    public Task<string> PreparePrfReviewExportAsync(
        string sourcePrfPath,
        string exporterUserId,
        IOcrRepository? openSourceRepository = null,
        bool stripAnalyzableData = false,
        CancellationToken cancellationToken = default)
    {
        return PreparePrfExportAsync(
            sourcePrfPath,
            exporterUserId,
            PrfExportPackageKind.Review,
            openSourceRepository,
            stripAnalyzableData,
            cancellationToken);
    }

    /// <summary>
    /// Export in project form: the copy's review flag is set to 0.
    /// </summary>
    public Task<string> PreparePrfProjectExportAsync(
        string sourcePrfPath,
        string exporterUserId,
        IOcrRepository? openSourceRepository = null,
        bool stripAnalyzableData = false,
        CancellationToken cancellationToken = default)
    {
        return PreparePrfExportAsync(
            sourcePrfPath,
            exporterUserId,
            PrfExportPackageKind.Project,
            openSourceRepository,
            stripAnalyzableData,
            cancellationToken);
    }

    /// <summary>
    /// Returns the path of a new temp .prf that the caller then owns. All edits are made to that
    /// copy, never to the source path. Invalid input throws before any temp file is created.
    /// </summary>
    public async Task<string> PreparePrfExportAsync(
        string sourcePrfPath,
        string exporterUserId,
        PrfExportPackageKind kind,
        IOcrRepository? openSourceRepository = null,
        bool stripAnalyzableData = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePrfPath);

        if (!File.Exists(sourcePrfPath))
            throw new FileNotFoundException("Project file not found.", sourcePrfPath);

        // The name prefix comes from the kind, so Review gives a session file tagged
        // "review-export" with a ".prf" extension.
        var tempPrfPath = AppTempPathHelper.NewSessionFile($"{kind.ToString().ToLowerInvariant()}-export", ".prf");

        // When the caller's open repository already holds this exact file, the backup goes through
        // it instead of opening a second connection. The path match ignores case, so "C:\A.prf"
        // and "c:\a.prf" count as the same file.
        if (openSourceRepository is not null &&
            openSourceRepository.IsOpen &&
            string.Equals(openSourceRepository.ProjectPath, sourcePrfPath, StringComparison.OrdinalIgnoreCase))
        {
            await openSourceRepository.BackupToAsync(tempPrfPath, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await BackupDatabaseAsync(sourcePrfPath, tempPrfPath, cancellationToken).ConfigureAwait(false);
        }

        // This repository sees only the temp copy. It is closed explicitly before disposal, and
        // then the file release wait runs.
        using (var factory = new SqliteConnectionFactory())
        using (var repository = new OcrRepository(factory))
        {
            // The copy is opened under the exporter's id, which the later re-encryption also uses
            // as its first decrypt key.
            await repository.OpenProjectAsync(tempPrfPath, exporterUserId, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Any kind other than these two leaves the review flag as it was copied.
            switch (kind)
            {
                case PrfExportPackageKind.Review:
                    await repository.IncrementIsReviewAsync(cancellationToken).ConfigureAwait(false);
                    break;
                case PrfExportPackageKind.Project:
                    await repository.SetIsReviewAsync(0, cancellationToken).ConfigureAwait(false);
                    break;
            }

            // Clears the stored last-opened image so the copy carries none.
            await repository.SetLastOpenedImageBizIdAsync(null, cancellationToken).ConfigureAwait(false);
            // Runs after the flag changes and before log removal. Every OCR text, baseline,
            // revision and line change that decrypts is rewritten in export form.
            await ReencryptAllEncryptedFieldsAsync(repository, exporterUserId, forExport: true, cancellationToken)
                .ConfigureAwait(false);
            if (stripAnalyzableData)
            {
                // The returned count is only logged. The vacuum follows the delete so the file is
                // compacted after the log rows are gone.
                var removedLogCount = await repository.ClearActivityLogsAsync(cancellationToken).ConfigureAwait(false);
                await repository.VacuumAsync(cancellationToken).ConfigureAwait(false);
                AvaloniaLogExt.Info($"[Export][{kind}] 已删除可分析数据（活动日志）{removedLogCount} 条：{tempPrfPath}");
            }
            await repository.CloseProjectAsync(cancellationToken).ConfigureAwait(false);
        }

        // Waits until the copy is no longer held open before its path is handed back.
        await SqliteProjectFileHelper.EnsureFileReleasedAsync(tempPrfPath, cancellationToken).ConfigureAwait(false);

        return tempPrfPath;
    }

    /// <summary>
    /// Rewrites the file in place so that each field that can be decrypted ends up encrypted for
    /// storage under userId. Fields already encrypted for that user are still decrypted and
    /// re-encrypted.
    /// </summary>
    public async Task ReencryptPrfForCurrentUserAsync(
        string prfPath,
        string userId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prfPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);

        using var factory = new SqliteConnectionFactory();
        using var repository = new OcrRepository(factory);
        await repository.OpenProjectAsync(prfPath, userId, cancellationToken: cancellationToken).ConfigureAwait(false);
        await ReencryptAllEncryptedFieldsAsync(repository, userId, forExport: false, cancellationToken)
            .ConfigureAwait(false);
        await repository.CloseProjectAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Prefers the currently open project's path. A blank path, or no open project, falls back to
    /// searching the folder.
    /// </summary>
    public static string? ResolvePrfPath(string? folderPath, ProjectStorageFacade storage)
    {
        if (storage.IsPrfProjectOpen && !string.IsNullOrWhiteSpace(storage.CurrentProjectPath))
            return storage.CurrentProjectPath;

        return FindPrfPathInFolder(folderPath);
    }

    /// <summary>
    /// Tries the default project file name first, then the first top-level *.prf that looks like
    /// SQLite. Returns null when neither exists. Which match is picked depends on the enumeration
    /// order the file system returns.
    /// </summary>
    public static string? FindPrfPathInFolder(string? folderPath)
    {
        var targetFolder = ProjectPathHelper.GetProjectFolder(folderPath!);
        var defaultPath = ProjectPathHelper.GetDefaultPrfPath(targetFolder!);
        if (File.Exists(defaultPath) && SqliteProjectFileHelper.LooksLikeSqliteFile(defaultPath))
            return defaultPath;

        if (!Directory.Exists(targetFolder))
            return null;

        return Directory.EnumerateFiles(targetFolder, "*.prf", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(SqliteProjectFileHelper.LooksLikeSqliteFile);
    }

    /// <summary>
    /// Searches all subdirectories through the injected file system and returns the first
    /// SQLite-looking .prf, or null.
    /// </summary>
    public static string? FindPrfInDirectory(IFileSystemService fileSystem, string directory)
        => fileSystem.GetFiles(directory, "*.prf", SearchOption.AllDirectories)
            .FirstOrDefault(SqliteProjectFileHelper.LooksLikeSqliteFile);

    /// <summary>
    /// Any existing destination is deleted first, so the backup writes into a fresh file. The
    /// checkpoint on the source runs before the copy so committed WAL content is in the main
    /// database file when the backup reads it.
    /// </summary>
    private static async Task BackupDatabaseAsync(
        string sourcePrfPath,
        string destinationPrfPath,
        CancellationToken cancellationToken)
    {
        if (File.Exists(destinationPrfPath))
            File.Delete(destinationPrfPath);

        await using var source = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = sourcePrfPath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString());

        await source.OpenAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteWalCheckpointAsync(source, cancellationToken).ConfigureAwait(false);

        await using var destination = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = destinationPrfPath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString());

        await destination.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Uses SQLite's online backup to copy every page into the destination connection.
        source.BackupDatabase(destination);

        await SqliteConnectionFactory.ExecuteReleasePragmasAsync(destination, cancellationToken).ConfigureAwait(false);
    }

    private static async Task ExecuteWalCheckpointAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // FULL mode waits for writers and then checkpoints every frame in the WAL.
        command.CommandText = "PRAGMA wal_checkpoint(FULL);";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Four passes run in a fixed order, and each one writes back only the rows whose values
    /// changed.
    /// </summary>
    private async Task ReencryptAllEncryptedFieldsAsync(
        IOcrRepository repository,
        string userId,
        bool forExport,
        CancellationToken cancellationToken)
    {
        await ReencryptOcrTextsAsync(repository, userId, forExport, cancellationToken).ConfigureAwait(false);
        await ReencryptBaselinesAsync(repository, userId, forExport, cancellationToken).ConfigureAwait(false);
        await ReencryptRevisionsAsync(repository, userId, forExport, cancellationToken).ConfigureAwait(false);
        await ReencryptLineChangesAsync(repository, userId, forExport, cancellationToken).ConfigureAwait(false);
    }

    private async Task ReencryptOcrTextsAsync(
        IOcrRepository repository,
        string userId,
        bool forExport,
        CancellationToken cancellationToken)
    {
        var images = await repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var image in images)
        {
            var text = await repository.GetTextAsync(image.Id, cancellationToken).ConfigureAwait(false);
            // Images without a text record, or with both fields blank, are skipped.
            if (text is null)
                continue;

            var hasRaw = !string.IsNullOrWhiteSpace(text.RawText);
            var hasEdited = !string.IsNullOrWhiteSpace(text.EditedText);
            if (!hasRaw && !hasEdited)
                continue;

            // A blank field is not transformed. A null field becomes an empty string, so RawText
            // null with EditedText "abc" still triggers a save, because "" differs from null.
            var rawCipher = hasRaw ? TransformCipher(text.RawText!, userId, forExport) : text.RawText ?? string.Empty;
            var editedCipher =
                hasEdited ? TransformCipher(text.EditedText!, userId, forExport) : text.EditedText ?? string.Empty;

            if (!string.Equals(rawCipher, text.RawText) || !string.Equals(editedCipher, text.EditedText))
                await repository.SaveTextAsync(image.Id, rawCipher, editedCipher, cancellationToken)
                    .ConfigureAwait(false);
        }
    }

    private async Task ReencryptBaselinesAsync(
        IOcrRepository repository,
        string userId,
        bool forExport,
        CancellationToken cancellationToken)
    {
        var baselines = await repository.GetAllTextBaselinesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var baseline in baselines)
        {
            // Baselines are decrypted with the target user's key only, with no author fallback.
            var nextText = TransformCipher(baseline.BaselineText, userId, forExport);
            var nextIds = TransformCipher(baseline.BaselineLineIds, userId, forExport);
            if (string.Equals(nextText, baseline.BaselineText, StringComparison.Ordinal) &&
                string.Equals(nextIds, baseline.BaselineLineIds, StringComparison.Ordinal))
                continue;

            await repository.UpdateTextBaselineEncryptedAsync(
                    baseline.ImageBizId,
                    nextText,
                    nextIds,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private async Task ReencryptRevisionsAsync(
        IOcrRepository repository,
        string userId,
        bool forExport,
        CancellationToken cancellationToken)
    {
        var revisions = await repository.GetAllTextRevisionsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var revision in revisions)
        {
            // Keys are tried as current user first, then the revision's author. userId "u1" with
            // User "u2" gives ["u1","u2"], while "u1" with "u1" gives ["u1"].
            var keys = BuildDecryptKeys(userId, revision.User);
            var nextSnapshot = TransformCipher(revision.SnapshotText, keys, userId, forExport);
            var nextSnapshotIds = TransformCipher(revision.SnapshotLineIds, keys, userId, forExport);
            if (string.Equals(nextSnapshot, revision.SnapshotText, StringComparison.Ordinal) &&
                string.Equals(nextSnapshotIds, revision.SnapshotLineIds, StringComparison.Ordinal))
                continue;

            await repository.UpdateTextRevisionEncryptedAsync(
                    revision.Id,
                    nextSnapshot,
                    nextSnapshotIds,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private async Task ReencryptLineChangesAsync(
        IOcrRepository repository,
        string userId,
        bool forExport,
        CancellationToken cancellationToken)
    {
        // Loads the revisions again to map each revision id to its author for the line changes.
        var revisions = await repository.GetAllTextRevisionsAsync(cancellationToken).ConfigureAwait(false);
        var revisionUsers = revisions.ToDictionary(r => r.Id, r => r.User);

        var changes = await repository.GetAllTextLineChangesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var change in changes)
        {
            // A change whose revision id is not in the map gets a null author and is decrypted
            // with userId alone.
            revisionUsers.TryGetValue(change.RevisionId, out var alternateUser);
            var keys = BuildDecryptKeys(userId, alternateUser);

            var nextPrev = TransformCipher(change.PreviousText, keys, userId, forExport);
            var nextCurrent = TransformCipher(change.CurrentText, keys, userId, forExport);
            var nextInserted = TransformCipher(change.InsertedText, keys, userId, forExport);
            var nextDeleted = TransformCipher(change.DeletedText, keys, userId, forExport);
            var nextSegments = TransformCipher(change.SegmentsJson, keys, userId, forExport);

            if (string.Equals(nextPrev, change.PreviousText, StringComparison.Ordinal) &&
                string.Equals(nextCurrent, change.CurrentText, StringComparison.Ordinal) &&
                string.Equals(nextInserted, change.InsertedText, StringComparison.Ordinal) &&
                string.Equals(nextDeleted, change.DeletedText, StringComparison.Ordinal) &&
                string.Equals(nextSegments, change.SegmentsJson, StringComparison.Ordinal))
                continue;

            await repository.UpdateTextLineChangeEncryptedAsync(
                    change.Id,
                    nextPrev,
                    nextCurrent,
                    nextInserted,
                    nextDeleted,
                    nextSegments,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps the order target user, then alternate. Blank entries are dropped and duplicates are
    /// removed by ordinal comparison, so the list holds zero, one or two keys.
    /// </summary>
    private static IReadOnlyList<string> BuildDecryptKeys(string? userId, string? alternateUser)
    {
        var keys = new List<string>();
        if (!string.IsNullOrWhiteSpace(userId))
            keys.Add(userId);
        if (!string.IsNullOrWhiteSpace(alternateUser) &&
            !keys.Contains(alternateUser, StringComparer.Ordinal))
            keys.Add(alternateUser);
        return keys;
    }

    /// <summary>
    /// Null or empty input is returned unchanged. Input that does not pass the base64 check is
    /// treated as plaintext and encrypted directly; "hello", for example, has length 5. Base64
    /// input that no key can decrypt is returned unchanged, so it will not be saved.
    /// </summary>
    private string TransformCipher(
        string cipher,
        IReadOnlyList<string> decryptKeys,
        string targetUserId,
        bool forExport)
    {
        if (string.IsNullOrEmpty(cipher))
            return cipher;

        string? plaintext;
        if (LooksLikeBase64Cipher(cipher))
        {
            plaintext = TryDecryptWithKeys(cipher, decryptKeys, forExport);
            if (plaintext is null)
                return cipher;
        }
        else
        {
            plaintext = cipher;
        }

        // Export encryption takes no user id, while storage encryption binds the result to
        // targetUserId.
        return forExport
            ? _encryption.EncryptForExport(plaintext)
            : _encryption.EncryptForStorage(plaintext, targetUserId);
    }

    private string? TryDecryptWithKeys(
        string cipher,
        IReadOnlyList<string> decryptKeys,
        bool forExport)
    {
        // Keys are tried in list order, and the first successful decrypt wins. Only
        // CryptographicException is caught, so any other exception ends the whole rewrite.
        foreach (var key in decryptKeys)
        {
            try
            {
                return _encryption.DecryptForStorage(cipher, key);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
            }
        }

        // After every listed key fails, a null-key decrypt is tried last. A failure here returns
        // null so the field is kept as is, for a storage rewrite and for export alike.
        try
        {
            return _encryption.DecryptForStorage(cipher, null);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Single-key form used for OCR texts and baselines. It builds a key list containing just
    /// userId.
    /// </summary>
    private string TransformCipher(string cipher, string userId, bool forExport)
    {
        var keys = BuildDecryptKeys(userId, null);
        return TransformCipher(cipher, keys, userId, forExport);
    }

    private static bool LooksLikeBase64Cipher(string value)
    {
        // The cheap length check runs before parsing. An 8-character value passes it and then goes
        // to the parse, while a 6-character or 3-character value fails at once.
        if (value.Length < 4 || value.Length % 4 != 0)
            return false;

        try
        {
            // Only the parse outcome matters; the decoded bytes are discarded.
            Convert.FromBase64String(value);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
