/*
 * Merges split sub-projects, delivered as password-protected ZIPs, into one open target project
 * whose GroupId every ZIP must share. Each ZIP is extracted to a temporary folder, its .prf is
 * re-encrypted for the current user and opened as a repository, and its images are then compared
 * one by one against the target. Depending on the conflict kind, an image is appended, overwritten
 * or recorded as a manual conflict, and ApplyConflictResolutionAsync settles the recorded ones
 * later. PrepareMergeTargetFromFirstZipAsync can build the target .prf from the first ZIP before
 * ExecuteAsync runs, and every opened ZIP is wrapped in an ImportZipContext whose disposal closes
 * it and deletes its folder.
 */
using System.IO;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Infrastructure;
using Peltebex.ProofMate.Storage.Models;
using Peltebex.ProofMate.Storage.Repositories;
namespace Peltebex.ProofMate.Storage.Services;

/// <summary>工程合并命令服务：打开目标工程 → 逐 ZIP 冲突判定 → 入库 → 检查点关闭。</summary>
public sealed class ProjectMergeService
{
    /// <summary>
    /// Re-encrypts every extracted or copied .prf for the current user before it is opened.
    /// </summary>
    private readonly ReviewPackageService _reviewPackage;

    public ProjectMergeService(ReviewPackageService reviewPackage)
    {
        _reviewPackage = reviewPackage;
    }

