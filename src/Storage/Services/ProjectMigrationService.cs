/*
 * Converts a legacy folder project, made of image files beside .data sidecars, into a single .prf
 * project through IOcrRepository. MigrateAsync checks the folder with IsLegacyProject and creates
 * or reopens the target. It then walks the top-level images, compressing and inserting each one
 * and attaching OCR text and a workflow from its own .data file or the shared file.data list. A
 * checkpoint row is written after every image and at the end, so a rerun against an existing
 * target can resume a Running or Failed migration. Activity logs and the review flag are imported
 * last, and the legacy files then move to a timestamped backup.
 */
using System.Linq;
using System.Text.Json;
using Bindings;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Services;

public sealed class ProjectMigrationService : IProjectMigrationService
{
    /// <summary>
    /// None of the repository calls below take a project path, so each one acts on whatever project
    /// the last CreateProjectAsync or OpenProjectAsync left open.
    /// </summary>
    private readonly IOcrRepository _repository;
    private readonly IDatabaseEncryptionService _encryption;
    private readonly ImageCompressionService _compression;
    private readonly ActiveLogFileReader _logReader;

    public ProjectMigrationService(
        IOcrRepository repository,
        IDatabaseEncryptionService encryption,
        ImageCompressionService compression,
        ActiveLogFileReader logReader)
    {
        _repository = repository;
        _encryption = encryption;
        _compression = compression;
        _logReader = logReader;
    }

