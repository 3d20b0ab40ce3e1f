/*
 * Merges one or more chosen zip archives into the current project and then lets the user settle
 * image conflicts one row at a time. A caller attaches a host and zip paths, as
 * OpenMergeDialogAsync does after its file picker. InitializeAndMergeAsync then flushes storage,
 * opens a target project from the first zip when none is open, runs the merge service with
 * progress reports, and fills Conflicts. The row commands only record pending choices, and
 * ConfirmConflictsAsync writes them and closes the dialog. Whenever running, finished or conflict
 * state changes, RefreshMergeState re-announces the derived flags so bindings and the confirm
 * command stay in step.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EditHistoryStrings;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Project.Merge.Views;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Project.Merge;

public partial class ProjectMergeViewModel : ViewModelBase
{
    private readonly ProjectStorageFacade _projectStorage;
    private readonly ProjectMergeService _mergeService;
    private readonly IDialogService _dialogs;
    private readonly IToastService _toastService;
    /// <summary>
    /// Stays null until AttachHost, and every method that needs the host returns early while it is
    /// null.
    /// </summary>
    private IProjectMergeHost? _host;
    /// <summary>
    /// Order matters: index 0 may become the merge target, and each conflict row's SourceZipIndex
    /// points back into this list.
    /// </summary>
    private IReadOnlyList<string> _zipPaths = Array.Empty<string>();
    /// <summary>
    /// Set as soon as ExecuteAsync returns, so a forced close can tell the repository was already
    /// changed even while conflicts stay unconfirmed.
    /// </summary>
    private bool _mergeExecuted;
    private bool _mergeCompleted;
    private readonly ObservableCollection<ProjectMergeConflictRowViewModel> _conflicts;
    /// <summary>
    /// Once set by Close, a confirmed merge or a forced close, RequiresCloseConfirmation reports
    /// false whatever the other flags say.
    /// </summary>
    private bool _mergeFinalized;

    public ProjectMergeViewModel(
        ProjectStorageFacade projectStorage,
        ProjectMergeService mergeService,
        IDialogService dialogs,
        IToastService toastService)
    {
        _projectStorage = projectStorage;
        _mergeService = mergeService;
        _dialogs = dialogs;
        _toastService = toastService;
        _conflicts = new ObservableCollection<ProjectMergeConflictRowViewModel>();
        // Maximums start at 1 so the progress bars never get a zero range before the first report
        // arrives.
        _zipProgressMaximum = 1;
        _imageProgressMaximum = 1;
        _conflictProgressMaximum = 1;
        _zipProgressText = string.Empty;
        _imageProgressText = string.Empty;
        _conflictProgressText = string.Empty;
    }

    public bool MergeCompleted
    {
        get => _mergeCompleted;
        private set => _mergeCompleted = value;
    }

    public ObservableCollection<ProjectMergeConflictRowViewModel> Conflicts => _conflicts;

    public bool ShowConflictUi => IsMergeFinished && HasConflicts;

    public bool ShowCloseButton => IsMergeFinished && !HasConflicts;

    /// <summary>
    /// For example, a finished merge with two unconfirmed conflicts needs confirmation, while a
    /// finished merge without conflicts does not.
    /// </summary>
    public bool RequiresCloseConfirmation => !_mergeFinalized && (IsRunning || !IsMergeFinished || (HasConflicts && !MergeCompleted));

    public bool CanInteractWithConflicts => ShowConflictUi && !IsRunning;

    /// <summary>
    /// All is true on an empty list, but ShowConflictUi already requires HasConflicts, so an empty
    /// list never enables confirmation.
    /// </summary>
    public bool CanConfirm => CanInteractWithConflicts && Conflicts.All(row => row.IsResolved);

    public void AttachHost(IProjectMergeHost host)
    {
        _host = host;
    }

    public void SetZipPaths(IReadOnlyList<string> zipPaths)
    {
        _zipPaths = zipPaths;
    }

    public async Task InitializeAndMergeAsync()
    {
        // Without a host or any paths nothing runs and the flags keep their current values.
        if (_host == null || _zipPaths.Count == 0)
        {
            return;
        }

        // Every flag, row and counter is reset first so that a second run starts from a clean
        // state.
        IsRunning = true;
        IsMergeFinished = false;
        HasConflicts = false;
        MergeCompleted = false;
        _mergeExecuted = false;
        Conflicts.Clear();
        ResetConflictProgress();

        try
        {
            // Pending edits are written out before the merge service reads or changes the
            // repository.
            await _projectStorage.FlushPendingChangesAsync().ConfigureAwait(false);
            // With no project open, the first zip is unpacked into a new target project and opened
            // through the host. Then 1 is passed in place of 0 together with the zip list, and
            // AutoMergeAll is used in place of LockBased.
            var needsOpenTarget = !_projectStorage.IsPrfProjectOpen;
            string? openedProjectPath = null;
            if (needsOpenTarget)
            {
                openedProjectPath = await _mergeService.PrepareMergeTargetFromFirstZipAsync(
                    _zipPaths[0],
                    _host.Config.IdStr,
                    MessageBox.PasswordForUnzipping).ConfigureAwait(false);
                await _host.OpenProjectAsync(openedProjectPath).ConfigureAwait(false);
            }

            var policy = needsOpenTarget ? MergeConflictPolicy.AutoMergeAll : MergeConflictPolicy.LockBased;
            // Each report goes to ApplyMergeProgress, which moves the updates onto the UI thread
            // itself.
            var progress = new Progress<ProjectMergeService.MergeProgress>(ApplyMergeProgress);
            var execution = await _mergeService.ExecuteAsync(
                _projectStorage.Repository,
                _host.Config.IdStr,
                _zipPaths,
                needsOpenTarget ? 1 : 0,
                MessageBox.PasswordForUnzipping,
                policy,
                progress).ConfigureAwait(false);

            var result = execution;
            _mergeExecuted = true;
            // Conflict rows are built on the UI thread because Conflicts is bound to the view; the
            // merge counts as complete only when no conflicts came back.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Conflicts.Clear();
                foreach (var row in result.Conflicts)
                {
                    Conflicts.Add(new ProjectMergeConflictRowViewModel(row));
                }
                HasConflicts = Conflicts.Count > 0;
                IsMergeFinished = true;
                _mergeCompleted = !HasConflicts;
                RefreshConflictProgress();
                RefreshMergeState();
            });

            // Without conflicts the merge is done, so the host's file list is reloaded and a
            // success toast shown; with conflicts the dialog waits for the user.
            if (!HasConflicts)
            {
                await _host.ReloadFileListAsync().ConfigureAwait(false);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _toastService.ShowSuccess(TextTable.qgs(), TimeSpan.FromSeconds(3), true, true);
                    RefreshMergeState();
                });
            }
        }
        catch (Exception ex)
        {
            // Any failure, including opening the target project, ends as an error toast. The
            // finally block clears IsRunning, which refreshes the derived flags through
            // OnIsRunningChanged.
            _toastService.ShowError(ex.Message, null, true, true);
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsRunning = false);
        }
    }

    [RelayCommand]
    public async Task OpenMergeDialogAsync(Avalonia.Controls.Window window)
    {
        if (_host == null)
        {
            return;
        }

        // An open project must have a non-blank GroupId; otherwise a warning is shown and the
        // picker never opens.
        if (_projectStorage.IsPrfProjectOpen)
        {
            var projectInfo = await _projectStorage.GetProjectInfoAsync();
            if (string.IsNullOrWhiteSpace(projectInfo?.GroupId))
            {
                _toastService.ShowWarning(TextTable.qwv(), TimeSpan.FromSeconds(4), true, true);
                return;
            }
        }

        var paths = await PickZipFilesAsync(window);
        if (paths.Count == 0)
        {
            return;
        }

        SetZipPaths(paths);
        // The dialog is shown with this same instance as its view model, so the zip paths set just
        // above are the ones it uses.
        await _dialogs.ShowDialogAsync<ProjectMergeViewModel, bool>(this, true);
    }

    [RelayCommand]
    private void AdoptImport(ProjectMergeConflictRowViewModel? row)
    {
        // Nothing is written here; the choice only becomes the row's pending resolution. A row
        // that is already resolved must be undone before it can change.
        if (row == null || !CanInteractWithConflicts || row.IsResolved)
        {
            return;
        }

        row.SetPendingResolution(MergeConflictResolution.AdoptImport);
        RefreshConflictProgress();
        RefreshMergeState();
    }

    [RelayCommand]
    private void KeepCurrent(ProjectMergeConflictRowViewModel? row)
    {
        if (row == null || !CanInteractWithConflicts || row.IsResolved)
        {
            return;
        }

        row.SetPendingResolution(MergeConflictResolution.KeepCurrent);
        RefreshConflictProgress();
        RefreshMergeState();
    }

    [RelayCommand]
    private void UndoConflict(ProjectMergeConflictRowViewModel? row)
    {
        if (row == null || !CanInteractWithConflicts || !row.IsResolved)
        {
            return;
        }

        row.ClearPendingResolution();
        RefreshConflictProgress();
        RefreshMergeState();
    }

    [RelayCommand]
    private async Task OpenCompareAsync(ProjectMergeConflictRowViewModel? row)
    {
        if (row == null || _host == null || !ShowConflictUi)
        {
            return;
        }

        var window = WindowHelper.GetActiveWindow();
        // If no window is active, the desktop window whose DataContext is this view model is used
        // as the owner of the compare window.
        window ??= (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?
            .Windows
            .OfType<Avalonia.Controls.Window>()
            .FirstOrDefault(candidate => ReferenceEquals(candidate.DataContext, this));

        var context = new ProjectMergeCompareLoadContext
        {
            Conflicts = Conflicts.ToList(),
            ProjectStorage = _projectStorage,
            MergeService = _mergeService,
            ZipPaths = _zipPaths,
            UserId = _host.Config.IdStr,
            Config = _host.Config
        };

        if (window != null)
        {
            // Compare windows are tagged with the row's ImageBizId, so an image that already has
            // an owned compare window gets it brought to the front instead of a second copy.
            var existingWindow = window.OwnedWindows
                .OfType<ProjectMergeCompareView>()
                .FirstOrDefault(candidate =>
                    candidate.Tag is long bizId && bizId == row.ImageBizId);
            if (existingWindow != null)
            {
                existingWindow.Activate();
                return;
            }
        }

        var compareVm = await ProjectMergeCompareViewModel.LoadAsync(row, context);
        // A null result means the compare data could not be loaded; an info toast replaces the
        // window.
        if (compareVm == null)
        {
            _toastService.ShowInfo(TextTable.qwu(), TimeSpan.FromSeconds(2), true, true);
            return;
        }

        var compareWindow = new ProjectMergeCompareView { DataContext = compareVm, Tag = row.ImageBizId };
        if (window != null)
        {
            compareWindow.Show(window);
        }
        else
        {
            compareWindow.Show();
        }
    }

    [RelayCommand]
    private void AdoptAll()
    {
        if (!CanInteractWithConflicts)
        {
            return;
        }

        // Rows that already have a choice keep it; only unresolved rows take the bulk choice.
        foreach (var row in Conflicts.Where(row => !row.IsResolved))
        {
            row.SetPendingResolution(MergeConflictResolution.AdoptImport);
        }

        RefreshConflictProgress();
        RefreshMergeState();
    }

    [RelayCommand]
    private void KeepAll()
    {
        if (!CanInteractWithConflicts)
        {
            return;
        }

        foreach (var row in Conflicts.Where(row => !row.IsResolved))
        {
            row.SetPendingResolution(MergeConflictResolution.KeepCurrent);
        }

        RefreshConflictProgress();
        RefreshMergeState();
    }

    [RelayCommand]
    private async Task ConfirmConflictsAsync()
    {
        if (!CanConfirm || _host == null)
        {
            return;
        }

        IsRunning = true;
        RefreshMergeState();

        try
        {
            // The rows are copied before looping, and a row without a pending resolution is
            // skipped. If one row throws, the loop stops, earlier rows stay applied, and the
            // dialog stays open after the error toast.
            foreach (var row in Conflicts.ToList())
            {
                if (row.PendingResolution is not { } resolution)
                {
                    continue;
                }

                await ApplyConflictRowResolutionAsync(row, resolution);
            }

            // Both flags are set only after every row has been applied, so the close that follows
            // needs no confirmation.
            _mergeCompleted = true;
            _mergeFinalized = true;

            await _host.ReloadFileListAsync().ConfigureAwait(false);
            _toastService.ShowSuccess(TextTable.qgs(), TimeSpan.FromSeconds(3), true, true);
            _dialogs.Close<ProjectMergeViewModel>();
        }
        catch (Exception ex)
        {
            _toastService.ShowError(ex.Message, null, true, true);
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsRunning = false;
                RefreshMergeState();
            });
        }
    }

    private async Task ApplyConflictRowResolutionAsync(ProjectMergeConflictRowViewModel row, MergeConflictResolution resolution)
    {
        if (_host == null)
        {
            return;
        }

        // Adopting an import opens the row's own source zip and passes its repository as the
        // source; the using statement disposes that context once the resolution is applied.
        if (resolution == MergeConflictResolution.AdoptImport)
        {
            using var importContext = await _mergeService.OpenImportZipAsync(
                _zipPaths[row.SourceZipIndex],
                row.SourceZipIndex,
                _host.Config.IdStr,
                MessageBox.PasswordForUnzipping);

            await _mergeService.ApplyConflictResolutionAsync(
                _projectStorage.Repository,
                importContext.Repository,
                row.ImageBizId,
                resolution);
            return;
        }

        // Keeping the current data passes the current repository as both source and target.
        await _mergeService.ApplyConflictResolutionAsync(
            _projectStorage.Repository,
            _projectStorage.Repository,
            row.ImageBizId,
            resolution);
    }

    [RelayCommand]
    private void Close()
    {
        // Closing normally is allowed only after a merge that finished without conflicts.
        if (!ShowCloseButton)
        {
            return;
        }

        _mergeFinalized = true;
        _dialogs.Close<ProjectMergeViewModel>();
    }

    public async Task RequestForceCloseAsync()
    {
        _mergeFinalized = true;
        // If the merge already ran but conflicts were left unconfirmed, the file list is reloaded
        // so it shows what the merge already wrote.
        if (_host != null && _mergeExecuted && !MergeCompleted)
        {
            await _host.ReloadFileListAsync();
        }

        _dialogs.Close<ProjectMergeViewModel>();
    }

    private static async Task<IReadOnlyList<string>> PickZipFilesAsync(Avalonia.Controls.Window window)
    {
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = TextTable.qww(),
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(TextTable.qvk()) { Patterns = new[] { TextTable.qvl() } }
            }
        });

        // An empty selection gives an empty list, which OpenMergeDialogAsync treats as a cancel.
        return files.Count == 0 
            ? new List<string>() 
            : files.Select(f => f.Path.LocalPath).ToList();
    }

    private void ApplyMergeProgress(ProjectMergeService.MergeProgress progress)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Math.Max keeps each maximum at 1 or more; for example, a ZipTotal of 0 gives maximum
            // 1, value 0 and text "0/0".
            ZipProgressMaximum = Math.Max(1, progress.ZipTotal);
            ZipProgressValue = progress.ZipIndex;
            ZipProgressText = $"{progress.ZipIndex}/{progress.ZipTotal}";
            ImageProgressMaximum = Math.Max(1, progress.ImageTotal);
            ImageProgressValue = progress.ImageIndex;
            ImageProgressText = $"{progress.ImageIndex}/{progress.ImageTotal} - {progress.Message}";
        });
    }

    private void ResetConflictProgress()
    {
        ConflictProgressMaximum = 1;
        ConflictProgressValue = 0;
        ConflictProgressText = string.Empty;
    }

    private void RefreshConflictProgress()
    {
        // For example, three conflicts with two resolved give maximum 3, value 2 and text "2/3";
        // with no conflicts the maximum is 1 and the text is empty.
        var total = Math.Max(1, Conflicts.Count);
        var done = Conflicts.Count(row => row.IsResolved);
        ConflictProgressMaximum = total;
        ConflictProgressValue = done;
        ConflictProgressText = Conflicts.Count > 0
            ? $"{done}/{Conflicts.Count}"
            : string.Empty;
    }

    /// <summary>
    /// These derived properties have no backing fields, so their change notices are raised by hand,
    /// and the confirm command is asked to re-check whether it can run.
    /// </summary>
    private void RefreshMergeState()
    {
        OnPropertyChanged(nameof(ShowConflictUi));
        OnPropertyChanged(nameof(ShowCloseButton));
        OnPropertyChanged(nameof(CanInteractWithConflicts));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(RequiresCloseConfirmation));
        ConfirmConflictsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// These hooks are generated for the observable fields below, so a change to any of the three
    /// state flags also refreshes every flag derived from them.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        RefreshMergeState();
    }

    partial void OnIsMergeFinishedChanged(bool value)
    {
        RefreshMergeState();
    }

    partial void OnHasConflictsChanged(bool value)
    {
        RefreshMergeState();
    }

    [ObservableProperty]
    private int _zipProgressValue;

    [ObservableProperty]
    private int _zipProgressMaximum;

    [ObservableProperty]
    private int _imageProgressValue;

    [ObservableProperty]
    private int _imageProgressMaximum;

    [ObservableProperty]
    private int _conflictProgressValue;

    [ObservableProperty]
    private int _conflictProgressMaximum;

    [ObservableProperty]
    private string _zipProgressText;

    [ObservableProperty]
    private string _imageProgressText;

    [ObservableProperty]
    private string _conflictProgressText;

    /// <summary>
    /// While true, the conflict commands are blocked and closing asks for confirmation.
    /// </summary>
    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _isMergeFinished;

    [ObservableProperty]
    private bool _hasConflicts;
}
