/*
 * Manages one open single-file .prf project: opening or converting a folder into it, debounced
 * autosave, explicit saves with revision history, OCR results, workflow flags, image import and
 * ordering, thumbnails and export packages. Most members forward to the repository or a helper
 * service and pass along the user id and name stored by SetUserContext, so that call should come
 * before opening or saving. Opening a folder goes through OpenOrMigrateAsync, which works out the
 * .prf path, then EnsureValidProjectFileAsync, which reuses, validates, backs up, migrates or
 * creates the file and may import the folder's images, and only then opens it. Pending debounced
 * saves are flushed before switching projects, closing and exporting, so drafts land in the file
 * that is open at that moment.
 */
namespace Peltebex.ProofMate.Storage.Services;

using Avalonia.Media.Imaging;
using Bindings;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Infrastructure;
using Peltebex.ProofMate.Storage.Models;
using System.Collections.ObjectModel;
using System.Diagnostics;

/// <summary>
/// 高级门面，协调单文件项目导入、自动保存和工作流操作。
/// </summary>
public sealed class ProjectStorageFacade
{
    /// <summary>
    /// The single repository that every method reads and writes through. It is also handed to the
    /// image order, PDF import and export services, so they all act on whichever project is open.
    /// </summary>
    private readonly IOcrRepository _repository;
    private readonly IProjectMigrationService _migration;
    private readonly IDatabaseEncryptionService _encryption;
    private readonly IDebouncedTextSaver _debouncedSaver;
    private readonly EditTextRevisionService _textRevisionService;
    private readonly LazyImageLoader _lazyImageLoader;
    private readonly ImageCompressionService _compression;
    private readonly IPdfImportService _pdfImport;
    private readonly ActivityLogMigrationService _activityLogMigration;
    private readonly ReviewPackageService _reviewPackage;
    private readonly ImageOrderService _imageOrder;

    /// <summary>
    /// Both stay null until SetUserContext is called. They are passed into open, create, migrate
    /// and revision calls, and _userId also goes into every serialize and deserialize call for
    /// encrypted text.
    /// </summary>
    private string? _userId;
    private string? _userName;

    public ProjectStorageFacade(
        IOcrRepository repository,
        IProjectMigrationService migration,
        IDatabaseEncryptionService encryption,
        IDebouncedTextSaver debouncedSaver,
        EditTextRevisionService textRevisionService,
        LazyImageLoader lazyImageLoader,
        ImageCompressionService compression,
        IPdfImportService pdfImport,
        ActivityLogMigrationService activityLogMigration,
        ReviewPackageService reviewPackage,
        ImageOrderService imageOrder)
    {
        _repository = repository;
        _migration = migration;
        _encryption = encryption;
        _debouncedSaver = debouncedSaver;
        _textRevisionService = textRevisionService;
        _lazyImageLoader = lazyImageLoader;
        _compression = compression;
        _pdfImport = pdfImport;
        _activityLogMigration = activityLogMigration;
        _reviewPackage = reviewPackage;
        _imageOrder = imageOrder;
    }

    /// <summary>
    /// Reflects the repository's state directly, with nothing cached here.
    /// </summary>
    public bool IsPrfProjectOpen => _repository.IsOpen;
    public IOcrRepository Repository => _repository;

    /// <summary>获取当前 .prf 内的工程信息（含 Review 模式标志）。</summary>
    public Task<ProjectInfoRecord> GetProjectInfoAsync(CancellationToken cancellationToken = default)
    {
        return _repository.GetProjectInfoAsync(cancellationToken);
    }

    public string? CurrentProjectPath => _repository.ProjectPath;

    /// <summary>
    /// Overwrites both values with no checks, and only calls made afterwards use them. Passing no
    /// name clears any earlier name.
    /// </summary>
    public void SetUserContext(string userId, string? userName = null)
    {
        _userId = userId;
        _userName = userName;
    }