    /// <summary>
    /// Returns true for an existing directory whose name does not end in .prf and that holds
    /// file.data, config.data, or at least one *.data file that JsonHelper.IsPrfV1Bytes rejects. A
    /// missing path returns false before any file is touched.
    /// </summary>
    public bool IsLegacyProject(string path)
    {
        if (!Directory.Exists(path))
        {
            return false;
        }

        if (path.EndsWith(".prf", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The checks short-circuit, so the .data files are only enumerated and inspected when
        // neither named sidecar exists.
        return File.Exists(Path.Combine(path, "file.data"))
               || File.Exists(Path.Combine(path, "config.data"))
               || Directory.EnumerateFiles(path, "*.data")
                   .Any(f => !JsonHelper.IsPrfV1Bytes(f));
    }

    /// <summary>
    /// Only top-level image files are counted. The work runs synchronously inside Task.FromResult,
    /// so cancellation is checked once before the scan and not during it.
    /// </summary>
    public Task<int> ScanLegacyProjectAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(ProjectImageHelper.EnumerateTopLevelImageFiles(folderPath).Count);
    }

    public async Task<MigrationProgress> MigrateAsync(
        string sourceFolder,
        string targetPrfPath,
        string userId,
        string? userName = null,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The same report instance is mutated and handed to progress each time, so subscribers see
        // one object whose fields keep changing.
        var report = new MigrationProgress { SourcePath = sourceFolder, TargetPath = targetPrfPath, Status = "Running" };

        // A source that is not legacy returns a Failed report without throwing; failures after
        // this point are rethrown.
        if (!IsLegacyProject(sourceFolder))
        {
            report.Status = "Failed";
            report.ErrorMessage = "Source is not a legacy folder project.";
            progress?.Report(report);
            return report;
        }

        // The name is the source path without a trailing separator, plus _backup_ and a local-time
        // stamp to the second. It is fixed up front so that both archiving branches and the
        // LegacyBackupPath setting use the same folder.
        var backupPath = sourceFolder.TrimEnd(Path.DirectorySeparatorChar) + "_backup_" + DateTime.Now.ToString("yyyyMMddHHmmss");

        try
        {
            report.TotalImages = await ScanLegacyProjectAsync(sourceFolder, cancellationToken).ConfigureAwait(false);
            progress?.Report(report);

            // Trimming first keeps GetFileName from returning an empty string: Book\ with a
            // trailing separator yields Book.
            var projectName = Path.GetFileName(sourceFolder.TrimEnd(Path.DirectorySeparatorChar));
            MigrationCheckpointRow? checkpoint = null;

            // An existing target is reused only when its checkpoint for this source folder is
            // Running or Failed. Otherwise the project is closed and created again on the same
            // path.
            if (File.Exists(targetPrfPath))
            {
                await _repository.OpenProjectAsync(targetPrfPath, userId, userName, cancellationToken).ConfigureAwait(false);
                checkpoint = await LoadCheckpointAsync(sourceFolder, cancellationToken).ConfigureAwait(false);
                // A missing checkpoint, Completed or CompletedWithErrors all lead to a fresh
                // project.
                if (checkpoint is null || checkpoint.Status is not ("Running" or "Failed"))
                {
                    await _repository.CloseProjectAsync(cancellationToken).ConfigureAwait(false);
                    await _repository.CreateProjectAsync(targetPrfPath, projectName, userId, userName, cancellationToken).ConfigureAwait(false);
                    checkpoint = null;
                }
            }
            else
            {
                await _repository.CreateProjectAsync(targetPrfPath, projectName, userId, userName, cancellationToken).ConfigureAwait(false);
            }

            // Entries from file.data are keyed by file name, case-insensitively, and are matched
            // to images in MigrateSingleImageAsync.
            var fileDataMap = LoadLegacyFileData(sourceFolder);
            var imageFiles = ProjectImageHelper.EnumerateTopLevelImageFiles(sourceFolder);
            // Resuming walks the whole image list again. Images already in the project are
            // skipped below, so images that failed in the interrupted run are retried.
            report.ProcessedImages = 0;

            // The loop index is stored as the page index, so page order follows the order
            // EnumerateTopLevelImageFiles returns.
            for (var index = 0; index < imageFiles.Count; index++)
            {
                // A cancellation thrown here bypasses the per-image catch and reaches the outer
                // catch, which writes a Failed checkpoint and rethrows.
                cancellationToken.ThrowIfCancellationRequested();
                var imagePath = imageFiles[index];
                var fileName = Path.GetFileName(imagePath);
                report.CurrentFile = fileName;
                progress?.Report(report);

                try
                {
                    // The skip check makes a rerun pass over images already in the target. It
                    // reloads the full image list for every image.
                    if (await ImageExistsByFileNameAsync(fileName, cancellationToken).ConfigureAwait(false))
                    {
                        // Skipped images count as processed, so a resumed run reports the same
                        // total as an uninterrupted one.
                        report.ProcessedImages++;
                        continue;
                    }

                    await MigrateSingleImageAsync(sourceFolder, imagePath, fileName, index, fileDataMap, userId, cancellationToken).ConfigureAwait(false);
                    report.ProcessedImages++;
                }
                catch (Exception ex)
                {
                    // A per-image failure is logged and counted in FailedImages, but it stops
                    // neither the loop nor the archiving that follows.
                    report.FailedImages++;
            AvaloniaLogExt.Error(ex, $"Migration failed for {fileName}");
                }

                // A checkpoint is saved after every image, including failed ones. ProcessedImages
                // excludes failures.
                await SaveCheckpointAsync(sourceFolder, targetPrfPath, fileName, report.ProcessedImages, report.TotalImages, "Running", null, cancellationToken).ConfigureAwait(false);
                progress?.Report(report);
            }

            // Logs and flags are imported only after every image has been tried. An exception that
            // escapes the loop skips them along with archiving.
            await MigrateActivityLogsAsync(sourceFolder, userId, cancellationToken).ConfigureAwait(false);
            await MigrateProjectFlagsAsync(sourceFolder, cancellationToken).ConfigureAwait(false);

            // When the .prf sits inside the source folder, the folder stays where it is, so the
            // open project is not moved, and only the legacy sidecars go to the backup. Otherwise
            // the whole folder is renamed and stored LocalFilePath values are rewritten to point
            // into it.
            if (ProjectPathHelper.IsPrfInsideProjectFolder(sourceFolder, targetPrfPath))
            {
                ArchiveLegacySidecarFiles(sourceFolder, backupPath);
            }
            else
            {
                Directory.Move(sourceFolder, backupPath);
                await UpdateLocalFilePathsAfterBackupAsync(sourceFolder, backupPath, cancellationToken).ConfigureAwait(false);
            }

            await _repository.SetSettingAsync("LegacyBackupPath", backupPath, cancellationToken).ConfigureAwait(false);

            // Any per-image failure turns the final status into CompletedWithErrors instead of
            // Completed.
            report.Status = report.FailedImages > 0 ? "CompletedWithErrors" : "Completed";
            // The final checkpoint has no last file. Because its status is not Running or Failed,
            // a later run against this target recreates the project.
            await SaveCheckpointAsync(sourceFolder, targetPrfPath, null, report.ProcessedImages, report.TotalImages, report.Status, null, cancellationToken).ConfigureAwait(false);
            progress?.Report(report);
            return report;
        }
        catch (Exception ex)
        {
            // Any exception outside the per-image catch ends here. With an already-cancelled token
            // the checkpoint save may itself throw, and the inner catch swallows that so the
            // original exception is still rethrown.
            report.Status = "Failed";
            report.ErrorMessage = ex.Message;
            AvaloniaLogExt.Error(ex, "Project migration failed");
            try
            {
                await SaveCheckpointAsync(sourceFolder, targetPrfPath, report.CurrentFile, report.ProcessedImages, report.TotalImages, "Failed", ex.Message, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // ignored
            }

            progress?.Report(report);
            throw;
        }
    }

    /// <summary>
    /// Text comes from the sibling .data file unless IsPrfV1Bytes accepts it. For the workflow, a
    /// file.data entry for the name is used first. Failing that, any sidecar .data file yields a
    /// minimal workflow marked IsOcr. With neither, no workflow is saved.
    /// </summary>
    private async Task MigrateSingleImageAsync(
        string sourceFolder,
        string imagePath,
        string fileName,
        int pageIndex,
        Dictionary<string, FileDataInfo> fileDataMap,
        string userId,
        CancellationToken cancellationToken)
    {
        var (imageData, thumbData, width, height) = await _compression.CompressFromFileAsync(imagePath, cancellationToken).ConfigureAwait(false);
        var imageId = await _repository.InsertImageAsync(new ProjectImageRecord
        {
            FileName = fileName,
            LocalFilePath = imagePath,
            PageIndex = pageIndex,
            Width = width,
            Height = height,
            ImageData = imageData,
            ThumbData = thumbData,
            CreatedAt = DateTime.UtcNow.ToString("O")
        }, cancellationToken).ConfigureAwait(false);

        // For page1.jpg this is page1.data in the same folder.
        var dataPath = Path.ChangeExtension(imagePath, ".data");
        if (File.Exists(dataPath) && !JsonHelper.IsPrfV1Bytes(dataPath))
        {
            var legacyResult = await JsonHelper.DeserializeAsync<OcrResult>(dataPath, userId ?? string.Empty).ConfigureAwait(false);
            var (editJson, originalJson) = OcrDocumentMapper.MapFromLegacyResult(legacyResult, _encryption, userId);
            await _repository.SaveTextAsync(imageId, editJson, originalJson, cancellationToken).ConfigureAwait(false);
        }

        if (fileDataMap.TryGetValue(fileName, out var legacyInfo))
        {
            // The shared dictionary entry is updated in place with the new image ids before it is
            // mapped into a workflow.
            legacyInfo.FilePath = imagePath;
            legacyInfo.ImageId = imageId;
            // If the repository returns no biz id, .Value throws, and MigrateAsync's per-image
            // catch counts the image as failed.
            legacyInfo.ImageBizId = (await _repository.GetImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false))!.Value;
            var workflow = OcrDocumentMapper.CreateWorkflowFromFileDataInfo(legacyInfo);
            await _repository.SaveWorkflowAsync(workflow, cancellationToken).ConfigureAwait(false);
        }
        else if (File.Exists(dataPath))
        {
            await _repository.SaveWorkflowAsync(new ImageWorkflowRecord
            {
                ImageBizId = (await _repository.GetImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false))!.Value,
                IsOcr = true
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Proofreading logs come from config.data and review logs from configReview.data. The migrated
    /// flag is set even when neither file exists.
    /// </summary>
    private async Task MigrateActivityLogsAsync(string sourceFolder, string userId, CancellationToken cancellationToken)
    {
        await ImportLegacyActivityLogFileAsync(Path.Combine(sourceFolder, "config.data"), ActivityLogMode.Proofreading, cancellationToken).ConfigureAwait(false);
        await ImportLegacyActivityLogFileAsync(Path.Combine(sourceFolder, "configReview.data"), ActivityLogMode.Review, cancellationToken).ConfigureAwait(false);
        await _repository.SetSettingAsync("activity_logs.legacy_migrated", "true", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the number of imported records, or 0 when the file is missing or holds no logs; in
    /// both of those cases nothing is written.
    /// </summary>
    private async Task<int> ImportLegacyActivityLogFileAsync(string filePath, ActivityLogMode logMode, CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
        {
            return 0;
        }

        var result = _logReader.ReadAll(filePath);
        if (result.Logs.Count == 0)
        {
            return 0;
        }

        var records = result.Logs.Select(log => ActivityLogMapper.ToRecord(log, logMode)).ToList();
        await _repository.AddActivityLogBatchAsync(records, cancellationToken).ConfigureAwait(false);
        return records.Count;
    }

    private async Task MigrateProjectFlagsAsync(string sourceFolder, CancellationToken cancellationToken)
    {
        if (File.Exists(Path.Combine(sourceFolder, "review.tag")))
        {
            var info = await _repository.GetProjectInfoAsync(cancellationToken).ConfigureAwait(false);
            // IsReview is raised only when project info is missing or below 1, so a project
            // already marked for review is not incremented again.
            if (info is null || info.IsReview < 1)
            {
                await _repository.IncrementIsReviewAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// File.Move does not overwrite, so a name already present in the backup throws and fails the
    /// migration through MigrateAsync's outer catch.
    /// </summary>
    private static void ArchiveLegacySidecarFiles(string sourceFolder, string backupPath)
    {
        Directory.CreateDirectory(backupPath);
        foreach (var fileName in new[] { "file.data", "config.data", "configReview.data", "review.tag" })
        {
            var source = Path.Combine(sourceFolder, fileName);
            if (File.Exists(source))
            {
                File.Move(source, Path.Combine(backupPath, fileName));
            }
        }

        // The named sidecars were moved above. This loop therefore handles per-image and other
        // .data files, and leaves those that IsPrfV1Bytes accepts next to the images.
        foreach (var dataFile in Directory.EnumerateFiles(sourceFolder, "*.data"))
        {
            if (!JsonHelper.IsPrfV1Bytes(dataFile))
            {
                File.Move(dataFile, Path.Combine(backupPath, Path.GetFileName(dataFile)));
            }
        }
    }

    /// <summary>
    /// Paths are rewritten by case-insensitive prefix: with old root D:\Book and backup
    /// D:\Book_backup_stamp, D:\Book\p1.jpg becomes D:\Book_backup_stamp\p1.jpg.
    /// </summary>
    private async Task UpdateLocalFilePathsAfterBackupAsync(string oldRoot, string backupRoot, CancellationToken cancellationToken)
    {
        var items = await _repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var item in items)
        {
            if (string.IsNullOrEmpty(item.LocalFilePath) || !item.LocalFilePath.StartsWith(oldRoot, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var relative = Path.GetRelativePath(oldRoot, item.LocalFilePath);
            var newPath = Path.Combine(backupRoot, relative);
            await _repository.UpdateLocalFilePathAsync(item.Id, newPath, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Name matching follows ImageFileNameHelper.Equals.
    /// </summary>
    private async Task<bool> ImageExistsByFileNameAsync(string fileName, CancellationToken cancellationToken)
    {
        var items = await _repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        return items.Any(i => ImageFileNameHelper.Equals(i.FileName, fileName));
    }

    /// <summary>
    /// Returns 0 when no image has the name.
    /// </summary>
    private async Task<int> FindImageIdByFileNameAsync(string fileName, CancellationToken cancellationToken)
    {
        var items = await _repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        return items.FirstOrDefault(i => ImageFileNameHelper.Equals(i.FileName, fileName))?.Id ?? 0;
    }

    /// <summary>
    /// A missing or unparsable file.data yields an empty case-insensitive map. Duplicate names that
    /// differ only in case, or a null FileName, make ToDictionary throw, and that is caught as
    /// empty too.
    /// </summary>
    private static Dictionary<string, FileDataInfo> LoadLegacyFileData(string sourceFolder)
    {
        var path = Path.Combine(sourceFolder, "file.data");
        if (!File.Exists(path))
        {
            return new Dictionary<string, FileDataInfo>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var list = JsonSerializer.Deserialize<List<FileDataInfo>>(File.ReadAllText(path)) ?? new List<FileDataInfo>();
            return list.ToDictionary(x => x.FileName, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, FileDataInfo>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Returns null when no project is open or the repository has no checkpoint for this source
    /// folder. The nullable row is copied into the private class.
    /// </summary>
    private async Task<MigrationCheckpointRow?> LoadCheckpointAsync(string sourceFolder, CancellationToken cancellationToken)
    {
        if (!_repository.IsOpen)
        {
            return null;
        }

        var row = await _repository.LoadMigrationCheckpointAsync(sourceFolder, cancellationToken).ConfigureAwait(false);
        return row is null ? null : new MigrationCheckpointRow
        {
            ProcessedCount = row.Value.ProcessedCount,
            LastProcessedFileName = row.Value.LastProcessedFileName,
            Status = row.Value.Status
        };
    }

    private Task SaveCheckpointAsync(
        string sourceFolder,
        string targetPrfPath,
        string? lastFile,
        int processed,
        int total,
        string status,
        string? error,
        CancellationToken cancellationToken)
    {
        return _repository.SaveMigrationCheckpointAsync(
            sourceFolder,
            targetPrfPath,
            lastFile,
            processed,
            total,
            status,
            error,
            cancellationToken);
    }

    /// <summary>
    /// Holds the checkpoint fields read back from the repository. MigrateAsync only compares
    /// Status.
    /// </summary>
    private sealed class MigrationCheckpointRow
    {
        public int ProcessedCount { get; set; }

        public string? LastProcessedFileName { get; set; }

        public string Status { get; set; } = string.Empty;
    }
}
