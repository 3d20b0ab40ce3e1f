/*
 * Serves as the view model for a side pane that lists a project's images. Its commands (add,
 * replace, rename, reorder, soft delete, recognition, edit history) call project storage and then
 * either reload FileList through the attached host or update the affected row in place.
 * DisplayFileList is rebuilt from FileList whenever the list, the search text, the search
 * visibility or the locked-files setting changes. SelectedFile, CurrentOpenFile,
 * ListBoxSelectedItem and SearchHighlight are kept in step by the change handlers and sync
 * helpers: the list box follows SearchHighlight while a filter is active and follows SelectedFile
 * otherwise. AttachHost must be called before any command that reaches Host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Features.EditHistory;
using Peltebex.ProofMate.Features.EditHistory.Views;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Storage;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Features.Files;

public partial class FilePaneViewModel : ViewModelBase
{
    private readonly IConfigService _config;
    private readonly ProjectStorageFacade _storage;
    private readonly IToastService _toast;
    private readonly FilePaneThumbnailService _thumbnails;

    /// <summary>
    /// Width the left column gets when the pane opens; it is also reapplied when the view mode
    /// changes while the pane is open.
    /// </summary>
    private static readonly GridLength LeftPaneWidth = new(160);

    private IFilePaneHost? _host;
    /// <summary>
    /// The collection that currently has OnFileListCollectionChanged attached, remembered so the
    /// handler can be detached when FileList is replaced.
    /// </summary>
    private INotifyCollectionChanged? _subscribedFileList;

    [ObservableProperty]
    private ObservableCollection<FileDataInfo> _fileList = [];

    [ObservableProperty]
    private FileDataInfo? _selectedFile;

    [ObservableProperty]
    private FileDataInfo? _currentOpenFile;

    [ObservableProperty]
    private string _currentFolderPath = string.Empty;

    [ObservableProperty]
    private string _currentSelectedFolderPath = string.Empty;

    [ObservableProperty]
    private bool _isPaneOpen;

    [ObservableProperty]
    private bool _isFileSearchOpen;

    [ObservableProperty]
    private string _fileSearchText = string.Empty;

    /// <summary>
    /// Row marked by search navigation. While a filter is active it drives ListBoxSelectedItem
    /// instead of SelectedFile, and it is reset to null whenever the display list is rebuilt
    /// without a filter.
    /// </summary>
    [ObservableProperty]
    private FileDataInfo? _searchHighlight;

    /// <summary>
    /// Bound to the list box's selected row. Its change handler forwards the value to
    /// SearchHighlight or to SelectedFile, depending on whether a filter is active.
    /// </summary>
    [ObservableProperty]
    private FileDataInfo? _listBoxSelectedItem;

    [ObservableProperty]
    private GridLength _leftColumnWidth = new(0);

    [ObservableProperty]
    private GridLength _leftSplitterWidth = new(0);

    [ObservableProperty]
    private bool _isReviewMode;

    /// <summary>
    /// Filtered view of FileList that only RaiseDisplayFileListChanged fills, after clearing it
    /// first, so items added to it elsewhere are lost on the next rebuild.
    /// </summary>
    private readonly ObservableCollection<FileDataInfo> _displayFileList = [];

    public ObservableCollection<FileDataInfo> DisplayFileList => _displayFileList;
    public AppConfig Config => _config.Config;
    public bool ShowLockedFiles => Config.ShowLockedFiles;
    public bool IsThumbnailViewMode => Config.IsThumbnailFileListViewMode;

    /// <summary>Tooltip: reflects the "click to toggle" target state.</summary>
    public string ShowLockedFilesToolTip => ShowLockedFiles
        ? I18nKeys.Files.LockedToggleHideTip.Translate()
        : I18nKeys.Files.LockedToggleShowTip.Translate();

    /// <summary>
    /// Like the locked-files tooltip, this names the mode a click switches to, not the current
    /// mode.
    /// </summary>
    public string FileListViewModeToolTip => IsThumbnailViewMode
        ? I18nKeys.Files.FileListModeToList.Translate()
        : I18nKeys.Files.FileListModeToThumbnail.Translate();

    /// <summary>
    /// Incremented each time cached thumbnails are dropped so that bindings can reload their
    /// images. For example, replacing one image moves it from 3 to 4 even though only that image's
    /// cache entry was removed.
    /// </summary>
    public int ThumbnailEpoch { get; private set; }

    /// <summary>
    /// Set by AttachHostCommands. OpenFileItem executes it with a null parameter, and nothing
    /// happens while it is unset.
    /// </summary>
    public ICommand? OpenImageCommand { get; private set; }

    public FilePaneViewModel(
        IConfigService configService,
        ProjectStorageFacade storage,
        IToastService toastService,
        FilePaneThumbnailService thumbnailService)
    {
        _config = configService;
        _storage = storage;
        _toast = toastService;
        _thumbnails = thumbnailService;
        // Changes to ShowLockedFiles or FileListViewMode on the shared config, whichever code
        // makes them, reach OnConfigPropertyChanged and refresh the list and tooltips.
        Config.PropertyChanged += OnConfigPropertyChanged;
        // Hooks the initial empty collection; later replacements of FileList are re-tracked by
        // OnFileListChanged.
        TrackFileList(FileList);
    }

    public Task<Bitmap?> LoadThumbnailAsync(int imageId, CancellationToken cancellationToken = default)
        => _thumbnails.GetAsync(imageId, cancellationToken);
    public void AttachHost(IFilePaneHost host) => _host = host;

    public void AttachHostCommands(
        ICommand openImage) => OpenImageCommand = openImage;

    /// <summary>
    /// Returns the given window, or else the main window of a classic desktop lifetime. The result
    /// is null under any other lifetime, and the picker and history commands then return without
    /// doing anything.
    /// </summary>
    private static Window? MainWindow(Window? window = null)
        => window ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// Throws instead of returning null, so a command that reaches Host before AttachHost fails
    /// with the translated not-attached message.
    /// </summary>
    private IFilePaneHost Host => _host
        ?? throw new InvalidOperationException(I18nKeys.Files.ErrorNotAttached.Translate());

    #region File commands

    [RelayCommand]
    private void OpenLocalFile(FileDataInfo? file)
    {
        // When no row is passed, the command acts on SelectedFile; this same fallback is used by
        // most commands below.
        file ??= SelectedFile;

        if (file == null)
        {
            return;
        }

        var path = file.LocalFilePath;

        // LocalFilePath is preferred. FilePath is used only when the local path is empty and
        // FilePath exists on disk.
        if (string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(file.FilePath) && File.Exists(file.FilePath))
        {
            path = file.FilePath;
        }

        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            WindowHelper.RevealInFileManager(path);
        }
        else
        {
            // When neither path exists, this reveals the current project path, or
            // CurrentFolderPath when the project path is null.
            WindowHelper.RevealPathOrOpenDirectory(_storage.CurrentProjectPath ?? CurrentFolderPath);
        }
    }

    [RelayCommand]
    private async Task AddFileAsync()
    {
        // Called without a file, so only IsPrfProjectOpen is checked; RequireProject shows its own
        // warning when it fails.
        if (!RequireProject())
        {
            return;
        }

        var window = MainWindow();
        if (window is null)
        {
            return;
        }

        var picker = window.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = I18nKeys.Picker.SelectImageTitle.Translate(),
            AllowMultiple = false
        };
        var imageType = new FilePickerFileType(I18nKeys.Picker.ImageFileTypeName.Translate())
        {
            Patterns =
            [
                IOPath.Extension.JPG, IOPath.Extension.JPEG, IOPath.Extension.PNG,
                IOPath.Extension.BMP, IOPath.Extension.TIF, IOPath.Extension.TIFF,
                IOPath.Extension.GIF
            ],
            AppleUniformTypeIdentifiers = ["public.image"],
            MimeTypes = ["image/*"]
        };
        options.FileTypeFilter = [imageType];
        var result = await picker.OpenFilePickerAsync(options);
        if (result.Count == 0)
        {
            return;
        }

        // Only the first result is used, which matches AllowMultiple being false.
        var addedFile = await _storage.AddImageFromFileAsync(result[0].Path.LocalPath);
        // The reload creates new row objects, so the added row is found by ImageId rather than
        // kept by reference.
        await ReloadFileListKeepingOpenFileAsync();
        SelectedFile = FileList.FirstOrDefault(x => x.ImageId == addedFile.ImageId);
        ListBoxSelectedItem = SelectedFile;
        _toast.ShowSuccess(I18nKeys.Toasts.FileAddedPrefix.Translate() + addedFile.FileName);
    }

    [RelayCommand]
    private async Task UpdateImageAsync(FileDataInfo? file)
    {
        file ??= SelectedFile;
        if (file == null || !CanEditFile(file))
        {
            return;
        }

        // Replacement needs a stored image id above zero and an open project; otherwise the user
        // is told to save first.
        if (file.ImageId <= 0 || !_storage.IsPrfProjectOpen)
        {
            _toast.ShowWarning(I18nKeys.Files.SaveFirstToReplace.Translate());
            return;
        }

        var window = MainWindow();
        if (window is null)
        {
            return;
        }

        var picker = window.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = I18nKeys.Picker.SelectReplacementImageTitle.Translate(),
            AllowMultiple = false
        };
        var imageType = new FilePickerFileType(I18nKeys.Picker.ImageFileTypeName.Translate())
        {
            Patterns =
            [
                IOPath.Extension.JPG, IOPath.Extension.JPEG, IOPath.Extension.PNG,
                IOPath.Extension.BMP, IOPath.Extension.TIF, IOPath.Extension.TIFF,
                IOPath.Extension.GIF
            ],
            AppleUniformTypeIdentifiers = ["public.image"],
            MimeTypes = ["image/*"]
        };
        options.FileTypeFilter = [imageType];
        var result = await picker.OpenFilePickerAsync(options);
        if (result.Count == 0)
        {
            return;
        }

        var path = result[0].Path.LocalPath;
        await _storage.ReplaceImageFromFileAsync(file.ImageId, path);
        // Width and height are copied from the stored record onto the existing row, so its size is
        // correct without reloading the list.
        var record = await _storage.Repository.GetImageAsync(file.ImageId);
        if (record != null)
        {
            file.ImageWidth = record.Width;
            file.ImageHeight = record.Height;
        }

        // Only this image's cache entry is dropped, but bumping the epoch notifies every binding
        // that depends on it.
        _thumbnails.Invalidate(file.ImageId);
        ThumbnailEpoch++;
        OnPropertyChanged(nameof(ThumbnailEpoch));

        // If the replaced row is open or selected, both properties are pointed at it and the
        // viewer is reopened so it shows the new image.
        if (ReferenceEquals(CurrentOpenFile, file) || ReferenceEquals(SelectedFile, file))
        {
            SelectedFile = file;
            CurrentOpenFile = file;
            await Host.ReloadOpenFileAsync(reopen: true);
        }

        _toast.ShowSuccess(I18nKeys.Toasts.ImageReplacedPrefix.Translate() + file.FileName);
    }

    [RelayCommand]
    private async Task ReRecognizeAsync(FileDataInfo? file)
    {
        file ??= SelectedFile;
        if (file == null)
        {
            return;
        }

        // Locked rows are refused. Unlike CanEditFile, this check does not require an open project
        // or a stored id.
        if (ImageLockPolicy.IsLocked(file))
        {
            _toast.ShowWarning(I18nKeys.Files.UnlockFirst.Translate());
            return;
        }

        // Sync list selection and viewer content to the row just clicked.
        SelectedFile = file;
        CurrentOpenFile = file;

        await Host.RunOcrAsync();
    }

    [RelayCommand]
    private async Task ViewEditHistoryAsync(FileDataInfo? file)
    {
        var record = file ?? SelectedFile;
        if (record == null)
        {
            return;
        }

        if (record.ImageId <= 0 || !_storage.IsPrfProjectOpen)
        {
            _toast.ShowWarning(I18nKeys.Files.SaveFirstToViewHistory.Translate());
            return;
        }

        var window = MainWindow();
        if (window is null)
        {
            return;
        }

        // History windows are tagged with their ImageId, so asking again for the same image
        // activates the existing owned window instead of opening a second one.
        var existingWindow = window.OwnedWindows.OfType<EditHistoryWindow>()
            .FirstOrDefault(x => x.Tag is int imageId && imageId == record.ImageId);

        if (existingWindow != null)
        {
            existingWindow.Activate();
            return;
        }

        // A null view model is reported as a missing history link, and no window opens.
        var viewModel = await EditHistoryWindowViewModel.LoadAsync(record, _storage, _config);
        if (viewModel is null)
        {
            _toast.ShowInfo(I18nKeys.Files.EditHistoryLinkMissing.Translate());
            return;
        }

        var editor = new EditHistoryWindow { DataContext = viewModel, Tag = record.ImageId };
        // Showing the window with an owner makes it appear in OwnedWindows, which is where the
        // lookup above finds it.
        editor.Show(window);
    }

    [RelayCommand]
    private async Task MoveFileUpAsync(FileDataInfo? file)
        => await MoveSelectedFileAsync(file, -1);

    [RelayCommand]
    private async Task MoveFileDownAsync(FileDataInfo? file)
        => await MoveSelectedFileAsync(file, 1);

    /// <summary>
    /// placeDelta is -1 for up and +1 for down. A false result from storage is reported as the row
    /// already being first (negative delta) or last (positive delta).
    /// </summary>
    private async Task MoveSelectedFileAsync(FileDataInfo? file, int placeDelta)
    {
        file ??= SelectedFile;
        if (file == null || !CanEditFile(file))
        {
            return;
        }

        var moved = await _storage.TryMoveImagePageAsync(file.ImageId, placeDelta);
        if (!moved)
        {
            _toast.ShowInfo(placeDelta < 0
                ? I18nKeys.Files.AlreadyFirst.Translate()
                : I18nKeys.Files.AlreadyLast.Translate());
            return;
        }

        // The id is captured before the reload because the reload replaces every row instance.
        var selectedImageId = file.ImageId;
        await ReloadFileListKeepingOpenFileAsync();
        SelectedFile = FileList.FirstOrDefault(x => x.ImageId == selectedImageId);
        ListBoxSelectedItem = SelectedFile;
    }

    /// <summary>
    /// The reload swaps in new FileDataInfo instances and SyncListSelection closes the old open
    /// one, so the open page is found again by ImageId, captured before the reload.
    /// </summary>
    private async Task ReloadFileListKeepingOpenFileAsync()
    {
        var currentImageId = CurrentOpenFile?.ImageId;
        await Host.ReloadFileListAsync();
        // The pattern is false for both null and ids of zero or less; in those cases
        // CurrentOpenFile is left as the host reload set it.
        if (currentImageId is > 0)
        {
            CurrentOpenFile = FileList.FirstOrDefault(x => x.ImageId == currentImageId);
        }
    }

    [RelayCommand]
    private async Task RenameAllByPageIndexAsync()
    {
        // An empty list returns early, before any confirmation dialog is shown.
        if (!RequireProject() || FileList.Count == 0)
        {
            return;
        }

        var confirm = await MessageBox.ShowQuestionHostAsync(
            I18nKeys.Files.RenameAllTitle.Translate(),
            I18nKeys.Files.RenameAllBody.Translate(),
            MessageBoxButton.YesNo);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        await _storage.RenameAllImagesByPageIndexAsync();
        await ReloadFileListKeepingOpenFileAsync();
        // The restored open file becomes the selection; when there is none, the previous
        // SelectedFile is kept.
        SelectedFile = CurrentOpenFile ?? SelectedFile;
        ListBoxSelectedItem = SelectedFile;
        _toast.ShowSuccess(I18nKeys.Toasts.RenamedOrdered.Translate());
    }

    [RelayCommand]
    private async Task RenameFileAsync(FileDataInfo? file)
    {
        file ??= SelectedFile;
        if (file == null || !CanEditFile(file))
        {
            return;
        }

        var newName = await Host.PromptFileNameAsync(I18nKeys.Files.RenameDialogTitle.Translate(), file.FileName);
        // Blank input, or a name that ImageFileNameHelper.Equals treats as the current one, ends
        // the command with no storage call and no toast.
        if (string.IsNullOrWhiteSpace(newName) ||
            ImageFileNameHelper.Equals(newName, file.FileName))
        {
            return;
        }

        // Storage rejections arrive as InvalidOperationException; the message is shown as a
        // warning and the row keeps its old name. Other exception types propagate.
        try
        {
            await _storage.RenameImageAsync(file.ImageId, newName);
        }
        catch (InvalidOperationException exception)
        {
            _toast.ShowWarning(exception.Message);
            return;
        }

        // The row is updated in place with the normalized name instead of reloading the list, and
        // the rebuild lets the search filter see the new name.
        file.FileName = ImageFileNameHelper.NormalizeForStorage(newName);
        RaiseDisplayFileListChanged();
        _toast.ShowSuccess(I18nKeys.Toasts.RenameSucceededPrefix.Translate() + file.FileName);
    }

    [RelayCommand]
    private async Task SoftDeleteImageAsync(FileDataInfo? file)
    {
        file ??= SelectedFile;
        if (file == null || !CanEditFile(file))
        {
            return;
        }

        if (file.ImageId <= 0 || !_storage.IsPrfProjectOpen)
        {
            _toast.ShowWarning(I18nKeys.Files.SaveFirstToDelete.Translate());
            return;
        }

        var confirm = await MessageBox.ShowQuestionHostAsync(
            I18nKeys.Files.DeleteTitle.Translate(),
            I18nKeys.Files.DeleteBody.Translate(file.FileName),
            MessageBoxButton.OKCancel);
        if (confirm != MessageBoxResult.OK)
        {
            return;
        }

        // After the soft delete, the remembered last-opened id is cleared only when it equals this
        // row's ImageBizId.
        await _storage.SoftDeleteImageAsync(file.ImageId);
        var lastImageBizId = await _storage.GetLastOpenedImageBizIdAsync();
        if (lastImageBizId == file.ImageBizId)
        {
            await _storage.SaveLastOpenedImageBizIdAsync(null);
        }

        // This must be checked before Remove. The removal raises CollectionChanged, whose rebuild
        // runs SyncListSelection, and that can already set CurrentOpenFile to null.
        var deletedCurrentFile = ReferenceEquals(CurrentOpenFile, file);
        FileList.Remove(file);
        RaiseDisplayFileListChanged();
        if (deletedCurrentFile)
        {
            CurrentOpenFile = null;
            // The first visible row becomes the selection, and the viewer reopens only if such a
            // row exists; with nothing visible, nothing is open.
            SelectedFile = DisplayFileList.FirstOrDefault();
            if (SelectedFile != null)
            {
                await Host.ReloadOpenFileAsync(reopen: true);
            }
        }

        _toast.ShowSuccess(I18nKeys.Toasts.SoftDeletedPrefix.Translate() + file.FileName);
    }

    [RelayCommand]
    private void ToggleShowLockedFiles()
    {
        // The setting is saved at once, so the choice persists through SaveConfig.
        Config.ShowLockedFiles = !Config.ShowLockedFiles;
        _config.SaveConfig();
        RaiseDisplayFileListChanged();
        OnPropertyChanged(nameof(ShowLockedFiles));
        OnPropertyChanged(nameof(ShowLockedFilesToolTip));
    }

    [RelayCommand]
    private void ToggleFileListViewMode()
    {
        // Switches List to Thumbnail and any other value to List.
        Config.FileListViewMode = Config.FileListViewMode == FileListViewMode.List
            ? FileListViewMode.Thumbnail
            : FileListViewMode.List;
        _config.SaveConfig();
        if (IsPaneOpen)
        {
            // Resets the open column to the fixed pane width when the mode flips.
            LeftColumnWidth = LeftPaneWidth;
        }

        OnPropertyChanged(nameof(IsThumbnailViewMode));
        OnPropertyChanged(nameof(FileListViewModeToolTip));
    }

    private void OnConfigPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AppConfig.ShowLockedFiles):
                RaiseDisplayFileListChanged();
                OnPropertyChanged(nameof(ShowLockedFiles));
                OnPropertyChanged(nameof(ShowLockedFilesToolTip));
                break;
            case nameof(AppConfig.FileListViewMode):
                if (IsPaneOpen)
                {
                    LeftColumnWidth = LeftPaneWidth;
                }

                OnPropertyChanged(nameof(IsThumbnailViewMode));
                OnPropertyChanged(nameof(FileListViewModeToolTip));
                break;
        }
    }

    /// <summary>
    /// Returns true only when a project is open and the given file, if any, has an id above zero.
    /// For example, an open project with a file whose ImageId is 0 gives a warning and false.
    /// </summary>
    private bool RequireProject(FileDataInfo? file = null)
    {
        if (_storage.IsPrfProjectOpen && (file is null || file.ImageId > 0))
        {
            return true;
        }

        _toast.ShowWarning(I18nKeys.Files.ErrorRequireProject.Translate());
        return false;
    }

    /// <summary>
    /// Gate for edit commands. It requires a file (the parameter or SelectedFile), a passing
    /// RequireProject, and no lock under ImageLockPolicy. Every failure shows a warning, except a
    /// null file.
    /// </summary>
    private bool CanEditFile(FileDataInfo? file = null)
    {
        file ??= SelectedFile;
        if (file == null || !RequireProject(file))
        {
            return false;
        }

        if (ImageLockPolicy.IsLocked(file))
        {
            _toast.ShowWarning(I18nKeys.Files.UnlockFirst.Translate());
            return false;
        }

        return true;
    }

    #endregion

    #region Pane + shell bindings

    public void AttachShell(AppShellViewModel shell)
    {
        // Detaching first means repeated calls with the same shell leave exactly one handler
        // attached.
        shell.PropertyChanged -= OnShellPropertyChanged;
        shell.PropertyChanged += OnShellPropertyChanged;
        // The current value is copied here because the handler only reports later changes.
        IsReviewMode = shell.IsReviewMode;
    }

    private void OnShellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is AppShellViewModel shell && e.PropertyName == nameof(AppShellViewModel.IsReviewMode))
        {
            IsReviewMode = shell.IsReviewMode;
        }
    }

    /// <summary>
    /// Opening sets the column to the pane width and the splitter to 2. Closing collapses both to 0
    /// and closes search, whose change handler then clears the search text and highlight.
    /// </summary>
    [RelayCommand]
    public void SetPanelStatus()
    {
        if (!IsPaneOpen)
        {
            LeftColumnWidth = LeftPaneWidth;
            LeftSplitterWidth = new GridLength(2);
            IsPaneOpen = true;
        }
        else
        {
            LeftColumnWidth = new GridLength(0);
            LeftSplitterWidth = new GridLength(0);
            IsPaneOpen = false;
            if (IsFileSearchOpen)
            {
                IsFileSearchOpen = false;
            }
        }
    }

    [RelayCommand]
    private void ToggleFileSearch() => IsFileSearchOpen = !IsFileSearchOpen;

    [RelayCommand]
    private void OpenFileItem(FileDataInfo? file)
    {
        if (file == null)
        {
            return;
        }

        // The row is passed on only through SelectedFile and SearchHighlight, because
        // OpenImageCommand receives a null parameter.
        SelectedFile = file;
        SearchHighlight = file;
        OpenImageCommand?.Execute(null);
    }

    /// <summary>
    /// Whitespace-only search text does not count as a filter, so every non-hidden row stays
    /// visible.
    /// </summary>
    public bool IsFilterActive()
        => IsFileSearchOpen && !string.IsNullOrWhiteSpace(FileSearchText);

    /// <summary>Moves the search highlight through visible rows; does not open the file.</summary>
    public bool MoveSearchHighlight(int delta)
    {
        if (DisplayFileList.Count == 0)
        {
            return false;
        }

        // Wraps only to the ends, not by modulo. With 5 visible rows, the highlight at index 4 and
        // delta +1, next is 5, which becomes 0. With no visible highlight (IndexOf gives -1),
        // delta -1 gives -2, which becomes 4.
        var current = SearchHighlight is null ? -1 : DisplayFileList.IndexOf(SearchHighlight);
        var next = current + delta;
        if (next < 0)
        {
            next = DisplayFileList.Count - 1;
        }
        else if (next >= DisplayFileList.Count)
        {
            next = 0;
        }

        SearchHighlight = DisplayFileList[next];
        // Without an active filter, OnListBoxSelectedItemChanged passes this on to SelectedFile.
        ListBoxSelectedItem = SearchHighlight;
        return true;
    }

    /// <summary>
    /// Opens the highlighted row, or the list box row when nothing is highlighted; if both are
    /// null, OpenFileItem does nothing.
    /// </summary>
    public void ConfirmSearchSelection()
        => OpenFileItem(SearchHighlight ?? ListBoxSelectedItem);

    #endregion

    #region Observable property change handlers

    partial void OnFileListChanged(ObservableCollection<FileDataInfo> value)
    {
        // A new collection makes every cached thumbnail stale. The handler is moved to the new
        // collection before the display list is rebuilt from it.
        InvalidateAllThumbnails();
        TrackFileList(value);
        RaiseDisplayFileListChanged();
    }

    partial void OnSelectedFileChanged(FileDataInfo? value)
    {
        // While filtering, the list box follows SearchHighlight, so selection changes do not move
        // it. The reference check skips redundant assignments.
        if (!IsFilterActive() && !ReferenceEquals(ListBoxSelectedItem, value))
        {
            ListBoxSelectedItem = value;
        }
    }

    partial void OnCurrentOpenFileChanged(FileDataInfo? value)
    {
        // Calls ClearUnsavedEdits on every row other than the new open file, so only the open row
        // can keep HasUnsavedEdits. When the value is null, no row is kept.
        foreach (var file in FileList)
        {
            if (!ReferenceEquals(file, value) && file.HasUnsavedEdits)
            {
                file.ClearUnsavedEdits();
            }
        }

        if (!IsFilterActive())
        {
            SyncSearchSelection();
        }
    }

    partial void OnIsPaneOpenChanged(bool value)
    {
        // When the pane opens without a filter, the list box is realigned to the open or selected
        // file.
        if (value && !IsFilterActive())
        {
            SyncSearchSelection();
        }
    }

    partial void OnIsFileSearchOpenChanged(bool value)
    {
        // Clearing the text raises OnFileSearchTextChanged, which rebuilds as well; the rebuild
        // below also covers the case where search opens.
        if (!value)
        {
            SearchHighlight = null;
            FileSearchText = string.Empty;
        }

        RaiseDisplayFileListChanged();
    }

    partial void OnFileSearchTextChanged(string value) => RaiseDisplayFileListChanged();

    partial void OnListBoxSelectedItemChanged(FileDataInfo? value)
    {
        // A null value is ignored, so clearing the list box never clears SelectedFile or
        // SearchHighlight.
        if (value is null)
        {
            return;
        }

        if (IsFilterActive())
        {
            if (!ReferenceEquals(SearchHighlight, value))
            {
                SearchHighlight = value;
            }
        }
        else if (!ReferenceEquals(SelectedFile, value))
        {
            SelectedFile = value;
        }
    }

    #endregion

    #region File list observation

    /// <summary>
    /// Moves the CollectionChanged handler from the previously tracked collection to the new one,
    /// so only the current list triggers rebuilds.
    /// </summary>
    private void TrackFileList(ObservableCollection<FileDataInfo>? files)
    {
        if (_subscribedFileList is not null)
        {
            _subscribedFileList.CollectionChanged -= OnFileListCollectionChanged;
        }

        _subscribedFileList = files;
        _subscribedFileList.CollectionChanged += OnFileListCollectionChanged;
    }

    private void OnFileListCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Reset can replace every row, so all thumbnails are dropped. Other actions only rebuild
        // the display list.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            InvalidateAllThumbnails();
        }

        RaiseDisplayFileListChanged();
    }

    private void InvalidateAllThumbnails()
    {
        _thumbnails.Clear();
        ThumbnailEpoch++;
        OnPropertyChanged(nameof(ThumbnailEpoch));
    }

    private void RaiseDisplayFileListChanged()
    {
        // When FileList is empty, the method returns here with an empty display list and skips
        // every selection sync, so the selection properties keep their old values.
        _displayFileList.Clear();

        if (!FileList.Any())
        {
            return;
        }

        // The keyword is trimmed and matched as a case-insensitive substring of FileName; for
        // example, " Page " matches "page_01.png".
        var keyword = FileSearchText.Trim();
        var filterActive = IsFilterActive();
        var showLocked = Config.ShowLockedFiles;

        foreach (var file in FileList)
        {
            // Locked rows are hidden first when the setting is off, regardless of the search text.
            if (!showLocked && file.IsLock)
            {
                continue;
            }

            if (filterActive && !file.FileName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _displayFileList.Add(file);
        }

        // A selected row hidden by the rebuild moves the selection to the first visible row, and a
        // hidden open file becomes null.
        SyncListSelection();

        // Without a filter, the list box is realigned to the open or selected file. With one, the
        // highlight is kept or moved by SyncSearchHighlight, and the list box follows it when it
        // is not null.
        if (!filterActive)
        {
            SearchHighlight = null;
            SyncSearchSelection();
            return;
        }

        SyncSearchHighlight();
        if (SearchHighlight is not null)
        {
            ListBoxSelectedItem = SearchHighlight;
        }
    }

    #endregion

    #region Selection sync helpers

    private void SyncListSelection()
    {
        // For example, if the filter hides the selected row, SelectedFile becomes the first
        // visible row, or null when no rows are visible.
        if (SelectedFile is not null && !_displayFileList.Contains(SelectedFile))
        {
            SelectedFile = _displayFileList.FirstOrDefault();
            ListBoxSelectedItem = SelectedFile;
        }

        // Setting this to null runs OnCurrentOpenFileChanged, which then clears unsaved edits on
        // every row that has them.
        if (CurrentOpenFile is not null && !_displayFileList.Contains(CurrentOpenFile))
        {
            CurrentOpenFile = null;
        }
    }

    private void SyncSearchHighlight()
    {
        // A highlight that is still visible is kept. Otherwise the visible open file is used, then
        // the first visible row, then null.
        if (SearchHighlight is not null && _displayFileList.Contains(SearchHighlight))
        {
            return;
        }

        if (CurrentOpenFile is not null && _displayFileList.Contains(CurrentOpenFile))
        {
            SearchHighlight = CurrentOpenFile;
            return;
        }

        SearchHighlight = _displayFileList.Count > 0 ? _displayFileList[0] : null;
    }

    private void SyncSearchSelection()
    {
        // The open file takes priority over the selection. Nothing changes when the chosen target
        // is null or not visible.
        var target = CurrentOpenFile ?? SelectedFile;
        if (target is null || !_displayFileList.Contains(target))
        {
            return;
        }

        SelectedFile = target;
        ListBoxSelectedItem = target;
    }

    #endregion
}