    /// <summary>
    /// Takes either a .prf file path, which is opened directly, or any other path, which is
    /// resolved to a project folder. ImportResult is set only when a new project was created and
    /// the folder's images were imported into it.
    /// </summary>
    public async Task<ProjectOpenResult> OpenOrMigrateAsync(
        string path,
        IProgress<MigrationProgress>? migrationProgress = null,
        IProgress<ImageImportProgress>? importProgress = null,
        CancellationToken cancellationToken = default)
    {
        using var timer = StageTimer.Start($"[OpenOrMigrate] {path}");

        // The extension test ignores case, so "Book.PRF" also takes this direct path. This path
        // does not check whether the same file is already open and always opens it again.
        if (path.EndsWith(".prf", StringComparison.OrdinalIgnoreCase))
        {
            if (_repository.IsOpen)
            {
                // Flushes pending autosaves while the old project is still open, so queued text is
                // written to it and not to the file about to be opened.
                await _debouncedSaver.FlushAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                timer.Mark("刷新待写数据");
            }

            await _repository.OpenProjectAsync(path, _userId, _userName, cancellationToken).ConfigureAwait(false);
            timer.Mark("打开 .prf");
            await _activityLogMigration.MigrateIfNeededAsync(
                ProjectPathHelper.GetProjectFolder(path), cancellationToken).ConfigureAwait(false);
            timer.Mark("迁移活动日志");
            return new ProjectOpenResult { PrfPath = path };
        }

        var projectFolder = ProjectPathHelper.GetProjectFolder(path);
        // An existing .prf found in the folder is preferred, and only when there is none is the
        // default path used.
        var targetPrfPath = ReviewPackageService.FindPrfPathInFolder(projectFolder)
            ?? ProjectPathHelper.GetDefaultPrfPath(projectFolder);
        timer.Mark("定位 .prf 路径");

        // 切换到另一个项目前，先保存当前项目未落盘的文本。
        if (_repository.IsOpen)
        {
            await _debouncedSaver.FlushAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            timer.Mark("刷新待写数据");

            // The target is already the open project, compared without regard to case, so nothing
            // is reopened and no import result is returned.
            if (string.Equals(_repository.ProjectPath, targetPrfPath, StringComparison.OrdinalIgnoreCase))
            {
                return new ProjectOpenResult { PrfPath = targetPrfPath };
            }
        }

        // Runs before the file check below, so any legacy companion files are already inside the
        // folder when validation and migration look there.
        ProjectPathHelper.EnsureLegacySiblingMovedIntoFolder(projectFolder);
        timer.Mark("整理旧版伴生文件");

        var importResult = await EnsureValidProjectFileAsync(
            projectFolder, targetPrfPath, migrationProgress, importProgress, cancellationToken).ConfigureAwait(false);
        timer.Mark("准备工程文件(含导入图片)");

        await _repository.OpenProjectAsync(targetPrfPath, _userId, _userName, cancellationToken).ConfigureAwait(false);
        timer.Mark("打开 .prf");
        await _activityLogMigration.MigrateIfNeededAsync(projectFolder, cancellationToken).ConfigureAwait(false);
        timer.Mark("迁移活动日志");

        return new ProjectOpenResult { PrfPath = targetPrfPath, ImportResult = importResult };
    }

    /// <summary>
    /// Reuses, validates, backs up, migrates or creates the project file, in that order of checks.
    /// It returns null in every case except a freshly created project, where it returns the result
    /// of importing the folder's images.
    /// </summary>
    private async Task<ImageImportResult?> EnsureValidProjectFileAsync(
        string projectFolder,
        string targetPrfPath,
        IProgress<MigrationProgress>? migrationProgress,
        IProgress<ImageImportProgress>? importProgress,
        CancellationToken cancellationToken)
    {
        using var timer = StageTimer.Start("[EnsureValidProjectFile]");

        // The target is already open, so there is nothing to prepare.
        if (_repository.IsOpen
            && string.Equals(_repository.ProjectPath, targetPrfPath, StringComparison.OrdinalIgnoreCase))
        {
            timer.Mark("复用已打开工程");
            return null;
        }

        // An existing file that opens as a SQLite project is kept as it is, and no import takes
        // place.
        if (File.Exists(targetPrfPath)
            && await SqliteProjectFileHelper.CanOpenAsync(targetPrfPath, cancellationToken).ConfigureAwait(false))
        {
            timer.Mark("校验现有 .prf");
            return null;
        }

        // The file exists but failed the open check, so any open project is closed first
        // (CloseProjectAsync flushes pending saves) and the bad file is backed up before a new one
        // is made at the same path.
        if (File.Exists(targetPrfPath))
        {
            if (_repository.IsOpen)
            {
                await CloseProjectAsync(cancellationToken).ConfigureAwait(false);
            }

            AvaloniaLogExt.Warn($"Invalid .prf detected, backing up: {targetPrfPath}");
            SqliteProjectFileHelper.BackupInvalidFile(targetPrfPath);
            timer.Mark("备份损坏的 .prf");
        }
        else
        {
            // 清理上次转换「完成时刻」与下次打开「创建前」之间可能残留的半成品 .prf 及伴生文件（如 -wal/-shm）。
            SqliteProjectFileHelper.DeleteAll(targetPrfPath);
            timer.Mark("清理旧 .prf 残留");
        }

        // A legacy folder is converted into targetPrfPath, and its images come from the migration,
        // not from the folder import below.
        if (_migration.IsLegacyProject(projectFolder))
        {
            await _migration.MigrateAsync(projectFolder, targetPrfPath, _userId, _userName, migrationProgress, cancellationToken)
                .ConfigureAwait(false);
            timer.Mark("迁移旧版工程");
            return null;
        }

        // The new project is named after the last segment of the folder path, so "C:\Books\Vol1"
        // becomes "Vol1". The image import that follows writes through _repository, which means it
        // relies on the repository acting on this newly created file.
        await _repository.CreateProjectAsync(
            targetPrfPath, Path.GetFileName(projectFolder), _userId, _userName, cancellationToken).ConfigureAwait(false);
        timer.Mark("创建 .prf 工程");
        var result = await ImportImagesFromFolderAsync(projectFolder, importProgress, cancellationToken).ConfigureAwait(false);
        timer.Mark("导入图片");
        return result;
    }