    /// <summary>
    /// Returns only the conflicts that need a manual choice; every automatic insert or overwrite is
    /// already written to targetRepository when this returns. The target must already be open and
    /// carry a GroupId.
    /// </summary>
    public async Task<MergeExecutionResult> ExecuteAsync(
        IOcrRepository targetRepository,
        string userId,
        IReadOnlyList<string> zipPaths,
        int firstZipSkipCount,
        string zipPassword,
        MergeConflictPolicy conflictPolicy,
        IProgress<MergeProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targetRepository);
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPassword);

        if (!targetRepository.IsOpen)
        {
            throw new InvalidOperationException("请先打开或创建合并目标工程。");
        }
        if (zipPaths.Count == 0)
        {
            throw new ArgumentException("至少选择一个 ZIP 文件。", nameof(zipPaths));
        }
        // The skip count must leave at least one ZIP to process; with three paths, only 0, 1 and 2
        // are accepted.
        if (firstZipSkipCount < 0 || firstZipSkipCount >= zipPaths.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(firstZipSkipCount));
        }

        var targetInfo = await targetRepository.GetProjectInfoAsync(cancellationToken).ConfigureAwait(false);
        // A missing project info record and a blank GroupId are treated the same way, because
        // either one leaves nothing to match the ZIPs against.
        var expectedGroupId = targetInfo?.GroupId;
        if (string.IsNullOrWhiteSpace(expectedGroupId))
        {
            throw new InvalidOperationException("合并目标工程缺少 GroupId。");
        }

        var conflicts = new List<ProjectMergeConflictInfo>();
        var openImports = new List<ImportZipContext>();
        try
        {
            // zipIndex keeps the position in zipPaths even when leading ZIPs are skipped, so
            // progress and SourceZipIndex refer to the caller's list.
            for (var zipIndex = firstZipSkipCount; zipIndex < zipPaths.Count; zipIndex++)
            {
                var zipPath = zipPaths[zipIndex];
                var import = await OpenImportZipAsync(zipPath, zipIndex, userId, zipPassword, cancellationToken)
                    .ConfigureAwait(false);
                // The context is registered before any validation, so a GroupId mismatch thrown
                // below still closes this ZIP and deletes its folder in the finally block.
                openImports.Add(import);

                var importInfo = await import.Repository.GetProjectInfoAsync(cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(importInfo?.GroupId))
                {
                    throw new InvalidOperationException($"ZIP「{Path.GetFileName(zipPath)}」不是拆分子项目（缺少 GroupId）。");
                }

                if (!string.Equals(importInfo.GroupId, expectedGroupId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException($"ZIP「{Path.GetFileName(zipPath)}」的 GroupId 与目标工程不一致，无法合并。");
                }

                var importImages = (await import.Repository.GetImagesAsync(cancellationToken).ConfigureAwait(false))
                    .OrderBy(static i => i.PageIndex)
                    .ToList();
                // Target images are re-read for each ZIP so that pages inserted from earlier ZIPs
                // are seen; ToDictionary throws if the target holds two images with the same
                // ImageBizId.
                var targetImages = await targetRepository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
                var targetMap = targetImages.ToDictionary(static i => i.ImageBizId);

                for (var imageIndex = 0; imageIndex < importImages.Count; imageIndex++)
                {
                    var importImage = importImages[imageIndex];
                    // Counts are 1-based: the second image of the first of two ZIPs reports 1/2
                    // and 2/n.
                    progress?.Report(new MergeProgress(
                        zipIndex + 1,
                        zipPaths.Count,
                        imageIndex + 1,
                        importImages.Count,
                        $"正在合并 {Path.GetFileName(zipPath)} / {importImage.FileName}"));

                    targetMap.TryGetValue(importImage.ImageBizId, out var targetImage);
                    // The conflict kind depends only on the policy, whether the target already has
                    // this image, and the lock flags on both sides; a missing target image counts
                    // as unlocked.
                    var kind = MergeConflictDetector.Classify(
                        conflictPolicy,
                        targetImage is not null,
                        targetImage?.IsLock == true,
                        importImage.IsLock);

                    switch (kind)
                    {
                        case MergeConflictKind.AutoInsert:
                        {
                            // New images are appended after the target's current last page, in the
                            // import's PageIndex order, so pages are not placed at their original
                            // index.
                            var nextPageIndex = await ProjectMergeImageCopier.GetNextPageIndexAsync(
                                    targetRepository,
                                    cancellationToken)
                                .ConfigureAwait(false);
                            await ProjectMergeImageCopier.CopyBundleAsync(
                                    import.Repository,
                                    targetRepository,
                                    importImage.ImageBizId,
                                    nextPageIndex,
                                    importImage.IsLock,
                                    cancellationToken)
                                .ConfigureAwait(false);
                            // Recording the inserted image means a later ZIP carrying the same
                            // ImageBizId is classified against it instead of being inserted a
                            // second time.
                            targetMap[importImage.ImageBizId] = importImage;
                            break;
                        }
                        case MergeConflictKind.AutoReplaceImport:
                        {
                            // An existing image keeps its page position; the next free index is
                            // only fetched when the target has no such image.
                            var pageIndex = targetImage?.PageIndex ?? await ProjectMergeImageCopier
                                .GetNextPageIndexAsync(targetRepository, cancellationToken).ConfigureAwait(false);
                            await ProjectMergeImageCopier.OverwriteBundleAsync(
                                    import.Repository,
                                    targetRepository,
                                    importImage.ImageBizId,
                                    pageIndex,
                                    importImage.IsLock,
                                    cancellationToken)
                                .ConfigureAwait(false);
                            // The cached lock flag is updated so that later ZIPs with this
                            // ImageBizId are classified against the overwritten state.
                            if (targetImage is not null)
                            {
                                targetImage.IsLock = importImage.IsLock;
                            }

                            break;
                        }
                        case MergeConflictKind.ManualConflict:
                        {
                            // No data is copied for a manual conflict; both sides' workflow and
                            // text revisions are read only to show who edited each version last
                            // and when.
                            var targetWorkflow = await targetRepository
                                .GetWorkflowByBizIdAsync(importImage.ImageBizId, cancellationToken)
                                .ConfigureAwait(false);
                            var targetRevisions = await targetRepository
                                .GetTextRevisionsByBizIdAsync(importImage.ImageBizId, cancellationToken)
                                .ConfigureAwait(false);
                            var importWorkflow = await import.Repository
                                .GetWorkflowByBizIdAsync(importImage.ImageBizId, cancellationToken)
                                .ConfigureAwait(false);
                            var importRevisions = await import.Repository
                                .GetTextRevisionsByBizIdAsync(importImage.ImageBizId, cancellationToken)
                                .ConfigureAwait(false);

                            var (targetEditor, targetTime) = ProjectMergeImageCopier.GetEditMetadata(
                                targetWorkflow,
                                targetRevisions);
                            var (importEditor, importTime) = ProjectMergeImageCopier.GetEditMetadata(
                                importWorkflow,
                                importRevisions);

                            // SourceZipIndex lets the caller reopen the right ZIP through
                            // OpenImportZipAsync before calling ApplyConflictResolutionAsync.
                            conflicts.Add(new ProjectMergeConflictInfo
                            {
                                ImageBizId = importImage.ImageBizId,
                                FileName = importImage.FileName,
                                SourceZipIndex = zipIndex,
                                TargetEditor = targetEditor,
                                TargetEditTime = targetTime,
                                ImportEditor = importEditor,
                                ImportEditTime = importTime,
                            });
                            break;
                        }
                        case MergeConflictKind.AutoKeepCurrent:
                            break;
                    }
                }
            }

            // The checkpoint is reached only when every ZIP was processed without throwing.
            await targetRepository.CheckpointAsync(cancellationToken).ConfigureAwait(false);
            return new MergeExecutionResult(conflicts);
        }
        finally
        {
            // Runs whether the loop succeeded or failed, so each temporary extraction opened so
            // far is released.
            foreach (var context in openImports)
            {
                context.Dispose();
            }
        }
    }

    /// <summary>
    /// The caller opens importRepository and remains responsible for it; this method neither closes
    /// nor disposes it.
    /// </summary>
    public async Task ApplyConflictResolutionAsync(
        IOcrRepository targetRepository,
        IOcrRepository importRepository,
        long imageBizId,
        MergeConflictResolution resolution,
        CancellationToken cancellationToken = default)
    {
        // KeepCurrent leaves the target untouched, without a checkpoint; any other resolution
        // overwrites the target with the import's version.
        if (resolution == MergeConflictResolution.KeepCurrent)
        {
            return;
        }

        var targetImages = await targetRepository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        var existing = targetImages.FirstOrDefault(i => i.ImageBizId == imageBizId);
        // If the target no longer has the image, it is written at the next free page index, just
        // as ExecuteAsync does for an overwrite without a target image.
        var pageIndex = existing?.PageIndex ?? await ProjectMergeImageCopier.GetNextPageIndexAsync(
                targetRepository,
                cancellationToken)
            .ConfigureAwait(false);

        // Null is passed where ExecuteAsync passes the import's lock flag.
        await ProjectMergeImageCopier.OverwriteBundleAsync(
                importRepository,
                targetRepository,
                imageBizId,
                pageIndex,
                null,
                cancellationToken)
            .ConfigureAwait(false);
        await targetRepository.CheckpointAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>以首个 ZIP 为源创建合并目标工程 .prf，名称自动带 _Merge 后缀。</summary>
    public async Task<string> PrepareMergeTargetFromFirstZipAsync(
        string firstZipPath,
        string userId,
        string zipPassword,
        CancellationToken cancellationToken = default)
    {
        // Opened as zip index 0 and disposed in the finally block, so the extraction folder never
        // outlives this call.
        var import = await OpenImportZipAsync(firstZipPath, 0, userId, zipPassword, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // A missing project info record and a missing GroupId are reported with separate
            // messages.
            var info = await import.Repository.GetProjectInfoAsync(cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("ZIP 内未找到项目信息。");
            if (string.IsNullOrWhiteSpace(info.GroupId))
            {
                throw new InvalidOperationException("ZIP 不是拆分子项目（缺少 GroupId）。");
            }

            var baseName = info.Name;
            var mergeName = $"{baseName}_Merge";
            // For a ZIP in folder D whose project is named Book, the result is
            // D/Book_Merge/Book_Merge.prf.
            var folder = Path.GetDirectoryName(firstZipPath)!;
            var mergeProjectDir = Path.Combine(folder, mergeName);
            Directory.CreateDirectory(mergeProjectDir);
            var mergePrfPath = Path.Combine(mergeProjectDir, mergeName + ".prf");
            // An existing merge project at that path is removed through
            // SqliteProjectFileHelper.DeleteAll before the copy.
            if (File.Exists(mergePrfPath))
            {
                SqliteProjectFileHelper.DeleteAll(mergePrfPath);
            }

            // The extracted .prf was already re-encrypted when the ZIP was opened; the copy is
            // re-encrypted again for the same user before it is opened.
            File.Copy(import.PrfPath, mergePrfPath, overwrite: true);
            await _reviewPackage.ReencryptPrfForCurrentUserAsync(
                    mergePrfPath,
                    userId,
                    cancellationToken)
                .ConfigureAwait(false);

            // The new project is opened only to rename it to the _Merge name and is closed again,
            // so the caller gets a closed file and reopens it as the merge target.
            using var targetRepository = new OcrRepository(new SqliteConnectionFactory());
            await targetRepository.OpenProjectAsync(mergePrfPath, userId, null, cancellationToken)
                .ConfigureAwait(false);
            await targetRepository.SetProjectNameAsync(mergeName, cancellationToken).ConfigureAwait(false);
            await targetRepository.CloseProjectAsync(cancellationToken).ConfigureAwait(false);
            return mergePrfPath;
        }
        finally
        {
            import.Dispose();
        }
    }

    /// <summary>
    /// ZipIndex and ImageIndex are 1-based, while ZipTotal counts all paths, skipped ones included.
    /// </summary>
    public sealed record MergeProgress(
        int ZipIndex,
        int ZipTotal,
        int ImageIndex,
        int ImageTotal,
        string Message);

    /// <summary>
    /// An empty list means every image was merged automatically.
    /// </summary>
    public sealed record MergeExecutionResult(IReadOnlyList<ProjectMergeConflictInfo> Conflicts);

    /// <summary>
    /// Extracts the ZIP to a new temporary session folder, locates the single .prf found there,
    /// re-encrypts it for userId and opens it. The caller owns the returned context and must
    /// dispose it.
    /// </summary>
    public async Task<ImportZipContext> OpenImportZipAsync(
        string zipPath,
        int zipIndex,
        string userId,
        string zipPassword,
        CancellationToken cancellationToken = default)
    {
        var extractDir = AppTempPathHelper.NewSessionDirectory("merge-import");
        try
        {
            PasswordProtectedZipExtractor.ExtractToDirectory(zipPath, extractDir, zipPassword);
            var prfPath = ReviewPackageService.FindPrfPathInFolder(extractDir)
                          ?? throw new InvalidOperationException(
                              $"ZIP「{Path.GetFileName(zipPath)}」中未找到 .prf 文件。");

            await _reviewPackage.ReencryptPrfForCurrentUserAsync(
                    prfPath,
                    userId,
                    cancellationToken)
                .ConfigureAwait(false);

            var repository = new OcrRepository(new SqliteConnectionFactory());
            await repository.OpenProjectAsync(prfPath, userId, null, cancellationToken).ConfigureAwait(false);
            return new ImportZipContext(zipPath, zipIndex, extractDir, prfPath, repository);
        }
        catch
        {
            // On any failure the extraction folder is removed before the exception is rethrown, so
            // the folder is not left behind.
            if (Directory.Exists(extractDir))
            {
                Directory.Delete(extractDir, recursive: true);
            }

            throw;
        }
    }

    /// <summary>
    /// Ties an open import repository to the temporary folder it was extracted into, so that both
    /// are released together.
    /// </summary>
    public sealed class ImportZipContext : IDisposable
    {
        public ImportZipContext(
            string zipPath,
            int zipIndex,
            string extractDirectory,
            string prfPath,
            OcrRepository repository)
        {
            ZipPath = zipPath;
            ZipIndex = zipIndex;
            ExtractDirectory = extractDirectory;
            PrfPath = prfPath;
            Repository = repository;
        }

        public string ZipPath { get; }
        public int ZipIndex { get; }
        public string ExtractDirectory { get; }
        public string PrfPath { get; }
        public OcrRepository Repository { get; }

        /// <summary>
        /// Closes the repository by blocking on the async close. A failure there is only logged,
        /// and the folder is still deleted afterwards; a failure while deleting the folder is
        /// ignored.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Repository.CloseProjectAsync().GetAwaiter().GetResult();
                Repository.Dispose();
            }
            catch (Exception ex)
            {
                AvaloniaLogExt.Warn($"[合并] 释放仓储失败：{ex.Message}");
            }

            try
            {
                if (Directory.Exists(ExtractDirectory))
                {
                    Directory.Delete(ExtractDirectory, recursive: true);
                }
            }
            catch
            {
                // 临时文件清理失败不阻断流程
            }
        }
    }
}
