/*
 * Opens, reloads and closes a project through the storage facade, and pushes the results into the
 * file pane, editor, image viewer, search and proof-assist view models reached through an attached
 * host. A host must be attached before any member that reads Files, Editor, Image, Search,
 * ProofAssist or Config runs. Opening runs a fixed sequence: set the user context, open or migrate
 * storage, record the folder, refresh the project name, reload the file list and report skipped
 * imports. Storage awaits use ConfigureAwait(false), so changes to the file list and the panes are
 * sent to the UI thread explicitly. Closing and resetting close the log, clear the open-document
 * state and empty the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Utils;
using Bindings;
using EditHistoryStrings;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Editor;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.ImageViewer;
using Peltebex.ProofMate.Features.ProofAssist;
using Peltebex.ProofMate.Features.Search;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage;
using Peltebex.ProofMate.Storage.Models;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Project;

public class ProjectSessionViewModel : ViewModelBase
{
    private readonly ProjectStorageFacade _storage;
    private readonly IToastService _toast;
    private readonly ILogService _log;
    /// <summary>
    /// Null until AttachHost is called. A later call replaces the host, and passing null is not
    /// rejected here but makes Host throw afterwards.
    /// </summary>
    private IProjectSessionHost? _hostForState;
    /// <summary>
    /// Only RefreshCurrentProjectInfoAsync and CloseProjectSessionAsync write this.
    /// </summary>
    private string? _currentProjectName;

    /// <summary>
    /// Each pane accessor below goes through here, so using them before AttachHost throws
    /// InvalidOperationException instead of a NullReferenceException.
    /// </summary>
    private IProjectSessionHost Host => _hostForState
        ?? throw new InvalidOperationException("ProjectSessionViewModel requires an attached IProjectSessionHost.");

    public ProjectSessionViewModel(ProjectStorageFacade storage, IToastService toast, ILogService log)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _toast = toast ?? throw new ArgumentNullException(nameof(toast));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public void AttachHost(IProjectSessionHost host)
    {
        _hostForState = host;
    }

    /// <summary>
    /// Read live from storage on every access; this class does not cache it.
    /// </summary>
    public bool IsPrfProjectOpen => _storage.IsPrfProjectOpen;
    public string? CurrentProjectName
    {
        get => _currentProjectName;
        private set => _currentProjectName = value;
    }

    public Task<ProjectInfoRecord?> GetProjectInfoAsync(CancellationToken cancellationToken = default)
    {
        return _storage.GetProjectInfoAsync(cancellationToken);
    }

    private FilePaneViewModel Files => Host.Files;
    private EditorViewModel Editor => Host.Editor;
    private ImageViewerViewModel Image => Host.Image;
    private SearchViewModel Search => Host.Search;
    private ProofAssistViewModel ProofAssist => Host.ProofAssist;
    private AppConfig Config => Host.Config;

    // ──────────────────────────────────────────────
    //  Project Operations
    // ──────────────────────────────────────────────

    public async Task OpenProjectAsync(string path,
        IProgress<MigrationProgress>? progress = null,
        IProgress<ImageImportProgress>? importProgress = null,
        CancellationToken cancellationToken = default)
    {
        using var _stage = StageTimer.Start($"OpenProject path={path}");
        // Applied on every open, before the storage call, from the host's current config.
        _storage.SetUserContext(Config.IdStr, Config.UserName);
        // OpenOrMigrateAsync 返回 ProjectOpenResult，包含：
        //   - ImportResult: 打开时自动导入文件夹中新增/移动的图片结果
        var result = await _storage.OpenOrMigrateAsync(path, progress, importProgress, cancellationToken).ConfigureAwait(false);
        _stage.Mark("StorageOpenOrMigrate");
        // 成功打开后记录当前项目所在文件夹路径
        Files.CurrentFolderPath = ProjectPathHelper.GetProjectFolder(path);
        // If OpenOrMigrateAsync throws, none of the steps from here on run, so the folder, project
        // name and file list keep their previous values.
        await RefreshCurrentProjectInfoAsync(cancellationToken).ConfigureAwait(false);
        _stage.Mark("RefreshProjectInfo");
        await ReloadFileListAsync(cancellationToken).ConfigureAwait(false);
        _stage.Mark("ReloadFileList");
        // 导入过程中若有文件因平台/编码限制被跳过，立即以 Toast 告知用户，
        // 避免"导入多少就有多少"的错觉。
        ReportImportSkips(result.ImportResult);
        _stage.Mark("ReportImportSkips");
    }

    /// <summary>
    /// 将导入流程收集到的"被跳过原因"汇总为一条 Toast，并写入日志以便排查。
    /// 没有跳过文件时不弹出，避免干扰用户。
    /// </summary>
    private void ReportImportSkips(ImageImportResult? result)
    {
        // A null result or one with no skipped files produces neither a log line nor a toast.
        if (result == null || !result.HasSkippedFiles) return;

        var skipped = result.SkippedFiles;
        AvaloniaLogExt.Warn(
            $"Import finished: imported={result.ImportedCount}, skipped={skipped.Count}, reasons={string.Join(" | ", skipped.Select(x => x.FilePath))}");

        // With five skipped files a, b, c, d and e, sample is "a、b、c" and more is " 等 5 个". With
        // exactly three, more is empty.
        var sample = string.Join("、", skipped.Take(3).Select(x => x.FileName));
        var more = skipped.Count > 3 ? $" 等 {skipped.Count} 个" : string.Empty;

        _toast.ShowWarning(
            $"已导入 {result.ImportedCount} 个文件，另有 {skipped.Count} 个因平台/编码限制被跳过：{sample}{more}。详情已写入日志。",
            expiration: TimeSpan.FromSeconds(8),
            showClose: true);
    }

    public async Task ReloadFileListAsync(CancellationToken cancellationToken = default)
    {
        // With no project open, the list is left as it is, including any entries added by
        // LoadFiles(IReadOnlyList<IStorageFile>).
        if (!_storage.IsPrfProjectOpen) return;

        using var _stage = StageTimer.Start("ReloadFileList");
        var files = await _storage.LoadFileListAsync(cancellationToken).ConfigureAwait(false);
        _stage.Mark($"LoadFileAndOcrLists count={files.Count}");
        // Clear and AddRange run inside a single UI-thread callback, so the whole contents are
        // replaced in one dispatch.
        await UiThread.RunOnUiThreadAsync(() =>
        {
            Files.FileList.Clear();
            Files.FileList.AddRange(files);
        }).ConfigureAwait(false);
        _stage.Mark("UpdateUI");
        // Runs after the UI update has completed and only writes logs.
        LogSuspiciousFiles(files);
    }

    /// <summary>
    /// 诊断用：记录不在 prf 包中且本地文件不存在的项。
    /// </summary>
    private void LogSuspiciousFiles(System.Collections.Generic.IReadOnlyList<FileDataInfo> files)
    {
        AvaloniaLogExt.Info($"[FileList] {files.Count} entries loaded, currentFolder={Files.CurrentFolderPath}, prfOpen={IsPrfProjectOpen}");
        // An entry counts as suspicious when it has no stored image (ImageId <= 0) and its path
        // does not exist on disk. At most 20 are described, followed by the total count.
        var suspicious = files
            .Where(f => f.ImageId <= 0 && !System.IO.File.Exists(f.FilePath))
            .ToList();
        if (suspicious.Count > 0)
        {
            foreach (var f in suspicious.Take(20))
            {
                AvaloniaLogExt.Warn("[FileList] " + FileOpenDiagnostics.Describe(f, IsPrfProjectOpen));
            }
            AvaloniaLogExt.Warn($"[FileList] Suspicious entries: {suspicious.Count}");
        }
    }

    public async Task SyncWorkflowsAsync(CancellationToken cancellationToken = default)
    {
        // Saves workflows for every entry currently in the file pane's list, whatever its source.
        await _storage.SaveAllWorkflowsAsync(Files.FileList, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 兼容旧调用入口，后续各功能分支仍使用 InitConfigData。
    /// </summary>
    public async Task InitConfigDataAsync(string path, CancellationToken cancellationToken = default)
    {
        // 首次进入时如果当前未打开任何项目，先完成 .prf 的初始化/迁移
        if (!_storage.IsPrfProjectOpen)
        {
            // Opens with no progress reporters and returns, so a first call never syncs workflows
            // as well.
            await OpenProjectAsync(path, cancellationToken: cancellationToken).ConfigureAwait(false);
            return;
        }

        // 已打开项目时只同步工作流，不回写 FileList —— 避免清空已加载的图片列表
        await SyncWorkflowsAsync(cancellationToken).ConfigureAwait(false);
    }

    public void InitConfigData(string path, bool useHis = false)
    {
        // The task is not awaited; failures are logged when it faults, and the caller continues
        // before opening completes. useHis is not used.
        _ = InitConfigDataAsync(path).ContinueWith(
            t => AvaloniaLogExt.Error(t.Exception!.GetBaseException()),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    public async Task LoadFilesAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        await OpenProjectAsync(folderPath, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same fire-and-forget pattern as InitConfigData. Through LoadFilesAsync the folder is opened
    /// as a project via OpenOrMigrateAsync.
    /// </summary>
    public void LoadFiles(string folderPath)
    {
        _ = LoadFilesAsync(folderPath).ContinueWith(
            t => AvaloniaLogExt.Error(t.Exception!.GetBaseException()),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Builds the list directly from the picked files without consulting storage or checking
    /// whether a project is open. Each entry carries only a path and a name.
    /// </summary>
    public void LoadFiles(IReadOnlyList<IStorageFile> files)
    {
        Files.FileList.Clear();
        foreach (var file in files)
        {
            var localPath = file.Path.LocalPath;
            // 部分平台会在文件夹末尾保留行尾分隔符，必须在调用 GetFileName 之前裁掉，
            // 否则 FileName 会是空串。
            if (localPath.EndsWith(System.IO.Path.DirectorySeparatorChar) ||
                localPath.EndsWith(System.IO.Path.AltDirectorySeparatorChar))
            {
                // TrimEnd removes every trailing separator, so "/data/scans//" becomes
                // "/data/scans" and the name becomes "scans".
                localPath = localPath.TrimEnd(System.IO.Path.DirectorySeparatorChar,
                                              System.IO.Path.AltDirectorySeparatorChar);
            }
            Files.FileList.Add(new FileDataInfo
            {
                FilePath = localPath,
                FileName = System.IO.Path.GetFileName(localPath),
            });
        }
    }

    public async Task<OcrDocument?> GetOcrDataAsync(string filePath)
    {
        try
        {
            // With a project open, OCR data comes from storage. Otherwise it is read from a JSON
            // file stored next to the image.
            if (_storage.IsPrfProjectOpen)
            {
                // Only entries already bound to a stored image (ImageId > 0) can match. An entry
                // with the full path wins; otherwise a match on the bare file name, ignoring case,
                // is accepted and resolves to the first such entry in the list.
                var matched = Files.FileList.FirstOrDefault(f => f.ImageId > 0 &&
                    string.Equals(f.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                    ?? Files.FileList.FirstOrDefault(f => f.ImageId > 0 &&
                    string.Equals(f.FileName, System.IO.Path.GetFileName(filePath), StringComparison.OrdinalIgnoreCase));
                if (matched != null)
                {
                    return await _storage.LoadOcrDocumentAsync(matched.ImageId).ConfigureAwait(false);
                }
                // Reached when no bound list entry matches, for example after the list was
                // rebuilt; storage is then asked by the bare file name.
                return await _storage.LoadOcrDocumentByFileNameAsync(System.IO.Path.GetFileName(filePath)).ConfigureAwait(false);
            }

            // The sidecar path is the image path with its extension replaced by the TextTable
            // entry.
            var targetJsonPath = System.IO.Path.ChangeExtension(filePath, TextTable.GetEntry289());
            if (JsonHelper.IsNullOrEmpty(targetJsonPath) || !System.IO.File.Exists(targetJsonPath))
            {
                return null;
            }
            // Parsed with the current config id. Only the Data part of the result is returned.
            var result = await JsonHelper.AnalyzeOcrResultJsonAsync<OcrResult>(targetJsonPath, Config.IdStr);
            return result.Data;
        }
        catch (Exception ex)
        {
            // Every failure is logged and turned into null, so callers see the same value as when
            // no OCR data exists.
            AvaloniaLogExt.Error(ex);
            return null;
        }
    }

    /// <summary>
    /// Unlike CloseProjectSessionAsync, this does not close the storage project, leave
    /// CurrentFolderPath empty or clear CurrentProjectName. Exceptions are logged by message only
    /// and not rethrown.
    /// </summary>
    public async Task ResetAllStatesAsync()
    {
        using var _stage = StageTimer.Start("ProjectSession.ResetAllStates");
        try
        {
            // Runs before every project switch, while the old project is still open for its log.
            await _log.CloseAsync().ConfigureAwait(false);
            await ClearOpenDocumentStateAsync().ConfigureAwait(false);
            _stage.Mark("ClearOpenDocumentState");
            await UiThread.RunOnUiThreadAsync(() => Files.FileList.Clear()).ConfigureAwait(false);
            _stage.Mark("UpdateUI");
            AvaloniaLogExt.Info("All states reset for new file/folder selection.");
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error("Reset all states failed: " + ex.Message);
        }
    }

    public async Task CloseProjectSessionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The log and storage are closed only when a project is open. Clearing the panes and
            // the list runs in every case.
            if (_storage.IsPrfProjectOpen)
            {
                await _log.CloseAsync().ConfigureAwait(false);
                await _storage.CloseProjectAsync(cancellationToken).ConfigureAwait(false);
            }

            await ClearOpenDocumentStateAsync().ConfigureAwait(false);
            await UiThread.RunOnUiThreadAsync(() =>
            {
                Files.FileList.Clear();
                Files.CurrentFolderPath = string.Empty;
            }).ConfigureAwait(false);
            // Assigned after the UI dispatch, on whatever thread the continuation runs on.
            CurrentProjectName = null;
            AvaloniaLogExt.Info("Project session closed.");
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error("Close project session failed: " + ex.Message);
        }
    }

    public async Task ClearOpenDocumentStateAsync()
    {
        // Every pane is reset in one UI-thread dispatch, so bindings never see the selection
        // cleared while the old document is still shown.
        await UiThread.RunOnUiThreadAsync(() =>
        {
            Editor.ResetOcrDocument();
            Files.SelectedFile = null;
            Files.CurrentOpenFile = null;
            Image.Reset();
            Search.Reset();
            ProofAssist.Reset();
            Editor.StatusText = string.Empty;
            Editor.CaretManuallyMoved = false;
        }).ConfigureAwait(false);
    }

    private async Task RefreshCurrentProjectInfoAsync(CancellationToken cancellationToken = default)
    {
        if (!_storage.IsPrfProjectOpen)
        {
            CurrentProjectName = null;
            return;
        }

        var info = await _storage.GetProjectInfoAsync(cancellationToken).ConfigureAwait(false);
        // A null record, a null name or a blank name all leave CurrentProjectName null.
        CurrentProjectName = string.IsNullOrWhiteSpace(info?.Name) ? null : info!.Name;
    }
}