    /// <summary>
    /// Same as the repository call, with the stored user context added.
    /// </summary>
    public async Task CreateProjectAsync(string prfPath, string name, CancellationToken cancellationToken = default)
    {
        await _repository.CreateProjectAsync(prfPath, name, _userId, _userName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>关闭前先尽量刷出自动保存，避免切换项目时丢内容。</summary>
    public async Task CloseProjectAsync(CancellationToken cancellationToken = default)
    {
        // The flush comes first so queued text is written before the repository closes.
        await FlushPendingChangesAsync(cancellationToken).ConfigureAwait(false);
        await _repository.CloseProjectAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>立即执行待写自动保存（软件关闭 / 切换前调用）。</summary>
    public async Task FlushPendingChangesAsync(CancellationToken cancellationToken = default)
    {
        await _debouncedSaver.FlushAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>将 WAL 合并回 .prf。</summary>
    public Task CheckpointDatabaseAsync(CancellationToken cancellationToken = default)
    {
        return _repository.CheckpointAsync(cancellationToken);
    }

    /// <summary>
    /// Overload for the open project. It throws InvalidOperationException when no project path is
    /// set, before any flush is done.
    /// </summary>
    public Task<string> PrepareReviewExportPackageAsync(
        string exporterUserId,
        bool stripAnalyzableData = false,
        CancellationToken cancellationToken = default)
    {
        var prfPath = CurrentProjectPath
            ?? throw new InvalidOperationException("Open a .prf project before exporting review data.");
        return PrepareReviewExportPackageAsync(prfPath, exporterUserId, stripAnalyzableData, cancellationToken);
    }

    /// <summary>
    /// 先刷出待写保存，再由 <paramref name="sourcePrfPath"/> 生成 Review 导出包；
    /// 源文件即当前打开的工程时复用当前仓储。
    /// </summary>
    public async Task<string> PrepareReviewExportPackageAsync(
        string sourcePrfPath,
        string exporterUserId,
        bool stripAnalyzableData = false,
        CancellationToken cancellationToken = default)
    {
        await FlushPendingChangesAsync(cancellationToken).ConfigureAwait(false);
        // When the source path matches the open project (ignoring case), the live repository is
        // handed to the export service. Otherwise null is passed and the service works from the
        // path alone. The flush above runs in both cases.
        var useLive = _repository.IsOpen
            && string.Equals(_repository.ProjectPath, sourcePrfPath, StringComparison.OrdinalIgnoreCase);
        return await _reviewPackage.PreparePrfReviewExportAsync(
            sourcePrfPath, exporterUserId, useLive ? _repository : null, stripAnalyzableData, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Overload for the open project. It throws InvalidOperationException when no project path is
    /// set.
    /// </summary>
    public Task<string> PrepareProjectExportPackageAsync(
        string exporterUserId,
        bool stripAnalyzableData = false,
        CancellationToken cancellationToken = default)
    {
        var prfPath = CurrentProjectPath
            ?? throw new InvalidOperationException("Open a .prf project before exporting project data.");
        return PrepareProjectExportPackageAsync(prfPath, exporterUserId, stripAnalyzableData, cancellationToken);
    }

    /// <summary>
    /// 先刷出待写保存，再由 <paramref name="sourcePrfPath"/> 生成工程导出包；
    /// 源文件即当前打开的工程时复用当前仓储。
    /// </summary>
    public async Task<string> PrepareProjectExportPackageAsync(
        string sourcePrfPath,
        string exporterUserId,
        bool stripAnalyzableData = false,
        CancellationToken cancellationToken = default)
    {
        await FlushPendingChangesAsync(cancellationToken).ConfigureAwait(false);
        // Same live-repository choice as the review export above.
        var useLive = _repository.IsOpen
            && string.Equals(_repository.ProjectPath, sourcePrfPath, StringComparison.OrdinalIgnoreCase);
        return await _reviewPackage.PreparePrfProjectExportAsync(
            sourcePrfPath, exporterUserId, useLive ? _repository : null, stripAnalyzableData, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps every image record the repository returns through MapToFileDataInfo and keeps the
    /// repository's order.
    /// </summary>
    public async Task<IReadOnlyList<FileDataInfo>> LoadFileListAsync(CancellationToken cancellationToken = default)
    {
        var images = await _repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        return images.Select(MapToFileDataInfo).ToList();
    }

    /// <summary>
    /// Returns null when the image has no text record. Otherwise only the edited text is
    /// deserialized, and the raw OCR text is not used as a fallback here.
    /// </summary>
    public async Task<OcrDocument?> LoadOcrDocumentAsync(int imageId, CancellationToken cancellationToken = default)
    {
        var text = await _repository.GetTextAsync(imageId, cancellationToken).ConfigureAwait(false);
        if (text == null)
            return null;

        return OcrDocumentMapper.DeserializeEditedDocument(text.EditedText, _encryption, _userId);
    }

    /// <summary>
    /// Loads the full image list on every call and takes the first record whose name matches by
    /// ImageFileNameHelper.Equals. It returns null when none matches.
    /// </summary>
    public async Task<OcrDocument?> LoadOcrDocumentByFileNameAsync(string fileName, CancellationToken cancellationToken = default)
    {
        var images = await _repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        var image = images.FirstOrDefault(i => ImageFileNameHelper.Equals(i.FileName, fileName));
        if (image == null)
            return null;

        return await LoadOcrDocumentAsync(image.Id, cancellationToken).ConfigureAwait(false);
    }

    public async Task<byte[]?> GetImageBytesAsync(int imageId, CancellationToken cancellationToken = default)
    {
        return await _repository.GetImageDataAsync(imageId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The document is serialized at once, so changes made after this call are not in this queued
    /// save. The userName argument goes to the saver and is separate from the stored _userName.
    /// </summary>
    public void ScheduleAutoSave(int imageId, OcrDocument document, string userName)
    {
        var edited = OcrDocumentMapper.SerializeEditedDocument(document, _encryption, _userId);
        _debouncedSaver.ScheduleSave(imageId, edited, userName);
    }

    /// <summary>
    /// Drops the image's pending draft and writes back the text as last saved: the last revision's
    /// snapshot, else the OCR result. Each line keeps the stored line of its id (the draft's, else
    /// the OCR result's) with the saved text. Nothing is written when neither exists.
    /// </summary>
    public async Task DiscardUnsavedChangesAsync(int imageId, CancellationToken cancellationToken = default)
    {
        // The pending draft is discarded first, so the debounced saver cannot write it over the
        // restored text afterwards.
        await _debouncedSaver.DiscardAsync(imageId, cancellationToken).ConfigureAwait(false);
        var text = await _repository.GetTextAsync(imageId, cancellationToken).ConfigureAwait(false);
        // ocr is the raw OCR document. document is the stored draft, or the OCR document when
        // there is no draft.
        var ocr = OcrDocumentMapper.DeserializeRawOcrResult(text?.RawText, _encryption, _userId)?.Data;
        var document = OcrDocumentMapper.DeserializeEditedDocument(text?.EditedText, _encryption, _userId) ?? ocr;
        // The last revision in the returned list is taken as the latest save.
        var revision = (await GetTextRevisionsAsync(imageId, cancellationToken).ConfigureAwait(false)).LastOrDefault();
        // saved holds (line id, text) pairs. For a revision, its snapshot ids are zipped with the
        // snapshot text split on '\n', and Zip stops at the shorter list, so 3 ids and 2 text
        // lines give 2 pairs. With no revision, each OCR line supplies its own id and text.
        var saved = revision is not null
            ? LineIdJson.Deserialize(revision.SnapshotLineIds).Zip(revision.SnapshotText.Split('\n')).ToList()
            : ocr?.Words.Select(w => (w.LineId, w.Words)).ToList();
        // With no draft or OCR document, or nothing saved to restore, the method returns without
        // writing.
        if (document is null || saved is null)
            return;

        // Draft lines come before OCR lines, and DistinctBy keeps the first line for each id. If
        // the draft has line A and the OCR result has A and B, then A comes from the draft and B
        // from the OCR result.
        var stored = document.Words.Concat(ocr?.Words ?? []).DistinctBy(w => w.LineId).ToDictionary(w => w.LineId);
        var lines = new ObservableCollection<OcrWord>();
        foreach (var (lineId, words) in saved)
        {
            // An id found in neither source gets a new line with an empty location that is marked
            // visible. Lines that are found are reused, and their Words are overwritten in place.
            var line = stored.GetValueOrDefault(lineId) ?? new OcrWord { LineId = lineId, Location = new WordLocation(), IsView = true };
            line.Words = words;
            lines.Add(line);
        }

        // Lines follow the order in saved, and any line not in saved is dropped. The result is
        // written directly and no revision is recorded.
        document.Words = lines;
        await _repository.SaveEditedTextAsync(
            imageId, OcrDocumentMapper.SerializeEditedDocument(document, _encryption, _userId), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a revision between the stored text and document, writes document at once, and can
    /// also save a workflow. It returns the serialized edited text that was written.
    /// </summary>
    public async Task<string> SaveImmediatelyAsync(
        int imageId,
        OcrDocument document,
        FileDataInfo? workflowSource = null,
        CancellationToken cancellationToken = default)
    {
        // Line ids are ensured before the text and ids are read, so the revision compares the two
        // versions line by line by id.
        document.EnsureLineIds();
        var currentText = document.GetDocument();
        // The previous version is read from storage before this image's pending save is flushed
        // below. With no stored text it counts as empty, with no line ids.
        var previousDoc = await LoadOcrDocumentAsync(imageId, cancellationToken).ConfigureAwait(false);
        previousDoc?.EnsureLineIds();
        var previousText = previousDoc?.GetDocument() ?? string.Empty;

        var edited = OcrDocumentMapper.SerializeEditedDocument(document, _encryption, _userId);
        // Flushes only this image's queued save. The write further down comes after it, so the
        // stored result is the text serialized here.
        await _debouncedSaver.FlushAsync(imageId, cancellationToken).ConfigureAwait(false);
        await _textRevisionService.RecordSaveRevisionAsync(
            imageId,
            previousText,
            currentText,
            previousDoc?.GetLineIds() ?? Array.Empty<Guid>(),
            document.GetLineIds(),
            _userName,
            _userId,
            cancellationToken).ConfigureAwait(false);
        await _repository.SaveEditedTextAsync(imageId, edited, cancellationToken).ConfigureAwait(false);

        // Workflow flags are saved only when a source is passed, and always after the text.
        if (workflowSource != null)
        {
            await SaveWorkflowAsync(workflowSource, cancellationToken).ConfigureAwait(false);
        }

        return edited;
    }

    /// <summary>
    /// The payload is decrypted with the current user id. When it has no Data, null is returned and
    /// nothing is written.
    /// </summary>
    public async Task<OcrDocument?> SaveOcrApiResultAsync(int imageId, string encryptedPayload, CancellationToken cancellationToken = default)
    {
        var result = JsonHelper.DeserializeEncrypted<OcrResult>(encryptedPayload, _userId ?? string.Empty);
        if (result.Data == null)
            return null;

        result.Data.EnsureLineIds();
        var raw = OcrDocumentMapper.SerializeRawOcrResult(result, _encryption, _userId);
        var edited = OcrDocumentMapper.SerializeEditedDocument(result.Data, _encryption, _userId);
        // Both the raw and the edited text are replaced, so earlier edits to this image are
        // overwritten, and the revision baseline is then reset to the new OCR text.
        await _repository.SaveTextAsync(imageId, raw, edited, cancellationToken).ConfigureAwait(false);
        await _textRevisionService.ResetBaselineOnReOcrAsync(
            imageId,
            result.Data.GetDocument(),
            result.Data.GetLineIds(),
            _userId,
            cancellationToken).ConfigureAwait(false);

        // The image is marked as having OCR in a workflow record keyed by its biz id, which is
        // looked up separately.
        await _repository.SaveWorkflowAsync(new ImageWorkflowRecord
        {
            ImageBizId = (await _repository.GetImageBizIdAsync(imageId, cancellationToken).ConfigureAwait(false)).Value,
            IsOcr = true,
        }, cancellationToken).ConfigureAwait(false);

        return result.Data;
    }

    public async Task SaveWorkflowAsync(FileDataInfo file, CancellationToken cancellationToken = default)
    {
        // Images without a positive id are skipped quietly, with no error.
        if (file.ImageId <= 0)
            return;

        await _repository.SaveWorkflowAsync(OcrDocumentMapper.CreateWorkflowFromFileDataInfo(file), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Saves one file at a time in order. An exception stops the loop, and files already saved stay
    /// saved.
    /// </summary>
    public async Task SaveAllWorkflowsAsync(IEnumerable<FileDataInfo> files, CancellationToken cancellationToken = default)
    {
        foreach (var file in files)
        {
            await SaveWorkflowAsync(file, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>把本工程 .prf 的 IsReview 计数 +1。</summary>
    public async Task IncrementIsReviewAsync(CancellationToken cancellationToken = default)
    {
        await _repository.IncrementIsReviewAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards to the PDF import service. The import itself writes into the current repository.
    /// </summary>
    public int GetPdfPageCount(string pdfPath) => _pdfImport.GetPageCount(pdfPath);

    public Task<int> ImportPdfAsync(
        string pdfPath,
        IProgress<(int Current, int Total, string FileName)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return _pdfImport.ImportPdfAsync(pdfPath, _repository, progress, cancellationToken);
    }

    /// <summary>
    /// Forwards to the repository. Whether the image row is kept or removed is decided there.
    /// </summary>
    public Task SoftDeleteImageAsync(int imageId, CancellationToken cancellationToken = default)
    {
        return _repository.SoftDeleteImageAsync(imageId, cancellationToken);
    }

    /// <summary>
    /// The ordering service applies the move to the current repository and reports through its bool
    /// whether the image was moved.
    /// </summary>
    public Task<bool> TryMoveImagePageAsync(int imageId, int direction, CancellationToken cancellationToken = default)
    {
        return _imageOrder.TryMoveImageAsync(_repository, imageId, direction, cancellationToken);
    }

    public Task RenameImageAsync(int imageId, string newFileName, CancellationToken cancellationToken = default)
    {
        return _imageOrder.RenameImageAsync(_repository, imageId, newFileName, cancellationToken);
    }

    public Task RenameAllImagesByPageIndexAsync(CancellationToken cancellationToken = default)
    {
        return _imageOrder.RenameAllByPageIndexAsync(_repository, cancellationToken);
    }

    /// <summary>
    /// The new image is given a unique name and placed after the highest page index, or at 0 in an
    /// empty project: with a maximum of 7 it gets 8. The list is then reloaded to build the
    /// returned item, and First throws if the new id is missing from it.
    /// </summary>
    public async Task<FileDataInfo> AddImageFromFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var existing = await _repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        var fileName = ResolveUniqueFileName(
            ImageFileNameHelper.NormalizeForStorage(Path.GetFileName(filePath)),
            existing.Select(i => i.FileName));
        var pageIndex = existing.Count == 0 ? 0 : existing.Max(i => i.PageIndex) + 1;
        var (imageData, thumbData, width, height) = await _compression.CompressFromFileAsync(filePath, cancellationToken).ConfigureAwait(false);
        var id = await _repository.InsertImageAsync(new ProjectImageRecord
        {
            FileName = fileName,
            LocalFilePath = filePath,
            PageIndex = pageIndex,
            Width = width,
            Height = height,
            ImageData = imageData,
            ThumbData = thumbData,
            CreatedAt = DateTime.UtcNow.ToString("O"),
        }, cancellationToken).ConfigureAwait(false);

        var refreshed = await _repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        return MapToFileDataInfo(refreshed.First(i => i.Id == id));
    }

    /// <summary>在现有文件名之间选取不冲突的文件名。</summary>
    private static string ResolveUniqueFileName(string baseName, IEnumerable<string> existingNames)
    {
        // Existing names are normalized and compared without regard to case. baseName is taken as
        // already normalized.
        var occupied = existingNames
            .Select(ImageFileNameHelper.NormalizeForStorage)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!occupied.Contains(baseName))
            return baseName;

        // The suffix goes after the whole name, extension included: if "a.png" is taken the result
        // is "a.png_2", then "a.png_3", and so on.
        var suffix = 2;
        while (true)
        {
            var candidate = $"{baseName}_{suffix}";
            if (!occupied.Contains(candidate))
                return candidate;
            suffix++;
        }
    }

    /// <summary>用新文件内容覆盖已有图片。</summary>
    public async Task ReplaceImageFromFileAsync(int imageId, string filePath, CancellationToken cancellationToken = default)
    {
        // The new file is compressed before the blob is replaced, and afterwards only the
        // thumbnail cache entry is cleared, so no outdated thumbnail is shown.
        var (imageData, thumbData, width, height) = await _compression
            .CompressFromFileAsync(filePath, cancellationToken).ConfigureAwait(false);

        await _repository.ReplaceImageBlobAsync(
            imageId, imageData, thumbData, width, height, cancellationToken).ConfigureAwait(false);

        _lazyImageLoader.InvalidateThumbnail(imageId);
    }

    /// <summary>供重编辑场景取原始图片字节（不触发压缩）。</summary>
    public Task<byte[]?> GetOriginalImageBytesAsync(int imageId, CancellationToken cancellationToken = default)
    {
        return _repository.GetOriginalImageDataAsync(imageId, cancellationToken);
    }

    /// <summary>
    /// 替换 blob 后调用：失效该图片的缩略图缓存，
    /// 让 <see cref="LazyImageLoader"/> 下次按需重新解码。
    /// </summary>
    public void InvalidateImageCache(int imageId)
    {
        _lazyImageLoader.InvalidateThumbnail(imageId);
    }

    /// <summary>主动清空缩略图缓存（如切换项目时防内存泄漏）。</summary>
    public void ClearThumbnailCache() => _lazyImageLoader.ClearThumbnails();

    /// <summary>
    /// Imports only the folder's top-level images, skipping any whose normalized name is already
    /// stored. Each page index is basePageIndex + i, where i counts every file in the list, skipped
    /// ones included, so gaps appear: with a highest index of 4 and files a, b, c where b already
    /// exists, a gets 5 and c gets 7.
    /// </summary>
    public async Task<ImageImportResult> ImportImagesFromFolderAsync(
        string folderPath,
        IProgress<ImageImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var files = ProjectImageHelper.EnumerateTopLevelImageFiles(folderPath);
        AvaloniaLogExt.Info($"[ImageImport] 扫描到 {files.Count} 个图片文件 | Folder={folderPath}");

        var existing = await _repository.GetImagesAsync(cancellationToken).ConfigureAwait(false);
        var existingNames = existing
            .Select(c => ImageFileNameHelper.NormalizeForStorage(c.FileName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var basePageIndex = existing.Count == 0 ? 0 : existing.Max(c => c.PageIndex) + 1;

        var imported = 0;
        var skipped = new List<ImageImportSkip>();
        long compressMs = 0;
        long insertMs = 0;
        var perFileMs = new List<(string FileName, long Ms)>();

        var totalWatch = Stopwatch.StartNew();
        for (var i = 0; i < files.Count; i++)
        {
            var filePath = files[i];
            var fileName = ImageFileNameHelper.NormalizeForStorage(Path.GetFileName(filePath));
            // A file skipped here does not report progress, so Current can jump ahead by more than
            // one.
            if (existingNames.Contains(fileName))
                continue;

            var fileWatch = Stopwatch.StartNew();
            // A failure on one file is logged and added to the skipped list, and the loop goes on
            // with the next file.
            try
            {
                var (imageData, thumbData, width, height) = await _compression
                    .CompressFromFileAsync(filePath, cancellationToken).ConfigureAwait(false);
                // Compression time is the file watch reading at this point, and insert time is the
                // later reading minus this value.
                var compressUsed = fileWatch.ElapsedMilliseconds;
                compressMs += compressUsed;

                await _repository.InsertImageAsync(new ProjectImageRecord
                {
                    FileName = fileName,
                    LocalFilePath = filePath,
                    PageIndex = basePageIndex + i,
                    Width = width,
                    Height = height,
                    ImageData = imageData,
                    ThumbData = thumbData,
                    CreatedAt = DateTime.UtcNow.ToString("O"),
                }, cancellationToken).ConfigureAwait(false);
                insertMs += fileWatch.ElapsedMilliseconds - compressUsed;
                perFileMs.Add((fileName, fileWatch.ElapsedMilliseconds));
                imported++;
            }
            catch (Exception ex)
            {
                skipped.Add(new ImageImportSkip { FilePath = filePath, Reason = ex.Message });
                AvaloniaLogExt.Error($"[ImageImport] 跳过第 {i + 1}/{files.Count} 个文件（无法解码）| Folder={folderPath} | {ex.Message}");
            }

            // Progress is reported after each file that was attempted, whether it succeeded or
            // failed.
            progress?.Report(new ImageImportProgress { Current = i + 1, Total = files.Count, FileName = fileName });
        }

        LogImportPerformance(totalWatch.ElapsedMilliseconds, imported, compressMs, insertMs, perFileMs);
        return new ImageImportResult { ImportedCount = imported, SkippedFiles = skipped };
    }

    /// <summary>
    /// Logs the total, compression and insert times, the integer average per imported file (1000 ms
    /// over 3 files gives 333) and the five slowest files. The zero check keeps the average from
    /// dividing by zero.
    /// </summary>
    private static void LogImportPerformance(
        long totalMs,
        int imported,
        long compressMs,
        long insertMs,
        List<(string FileName, long Ms)> perFileMs)
    {
        if (imported == 0 || perFileMs.Count == 0)
        {
            AvaloniaLogExt.Info($"[耗时] [ImageImport] 共 {totalMs}ms，未导入任何文件");
            return;
        }

        var slowest = perFileMs
            .OrderByDescending(x => x.Ms)
            .Take(5)
            .Select(x => $"{x.FileName}({x.Ms}ms)");
        AvaloniaLogExt.Info(
            $"[耗时] [ImageImport] 导入 {imported} 个共 {totalMs}ms | 解码压缩={compressMs}ms | 写库={insertMs}ms | " +
            $"平均={totalMs / imported}ms/个 | 最慢5个={string.Join(", ", slowest)}");
    }

    /// <summary>
    /// Each revision query passes the current user id to the revision service.
    /// </summary>
    public async Task<string?> GetTextBaselineAsync(int imageId, CancellationToken cancellationToken = default)
    {
        return await _textRevisionService.GetBaselineTextAsync(imageId, _userId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Guid>?> GetTextBaselineLineIdsAsync(int imageId, CancellationToken cancellationToken = default)
    {
        return await _textRevisionService.GetBaselineLineIdsAsync(imageId, _userId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<EditTextRevisionRecord>> GetTextRevisionsAsync(int imageId, CancellationToken cancellationToken = default)
    {
        return await _textRevisionService.GetRevisionsAsync(imageId, _userId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<EditTextLineChangeRecord>> GetTextLineChangesAsync(
        int revisionId,
        string? revisionUser = null,
        CancellationToken cancellationToken = default)
    {
        return await _textRevisionService.GetLineChangesAsync(revisionId, _userId, revisionUser, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the queries above, this check passes no user id.
    /// </summary>
    public async Task<bool> HasTextRevisionHistoryAsync(int imageId, CancellationToken cancellationToken = default)
    {
        return await _textRevisionService.HasAnyRevisionHistoryAsync(imageId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decoding and caching are left to the lazy loader.
    /// </summary>
    public Task<Bitmap?> LoadThumbnailAsync(int imageId, CancellationToken cancellationToken = default)
    {
        return _lazyImageLoader.LoadThumbnailAsync(imageId, cancellationToken);
    }

    public Task<Bitmap?> LoadFullImageAsync(int imageId, CancellationToken cancellationToken = default)
    {
        return _lazyImageLoader.LoadFullImageAsync(imageId, cancellationToken);
    }

    /// <summary>当前 .prf 是否处于 Review 状态。</summary>
    public async Task<bool> IsReviewModeAsync(CancellationToken cancellationToken = default)
    {
        // IsReview is a counter raised by IncrementIsReviewAsync, and any value of 1 or more
        // counts as review mode. A missing project info record gives false.
        var info = await _repository.GetProjectInfoAsync(cancellationToken).ConfigureAwait(false);
        return info != null && info.IsReview >= 1;
    }

    public async Task<long?> GetLastOpenedImageBizIdAsync(CancellationToken cancellationToken = default)
    {
        var info = await _repository.GetProjectInfoAsync(cancellationToken).ConfigureAwait(false);
        return info?.LastOpenedImageBizId;
    }

    public Task SaveLastOpenedImageBizIdAsync(long? imageBizId, CancellationToken cancellationToken = default)
    {
        return _repository.SetLastOpenedImageBizIdAsync(imageBizId, cancellationToken);
    }

    public async Task<ActivityLogMigrationResult> EnsureLegacyActivityLogsMigratedAsync(
        string? projectFolder,
        CancellationToken cancellationToken = default)
    {
        return await _activityLogMigration.MigrateIfNeededAsync(projectFolder, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ActiveLog>> GetActivityLogsAsync(
        ActivityLogMode logMode,
        CancellationToken cancellationToken = default)
    {
        var records = await _repository.GetActivityLogsAsync(logMode, cancellationToken).ConfigureAwait(false);
        return records.Select(ActivityLogMapper.ToActiveLog).ToList();
    }

    /// <summary>
    /// FilePath is the local path unless that is null or ends in ".pdf", in which case the stored
    /// file name is used, so pages imported from "doc.pdf" show their own names. The workflow flags
    /// are applied after the basic fields are set.
    /// </summary>
    public static FileDataInfo MapToFileDataInfo(ProjectImageListItem item)
    {
        var localPath = item.LocalFilePath;
        var filePath = localPath is { } p && !p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? p
            : item.FileName;

        var file = new FileDataInfo
        {
            ImageId = item.Id,
            ImageBizId = item.ImageBizId,
            IsLock = item.IsLock,
            FileName = item.FileName,
            FilePath = filePath,
            LocalFilePath = localPath,
            ImageWidth = item.Width,
            ImageHeight = item.Height,
        };

        OcrDocumentMapper.ApplyWorkflowToFileDataInfo(item.Workflow, file);

        return file;
    }

    public Task<string?> GetDocumentTextByBizIdAsync(long imageBizId, CancellationToken cancellationToken = default)
    {
        return GetDocumentTextByBizIdFromRepositoryAsync(_repository, imageBizId, cancellationToken);
    }

    /// <summary>
    /// Accepts any repository, for example another opened file, but the text is still decrypted
    /// with this facade's user id.
    /// </summary>
    public async Task<string?> GetDocumentTextByBizIdFromRepositoryAsync(
        IOcrRepository repository,
        long imageBizId,
        CancellationToken cancellationToken = default)
    {
        var text = await repository.GetTextByBizIdAsync(imageBizId, cancellationToken).ConfigureAwait(false);
        return ExtractDocumentText(text);
    }

    /// <summary>
    /// Returns an empty string when there is no record. Edited text that is not blank is preferred,
    /// and otherwise the text is extracted from the raw OCR result.
    /// </summary>
    private string ExtractDocumentText(OcrTextRecord? text)
    {
        if (text == null)
            return string.Empty;

        if (!string.IsNullOrWhiteSpace(text.EditedText))
        {
            return OcrDocumentMapper.DeserializeEditedDocument(text.EditedText, _encryption, _userId)?.GetDocument() ?? string.Empty;
        }

        return OcrDocumentMapper.ExtractRawText(OcrDocumentMapper.DeserializeRawOcrResult(text.RawText, _encryption, _userId)?.Data);
    }

}
