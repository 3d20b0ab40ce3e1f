/*
 * Lets the user open a project as a picked folder, as a recent-folder entry, or as a zip package
 * extracted beside the zip into a folder named after it. Successful opens set
 * Host.Files.CurrentFolderPath and then await Host.OpenDataFolder, so the attached
 * IProjectFolderHost owns the current-folder state and the loading itself, and AttachHost must run
 * before any command. Zip extraction runs on a worker thread and reports to a
 * ProgressBarDialogView through the UI dispatcher. A failed extraction deletes the folder it
 * created. Package imports hand a found .prf file and Host.Config.IdStr to
 * ReviewPackageService.ReencryptPrfForCurrentUserAsync before opening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Bindings;
using CommunityToolkit.Mvvm.Input;
using ICSharpCode.SharpZipLib.Zip;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Features.Dialogs.Views;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Project;

public partial class ProjectFolderViewModel : ViewModelBase
{
    private readonly IFileSystemService _fileSystem;

    private readonly IToastService _toastService;

    private readonly ReviewPackageService _reviewPackage;

    /// <summary>
    /// Set only through AttachHost. The Host property throws InvalidOperationException while this
    /// is null, so every command and public method that touches the host fails until AttachHost has
    /// run.
    /// </summary>
    private IProjectFolderHost? _host;

    private const string ProjectMissingMessage = "项目文件不存在，无法打开该项目";

    public ProjectFolderViewModel(IFileSystemService fileSystem, IToastService toastService, ReviewPackageService reviewPackage)
    {
        _fileSystem = fileSystem;
        _toastService = toastService;
        _reviewPackage = reviewPackage;
    }

    private IProjectFolderHost Host => _host ?? throw new InvalidOperationException("ProjectFolderViewModel 未附加 IProjectFolderHost。");

    public void AttachHost(IProjectFolderHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Returns the given window, or the desktop lifetime's MainWindow when it is null. Under any
    /// other application lifetime it returns null, and callers then return without showing a
    /// picker.
    /// </summary>
    private static Window? ResolveWindow(Window? a)
    {
        var result = a;
        if (result == null)
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime classicDesktopStyleApplicationLifetime)
            {
                return null;
            }

            result = classicDesktopStyleApplicationLifetime.MainWindow;
        }

        return result;
    }

    [RelayCommand]
    private async Task OpenFolder(Window? window)
    {
        window = ResolveWindow(window);
        if (window == null)
        {
            return;
        }

        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "选择子项目文件夹",
            AllowMultiple = false
        });

        // Cancelling the picker gives an empty list. Only the first folder is used because
        // AllowMultiple is false.
        if (folders.Count > 0)
        {
            Host.Files.CurrentFolderPath = folders[0].Path.LocalPath;
            await Host.OpenDataFolder();
        }
    }

    [RelayCommand]
    public Task OpenHisDataFolder(object? parameter)
    {
        return SwitchToHisDataFolder(parameter, confirmBeforeSwitch: true);
    }

    /// <summary>
    /// Runs the same switch as the command, but callers choose whether the host confirmation prompt
    /// is shown first.
    /// </summary>
    public Task OpenHisDataFolderAsync(object? parameter, bool confirmBeforeSwitch)
    {
        return SwitchToHisDataFolder(parameter, confirmBeforeSwitch);
    }

    /// <summary>
    /// The parameter must be a two-element object array whose second element is the folder path.
    /// The first element is ignored, and any other shape returns silently. A missing folder shows
    /// an error, and a declined confirmation aborts. Exceptions from SetProjectFolderAndOpen
    /// propagate after its error box.
    /// </summary>
    private async Task SwitchToHisDataFolder(object? parameter, bool confirmBeforeSwitch)
    {
        if (parameter is not object[] array || array.Length != 2 || array[1] is not string text)
        {
            return;
        }

        if (!_fileSystem.DirectoryExists(text))
        {
            await ShowProjectMissingError();
            return;
        }

        if (confirmBeforeSwitch)
        {
            var flag = await Host.ConfirmSwitchProjectAsync();
            if (!flag)
            {
                return;
            }
        }

        await SetProjectFolderAndOpen(text, showSuccess: true);
    }

    /// <summary>
    /// The message is a toast when ProjectLookup.FindHostWindow returns null, otherwise a dialog.
    /// </summary>
    private async Task ShowProjectMissingError()
    {
        if (ProjectLookup.FindHostWindow(null, null) == null)
        {
            _toastService.ShowError(ProjectMissingMessage);
            return;
        }

        await MessageBox.ShowErrorHostAsync("错误", ProjectMissingMessage);
    }

    /// <summary>
    /// Tries only the most recent entry, RecentFolders[0], and only when auto-open is enabled and
    /// the user is logged in; it never falls back to older entries. Failures are logged and
    /// reported as false, though SetProjectFolderAndOpen has already shown its error box by then.
    /// </summary>
    public async Task<bool> TryAutoOpenFirstHistoricalProjectAsync()
    {
        var config = Host.Config;
        if (!config.AutoOpenProject || !config.IsLoggedIn)
        {
            return false;
        }

        if (config.RecentFolders.Count == 0)
        {
            return false;
        }

        var text = config.RecentFolders[0];
        if (!_fileSystem.DirectoryExists(text))
        {
            return false;
        }

        try
        {
            await SetProjectFolderAndOpen(text, showSuccess: false);
            return true;
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(ex);
            return false;
        }
    }

    /// <summary>
    /// CurrentFolderPath is set before OpenDataFolder so the host loads that folder. A failure
    /// while restoring a paused OCR task is only logged, because the project itself is already
    /// open. Failures in OpenDataFolder show a message box and are rethrown so callers still see
    /// them.
    /// </summary>
    private async Task SetProjectFolderAndOpen(string projectPath, bool showSuccess)
    {
        Host.Files.CurrentFolderPath = projectPath;
        try
        {
            await Host.OpenDataFolder();
            try
            {
                await Host.TryCreatePausedRemainingOcrTaskIfAnyAsync();
            }
            catch (Exception ex)
            {
                AvaloniaLogExt.Error(ex, "已打开子项目，但未能检测/创建未完成的 OCR 任务");
            }

            if (showSuccess)
            {
                var msg = Host.Shell.IsReviewMode ? "复查工程已自动打开" : "最近项目已自动打开";
                _toastService.ShowSuccess(msg);
            }
        }
        catch (DirectoryNotFoundException)
        {
            await MessageBox.ShowErrorAsync("错误", "文件夹不存在：" + Host.Files.CurrentFolderPath);
            throw;
        }
        catch (Exception ex2)
        {
            await MessageBox.ShowErrorAsync("错误", "无法打开文件夹: " + ex2.Message);
            throw;
        }
    }

    [RelayCommand]
    private async Task OpenZipFile(Window? window)
    {
        window = ResolveWindow(window);
        if (window == null)
        {
            return;
        }

        try
        {
            var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择子项目工程文件",
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new FilePickerFileType("工程文件(*.zip)")
                    {
                        Patterns = new List<string> { "*.zip" }
                    }
                }
            });

            if (files.Count == 0)
            {
                return;
            }

            // For C:\jobs\book.zip the target folder is C:\jobs\book. If that folder already
            // exists, the zip is not extracted again and the folder is opened as it is.
            var filePath = files[0].Path.LocalPath;
            var text = _fileSystem.GetFileNameWithoutExtension(filePath);
            Host.Files.CurrentFolderPath = _fileSystem.Combine(_fileSystem.GetDirectoryName(filePath) ?? string.Empty, text);
            var currentFolderPath = Host.Files.CurrentFolderPath;
            if (_fileSystem.DirectoryExists(currentFolderPath))
            {
                await Host.OpenDataFolder();
                _toastService.ShowSuccess(Host.Shell.IsReviewMode ? "复查工程已打开" : "项目已打开");
                return;
            }

            _fileSystem.CreateDirectory(currentFolderPath);
            var progressDialog = new ProgressBarDialogView();
            progressDialog.Show(window);
            progressDialog.UpdateProgress(0, 100, "解压中...");

            try
            {
                // Extraction runs off the UI thread so the progress dialog can repaint. ExtractZip
                // posts its own per-entry updates back through the dispatcher.
                await Task.Run(delegate ()
                {
                    ExtractZip(filePath, Host.Files.CurrentFolderPath, MessageBox.PasswordForUnzipping, progressDialog);
                });

                Dispatcher.UIThread.Post(delegate
                {
                    progressDialog.UpdateProgress(100, 100, "解压完成，正在加载...");
                });

                // An archive with no .prf file anywhere below the folder is rejected before the
                // host loads it.
                if (_fileSystem.GetFiles(Host.Files.CurrentFolderPath, ".prf", SearchOption.AllDirectories).Length == 0)
                {
                    progressDialog.Complete();
                    await MessageBox.ShowErrorHostAsync("错误", "无法打开工程文件中的文件夹");
                    return;
                }

                await Host.OpenDataFolder();
                progressDialog.Complete();
                var text2 = Host.Shell.IsReviewMode ? "复查工程已打开" : "项目已打开";
                _toastService.ShowSuccess(text2);
            }
            catch (Exception ex)
            {
                // The target folder was created just above for this import, so deleting it keeps a
                // half-filled folder from later being opened directly by the existing-folder
                // check.
                progressDialog.Complete();
                await MessageBox.ShowErrorHostAsync("错误", "无法打开工程文件中的文件夹：" + ex.Message);
                AvaloniaLogExt.Error(ex);
                if (_fileSystem.DirectoryExists(Host.Files.CurrentFolderPath))
                {
                    _fileSystem.DeleteDirectory(Host.Files.CurrentFolderPath, recursive: true);
                }
            }
        }
        catch (Exception ex)
        {
            // Catches picker and path failures, and also anything thrown inside the inner catch.
            AvaloniaLogExt.Error(ex);
            await MessageBox.ShowErrorHostAsync("错误", "打开工程文件失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Reads archive a twice with password c. The first stream only counts entries so the progress
    /// total is known; inputStream then writes each file entry under folder b. Any entry whose path
    /// falls outside b aborts the whole extraction with InvalidDataException, and files already
    /// written stay for the caller's cleanup.
    /// </summary>
    private void ExtractZip(string a, string b, string c, ProgressBarDialogView? progressDialog = null)
    {
        using var inputStream = new ZipInputStream(_fileSystem.OpenRead(a))
        {
            Password = c
        };

        int num = 0;
        using (var zipInputStream = new ZipInputStream(_fileSystem.OpenRead(a)))
        {
            zipInputStream.Password = c;
            while (zipInputStream.GetNextEntry() != null)
            {
                num++;
            }
        }

        if (progressDialog != null)
        {
            Dispatcher.UIThread.Post(delegate
            {
                progressDialog.UpdateProgress(0, num, "准备解压...");
            });
        }

        int i = 0;
        ZipEntry? nextEntry;
        while ((nextEntry = inputStream.GetNextEntry()) != null)
        {
            i++;
            if (progressDialog != null)
            {
                // Long names are shortened to an ellipsis plus their last 30 characters, so a
                // 42-character name shows as ... followed by characters 13 to 42.
                string msg = ((nextEntry.Name.Length > 30) ? ("..." + nextEntry.Name.Substring(nextEntry.Name.Length - 30)) : nextEntry.Name);
                // The counter is copied into a local so each posted update shows its own
                // iteration's value, not whatever i holds when the dispatcher finally runs it.
                int current = i;
                Dispatcher.UIThread.Post(delegate
                {
                    progressDialog.UpdateProgress(current, num, "解压: " + msg);
                });
            }

            // Progress is advanced before empty and directory entries are skipped, so the count
            // matches the first pass. Folders are created on demand from file paths instead of
            // from directory entries.
            if (string.IsNullOrEmpty(nextEntry.Name))
            {
                continue;
            }

            if (nextEntry.IsDirectory)
            {
                continue;
            }

            var dest = _fileSystem.Combine(new string[2] { b, nextEntry.Name });
            if (!IsWithinFolder(b, dest))
            {
                throw new InvalidDataException("工程文件中包含无效的条目路径：" + nextEntry.Name);
            }

            var directoryName = _fileSystem.GetDirectoryName(dest);
            if (directoryName != null && !_fileSystem.DirectoryExists(directoryName))
            {
                _fileSystem.CreateDirectory(directoryName);
            }

            using FileStream fileStream = _fileSystem.CreateFile(dest);
            // ZipInputStream reads return only the current entry's bytes and return 0 at its end,
            // so this loop copies exactly one file.
            byte[] buffer = new byte[4096];
            int count;
            while ((count = inputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                fileStream.Write(buffer, 0, count);
            }
        }
    }

    /// <summary>
    /// Resolves both paths to full form and requires path to start with the base plus a trailing
    /// separator. For example, base C:\p and entry ../x.txt give C:\x.txt, which fails. The added
    /// separator also keeps C:\p2\a from counting as inside C:\p. An empty base means the current
    /// directory, and case is ignored on Windows and macOS only.
    /// </summary>
    private static bool IsWithinFolder(string baseFolder, string path)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        if (!Path.EndsInDirectorySeparator(root))
        {
            root += Path.DirectorySeparatorChar;
        }

        var full = Path.GetFullPath(path);
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return full.StartsWith(root, comparison);
    }

    [RelayCommand]
    private async Task OpenReviewZipFile(Window? window)
    {
        await ImportZipFile(window, isReviewPackage: true);
    }

    [RelayCommand]
    private async Task OpenProjectZipFile(Window? window)
    {
        await ImportZipFile(window, isReviewPackage: false);
    }

    /// <summary>
    /// Shared by the review and main-project commands. The flag changes the picker title, the
    /// messages, and which packages OpenFolderWithProgress accepts. An existing folder named after
    /// the zip is opened without extracting and without a progress dialog.
    /// </summary>
    private async Task ImportZipFile(Window? window, bool isReviewPackage)
    {
        window = ResolveWindow(window);
        if (window == null)
        {
            return;
        }

        try
        {
            var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = isReviewPackage ? "选择复查工程文件" : "选择主项目包",
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new FilePickerFileType("工程文件(*.zip)")
                    {
                        Patterns = new List<string> { "*.zip" }
                    }
                }
            });

            if (files.Count == 0)
            {
                return;
            }

            var filePath = files[0].Path.LocalPath;
            var fileNameWithoutExtension = _fileSystem.GetFileNameWithoutExtension(filePath);
            // The current folder stays the open project's until the package opens, so a failed
            // open leaves that project usable.
            var folder = _fileSystem.Combine(_fileSystem.GetDirectoryName(filePath) ?? string.Empty, fileNameWithoutExtension);
            if (_fileSystem.DirectoryExists(folder))
            {
                await OpenFolderWithProgress(null, folder, isReviewPackage);
                return;
            }

            _fileSystem.CreateDirectory(folder);
            var progressDialog = new ProgressBarDialogView();
            progressDialog.Show(window);
            progressDialog.UpdateProgress(0, 100, "解压中...");

            try
            {
                await Task.Run(delegate ()
                {
                    ExtractZip(filePath, folder, MessageBox.PasswordForUnzipping, progressDialog);
                });

                Dispatcher.UIThread.Post(delegate
                {
                    progressDialog.UpdateProgress(100, 100, "解压完成，正在加载...");
                });

                await OpenFolderWithProgress(progressDialog, folder, isReviewPackage);
            }
            catch (Exception ex)
            {
                // As in OpenZipFile, the folder created for this import is deleted on any failure,
                // including a failure while opening it after extraction.
                AvaloniaLogExt.Error(ex);
                progressDialog.Complete();
                await MessageBox.ShowErrorHostAsync("错误", "无法打开工程文件中的文件夹：" + ex.Message);
                if (_fileSystem.DirectoryExists(folder))
                {
                    _fileSystem.DeleteDirectory(folder, recursive: true);
                }
            }
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(ex);
            await MessageBox.ShowErrorHostAsync("错误", "打开工程文件失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Opens an extracted folder by one of three routes. When FindPrfInDirectory finds a .prf, a
    /// credential in Host.Config.IdStr is required, the file is re-encrypted for it, and the
    /// project folder derived from that file is opened, which may differ from folder. Without that
    /// file, a main-project package is refused. A review package then needs at least one .prf below
    /// folder; it opens from folder itself, followed by a cache pass over every listed file.
    /// </summary>
    private async Task OpenFolderWithProgress(ProgressBarDialogView? progressDialog, string folder, bool isReviewPackage)
    {
        var text = ReviewPackageService.FindPrfInDirectory(_fileSystem, folder);
        if (!string.IsNullOrEmpty(text))
        {
            if (string.IsNullOrEmpty(Host.Config.IdStr))
            {
                progressDialog?.Complete();
                await MessageBox.ShowErrorHostAsync("错误", isReviewPackage ? "打开复查工程需要登录识别凭证" : "主项目包需要登录识别凭证");
                return;
            }

            progressDialog?.UpdateProgress(0, 1, isReviewPackage ? "正在绑定识别凭证..." : "正在导入识别凭证...");
            await _reviewPackage.ReencryptPrfForCurrentUserAsync(text, Host.Config.IdStr);
            Host.Files.CurrentFolderPath = ProjectPathHelper.GetProjectFolder(text);
            await Host.OpenDataFolder();
            progressDialog?.Complete();
            var text2 = isReviewPackage
                ? (Host.Shell.IsReviewMode ? "复查工程已打开" : "项目已打开")
                : "主项目包已打开";
            _toastService.ShowSuccess(text2);
            return;
        }

        if (!isReviewPackage)
        {
            progressDialog?.Complete();
            await MessageBox.ShowErrorHostAsync("错误", "复查工程缺少识别凭证，无法打开");
            return;
        }

        if (_fileSystem.GetFiles(folder, ".prf", SearchOption.AllDirectories).Length == 0)
        {
            progressDialog?.Complete();
            await MessageBox.ShowErrorHostAsync("错误", "无法打开工程文件中的文件夹");
            return;
        }

        Host.Files.CurrentFolderPath = folder;
        await Host.OpenDataFolder();
        // Awaits JsonHelper.bka for each listed file's .jres sibling with the current credential,
        // one file at a time, and discards the result.
        progressDialog?.UpdateProgress(0, Host.Files.FileList.Count, "正在检查缓存...");
        for (int i = 0; i < Host.Files.FileList.Count; i++)
        {
            // InvokeAsync is awaited, so the update runs while i still holds this iteration's
            // index.
            await Dispatcher.UIThread.InvokeAsync(delegate
            {
                progressDialog?.UpdateProgress(i, Host.Files.FileList.Count, "正在检查缓存：" + Host.Files.FileList[i].FileName);
            });

            await JsonHelper.bka<OcrResult>(_fileSystem.ChangeExtension(Host.Files.FileList[i].FilePath, ".jres"), Host.Config.IdStr, null);
        }

        progressDialog?.Complete();
        var text3 = Host.Shell.IsReviewMode ? "复查工程已打开" : "项目已打开";
        _toastService.ShowSuccess(text3);
    }

    private async Task RunOpenFolderWithProgress(ProgressBarDialogView? progressDialog)
    {
        await OpenFolderWithProgress(progressDialog, Host.Files.CurrentFolderPath, isReviewPackage: true);
    }

    [RelayCommand]
    private void OpenSelectFolder()
    {
        if (Host.Files.SelectedFile == null)
        {
            return;
        }

        try
        {
            Host.OpenDirectory(Host.Files.SelectedFile.FilePath);
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(ex);
        }
    }
}
