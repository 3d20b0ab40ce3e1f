/*
 * Drives a side-by-side text comparison for one merge conflict at a time, stepping through the
 * conflicts in the load context. The left text comes from project storage and the right text from
 * the import zip that the conflict row points to; the two are diffed into a result that backs the
 * bound text, line and stats properties. Change navigation moves a selected change index and asks
 * the view to scroll to that change through an event. At the first or last change, a press shows a
 * hint, and a second press in the same direction loads the neighbouring conflict. Setters do not
 * notify, so every state change is followed by an explicit property-changed pass.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bindings;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Features.EditHistory;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Project.Merge;

public sealed partial class ProjectMergeCompareViewModel : ViewModelBase
{
    /// <summary>
    /// Shared conflict list, storage, merge service and zip paths; _fileIndex always indexes into
    /// its Conflicts list.
    /// </summary>
    private readonly ProjectMergeCompareLoadContext _context;

    private MergeTextDiffResult _diff;
    private int _fileIndex;
    /// <summary>
    /// Selected change, or -1 when none is selected; 0..ChangeCount-1 otherwise.
    /// </summary>
    private int _selectedChangeIndex = -1;

    private string _windowTitle = string.Empty;
    private string _fileName = string.Empty;
    private string _summaryText = string.Empty;

    /// <summary>
    /// Direction of a boundary press awaiting confirmation; None means no switch is pending.
    /// </summary>
    private ZoomLevel _pendingFileSwitchDirection;

    private bool _isFileSwitchHintVisible;
    private string? _fileSwitchHintText;
    private double _fileSwitchHintTop = 8d;

    private Action<int>? _scrollToChangeRequested;
    private Action<string, int>? _fileSwitchHintRequested;
    private Action? _diffChanged;

    /// <summary>
    /// Private: instances come only from LoadAsync, which has already built the diff. The summary
    /// is applied without notifications because nothing is bound yet.
    /// </summary>
    private ProjectMergeCompareViewModel(
        ProjectMergeCompareLoadContext context,
        int fileIndex,
        MergeTextDiffResult diff)
    {
        _context = context;
        _fileIndex = fileIndex;
        _diff = diff;

        ApplySummary();
    }

    public long ImageBizId => _context.Conflicts[_fileIndex].ImageBizId;

    public AppConfig Config => _context.Config;

    public string WindowTitle
    {
        get => _windowTitle;
        private set => _windowTitle = value;
    }

    public string FileName
    {
        get => _fileName;
        private set => _fileName = value;
    }

    public string SummaryText
    {
        get => _summaryText;
        private set => _summaryText = value;
    }

    public string LeftDocumentText => _diff.LeftDocumentText;

    public string RightDocumentText => _diff.RightDocumentText;

    public IReadOnlyList<EditHistoryLineInfo> LeftLines => _diff.LeftLines;

    public IReadOnlyList<EditHistoryLineInfo> RightLines => _diff.RightLines;

    public string StatsText => _diff.StatsText;

    public int ChangeCount => _diff.ChangeCount;

    /// <summary>
    /// Gives 0 when no change is selected, so callers can treat any value of 0 or below as "no
    /// line".
    /// </summary>
    public int ActiveChangeLineNumber => _selectedChangeIndex >= 0 &&
                                         _selectedChangeIndex < ChangeCount
        ? _diff.ChangeLineNumbers[_selectedChangeIndex]
        : 0;

    public bool HasPreviousFile => _fileIndex > 0;

    public bool HasNextFile => _fileIndex < _context.Conflicts.Count - 1;

    /// <summary>
    /// E.g. 3 conflicts, index 1, 4 changes, none selected gives "{StatsText} | 4 differences |
    /// File 2/3"; with a single conflict the file part is dropped.
    /// </summary>
    public string FooterStatusText
    {
        get
        {
            var fileCount = _context.Conflicts.Count > 1
                ? $"File {_fileIndex + 1}/{_context.Conflicts.Count}"
                : string.Empty;

            var changeCount = ChangeCount == 0
                ? "No differences"
                : _selectedChangeIndex < 0
                    ? $"{ChangeCount} differences"
                    : $"Change {_selectedChangeIndex + 1}/{ChangeCount}";

            return string.IsNullOrEmpty(fileCount)
                ? $"{StatsText} | {changeCount}"
                : $"{StatsText} | {changeCount} | {fileCount}";
        }
    }

    /// <summary>
    /// The tooltip shows the load-file text only when the next Previous press would start a file
    /// switch rather than move to a change.
    /// </summary>
    public string PreviousChangeToolTip =>
        AtTopChangeBoundary() && HasPreviousFile
            ? LocalizationService.T("DiffTools.Tip.LoadPreviousFile")
            : LocalizationService.T("DiffTools.Tip.PreviousChange");

    public string NextChangeToolTip =>
        AtBottomChangeBoundary() && HasNextFile
            ? LocalizationService.T("DiffTools.Tip.LoadNextFile")
            : LocalizationService.T("DiffTools.Tip.NextChange");

    public bool IsPendingPreviousFileSwitch =>
        _pendingFileSwitchDirection == ZoomLevel.Previous;

    public bool IsPendingNextFileSwitch =>
        _pendingFileSwitchDirection == ZoomLevel.Next;

    public bool IsFileSwitchHintVisible
    {
        get => _isFileSwitchHintVisible;
        private set => _isFileSwitchHintVisible = value;
    }

    public string? FileSwitchHintText
    {
        get => _fileSwitchHintText;
        private set => _fileSwitchHintText = value;
    }

    public double FileSwitchHintTop
    {
        get => _fileSwitchHintTop;
        private set => _fileSwitchHintTop = value;
    }

    public event Action<int>? ScrollToChangeRequested
    {
        add => _scrollToChangeRequested += value;
        remove => _scrollToChangeRequested -= value;
    }

    public event Action<string, int>? FileSwitchHintRequested
    {
        add => _fileSwitchHintRequested += value;
        remove => _fileSwitchHintRequested -= value;
    }

    public event Action? DiffChanged
    {
        add => _diffChanged += value;
        remove => _diffChanged -= value;
    }

    /// <summary>
    /// Returns null when the row is not among the context's conflicts, or when BuildDiffAsync gives
    /// no diff.
    /// </summary>
    public static async Task<ProjectMergeCompareViewModel?> LoadAsync(
        ProjectMergeConflictRowViewModel row,
        ProjectMergeCompareLoadContext context,
        CancellationToken cancellationToken = default)
    {
        var currentIndex = FindConflictIndex(context.Conflicts, row.ImageBizId);
        if (currentIndex < 0)
        {
            return null;
        }

        var diff = await BuildDiffAsync(
            context.Conflicts[currentIndex],
            context,
            cancellationToken).ConfigureAwait(false);

        return diff == null
            ? null
            : new ProjectMergeCompareViewModel(context, currentIndex, diff);
    }

    /// <summary>
    /// Jumps straight to another conflict without the two-press hint and leaves no change selected.
    /// Unknown ids and the current file are ignored.
    /// </summary>
    public async Task ShowFileAsync(
        long imageBizId,
        CancellationToken cancellationToken = default)
    {
        var fileIndex = FindConflictIndex(_context.Conflicts, imageBizId);
        if (fileIndex < 0 || fileIndex == _fileIndex)
        {
            return;
        }

        _fileIndex = fileIndex;
        _selectedChangeIndex = -1;
        ClearSwitchHintState();

        await RebuildDiffAsync(cancellationToken).ConfigureAwait(true);

        ApplySummaryAndRaise();
        _diffChanged?.Invoke();
    }

    /// <summary>
    /// Linear search by ImageBizId; the first match wins and -1 means not found.
    /// </summary>
    private static int FindConflictIndex(
        IReadOnlyList<ProjectMergeConflictRowViewModel> conflicts,
        long imageBizId)
    {
        for (var i = 0; i < conflicts.Count; i++)
        {
            if (conflicts[i].ImageBizId == imageBizId)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Any exception, including cancellation, is logged and turned into null, the same result as
    /// two empty texts.
    /// </summary>
    private static async Task<MergeTextDiffResult?> BuildDiffAsync(
        ProjectMergeConflictRowViewModel row,
        ProjectMergeCompareLoadContext context,
        CancellationToken cancellationToken)
    {
        try
        {
            var left = await context.ProjectStorage.GetDocumentTextByBizIdAsync(
                    row.ImageBizId,
                    cancellationToken)
                .ConfigureAwait(false);

            // The import zip is chosen by the row's SourceZipIndex. The opened context is disposed
            // when the method returns, after the right text has been read from its repository.
            using var importContext = await context.MergeService.OpenImportZipAsync(
                    context.ZipPaths[row.SourceZipIndex],
                    row.SourceZipIndex,
                    context.UserId,
                    MessageBox.PasswordForUnzipping,
                    cancellationToken)
                .ConfigureAwait(false);

            var right = await context.ProjectStorage.GetDocumentTextByBizIdFromRepositoryAsync(
                    importContext.Repository,
                    row.ImageBizId,
                    cancellationToken)
                .ConfigureAwait(false);

            // A diff is still built when only one side is empty, so one-sided files show as all
            // added or all removed.
            if (string.IsNullOrEmpty(left) && string.IsNullOrEmpty(right))
            {
                return null;
            }

            return TextDiffer.Build(left, right);
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(ex, "ProjectMergeWindow_LoadCompareFailed " + row.FileName);
            return null;
        }
    }

    /// <summary>
    /// With no changes, the press goes straight to a previous-file request. With nothing selected,
    /// it jumps to the last change. At change 0, it requests a previous-file switch. Otherwise it
    /// steps back one change.
    /// </summary>
    [RelayCommand]
    private Task PreviousChangeAsync()
    {
        if (ChangeCount == 0)
        {
            return RequestFileSwitchAsync(
                ZoomLevel.Previous,
                HasPreviousFile,
                LocalizationService.T("DiffTools.Tip.LoadPreviousFile"),
                () => ShiftFileAsync(-1, selectLastChange: true));
        }

        if (_selectedChangeIndex < 0)
        {
            ClearSwitchHintState();
            _selectedChangeIndex = ChangeCount - 1;
            ScrollToSelectedChange();
            RaiseNavigationStateChanged();
        }
        else if (_selectedChangeIndex > 0)
        {
            ClearSwitchHintState();
            _selectedChangeIndex--;
            ScrollToSelectedChange();
            RaiseNavigationStateChanged();
        }
        else if (_selectedChangeIndex == 0 && HasPreviousFile)
        {
            return RequestFileSwitchAsync(
                ZoomLevel.Previous,
                true,
                LocalizationService.T("DiffTools.Tip.LoadPreviousFile"),
                () => ShiftFileAsync(-1, selectLastChange: true));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Mirrors PreviousChangeAsync: with nothing selected it picks change 0, and at the last change
    /// it requests the next file. For example, with 3 changes and index 2, the first press raises
    /// the hint and a second Next press loads the next file.
    /// </summary>
    [RelayCommand]
    private Task NextChangeAsync()
    {
        if (ChangeCount == 0)
        {
            return RequestFileSwitchAsync(
                ZoomLevel.Next,
                HasNextFile,
                LocalizationService.T("DiffTools.Tip.LoadNextFile"),
                () => ShiftFileAsync(1, selectFirstChange: true));
        }

        if (_selectedChangeIndex < 0)
        {
            ClearSwitchHintState();
            _selectedChangeIndex = 0;
            ScrollToSelectedChange();
            RaiseNavigationStateChanged();
        }
        else if (_selectedChangeIndex < ChangeCount - 1)
        {
            ClearSwitchHintState();
            _selectedChangeIndex++;
            ScrollToSelectedChange();
            RaiseNavigationStateChanged();
        }
        else if (_selectedChangeIndex == ChangeCount - 1 && HasNextFile)
        {
            return RequestFileSwitchAsync(
                ZoomLevel.Next,
                true,
                LocalizationService.T("DiffTools.Tip.LoadNextFile"),
                () => ShiftFileAsync(1, selectFirstChange: true));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Makes the hint visible with the given text and vertical offset, then raises change
    /// notifications for all three hint properties.
    /// </summary>
    public void SetFileSwitchHintDisplay(string text, double top)
    {
        FileSwitchHintText = text;
        FileSwitchHintTop = top;
        IsFileSwitchHintVisible = true;

        OnPropertyChanged(nameof(FileSwitchHintText));
        OnPropertyChanged(nameof(FileSwitchHintTop));
        OnPropertyChanged(nameof(IsFileSwitchHintVisible));
    }

    /// <summary>
    /// Returns early when the hint is already hidden, so no notifications are raised in that case.
    /// </summary>
    public void ClearFileSwitchHintDisplay()
    {
        if (!IsFileSwitchHintVisible)
        {
            return;
        }

        IsFileSwitchHintVisible = false;
        FileSwitchHintText = null;

        OnPropertyChanged(nameof(IsFileSwitchHintVisible));
        OnPropertyChanged(nameof(FileSwitchHintText));
    }

    /// <summary>
    /// Leaves the hint display alone unless a switch is pending, so a hint shown without a pending
    /// direction stays visible.
    /// </summary>
    private void ClearSwitchHintState()
    {
        if (_pendingFileSwitchDirection == ZoomLevel.None)
        {
            return;
        }

        _pendingFileSwitchDirection = ZoomLevel.None;
        ClearFileSwitchHintDisplay();
    }

    /// <summary>
    /// When canSwitch is false, the press does nothing. A repeat press in the pending direction
    /// runs the action. A first press, or a press in the other direction, arms the new direction
    /// and raises the hint event.
    /// </summary>
    private Task RequestFileSwitchAsync(
        ZoomLevel direction,
        bool canSwitch,
        string text,
        Func<Task> action)
    {
        if (!canSwitch)
        {
            return Task.CompletedTask;
        }

        if (_pendingFileSwitchDirection == direction)
        {
            ClearSwitchHintState();
            return action();
        }

        _pendingFileSwitchDirection = direction;

        var selectedLine = ActiveChangeLineNumber > 0
            ? ActiveChangeLineNumber
            : 1;

        _fileSwitchHintRequested?.Invoke(text, selectedLine);
        RaiseNavigationStateChanged();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Offsets that fall outside the conflict list are ignored. If both flags are set,
    /// selectFirstChange takes precedence.
    /// </summary>
    private async Task ShiftFileAsync(
        int offset,
        bool selectFirstChange = false,
        bool selectLastChange = false)
    {
        var nextFileIndex = _fileIndex + offset;
        if (nextFileIndex < 0 || nextFileIndex >= _context.Conflicts.Count)
        {
            return;
        }

        // The index is moved before the rebuild, so BuildDiffAsync reads the new conflict row. If
        // the rebuild fails, _diff is an empty diff while the file name and summary show the new
        // row.
        _fileIndex = nextFileIndex;
        ClearSwitchHintState();

        await RebuildDiffAsync().ConfigureAwait(true);

        // The selection is reapplied only after the rebuild, because ChangeCount now belongs to
        // the new diff; a file with no changes ends with no selection.
        if (selectFirstChange && ChangeCount > 0)
        {
            _selectedChangeIndex = 0;
        }
        else if (selectLastChange && ChangeCount > 0)
        {
            _selectedChangeIndex = ChangeCount - 1;
        }
        else
        {
            _selectedChangeIndex = -1;
        }

        ApplySummaryAndRaise();

        // DiffChanged fires before the scroll request, so the scroll is only asked for once
        // subscribers have been told about the new diff.
        _diffChanged?.Invoke();

        if (_selectedChangeIndex >= 0)
        {
            ScrollToSelectedChange();
        }

        RaiseNavigationStateChanged();
    }

    /// <summary>
    /// Recomputes the summary but raises no notifications; callers follow it with
    /// ApplySummaryAndRaise.
    /// </summary>
    private async Task RebuildDiffAsync(CancellationToken cancellationToken = default)
    {
        var diff = await BuildDiffAsync(
                _context.Conflicts[_fileIndex],
                _context,
                cancellationToken)
            .ConfigureAwait(false);

        // A failed or empty load clears the view with an empty diff instead of keeping the previous
        // one. The caller cannot tell from this method that the load failed.
        _diff = diff ?? TextDiffer.Build(string.Empty, string.Empty);
        ApplySummary();
    }

    /// <summary>
    /// Does nothing when the selection is -1 or beyond ChangeCount, such as after a diff with fewer
    /// changes replaced the old one.
    /// </summary>
    private void ScrollToSelectedChange()
    {
        if (_selectedChangeIndex < 0 || _selectedChangeIndex >= ChangeCount)
        {
            return;
        }

        _scrollToChangeRequested?.Invoke(
            _diff.ChangeLineNumbers[_selectedChangeIndex]);
    }

    /// <summary>
    /// Counts as a boundary both at change 0 and when there are no changes at all, matching the
    /// cases where PreviousChangeAsync requests a file switch.
    /// </summary>
    private bool AtTopChangeBoundary() =>
        ChangeCount == 0 || _selectedChangeIndex == 0;

    private bool AtBottomChangeBoundary() =>
        ChangeCount == 0 || _selectedChangeIndex == ChangeCount - 1;

    private void ApplySummary()
    {
        var row = _context.Conflicts[_fileIndex];

        FileName = row.FileName;

        SummaryText =
            $"File edited by {row.TargetEditor} | {row.TargetEditTime} | " +
            $"Import edited by {row.ImportEditor} | {row.ImportEditTime}";

        WindowTitle = "PDF Compare - " + row.FileName;
    }

    /// <summary>
    /// Notifies every property that depends on the row or the diff, then the navigation-derived
    /// ones. This is needed because those setters and getters do not raise changes themselves.
    /// </summary>
    private void ApplySummaryAndRaise()
    {
        ApplySummary();

        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(LeftDocumentText));
        OnPropertyChanged(nameof(RightDocumentText));
        OnPropertyChanged(nameof(LeftLines));
        OnPropertyChanged(nameof(RightLines));
        OnPropertyChanged(nameof(StatsText));
        OnPropertyChanged(nameof(ChangeCount));
        OnPropertyChanged(nameof(ActiveChangeLineNumber));
        OnPropertyChanged(nameof(HasPreviousFile));
        OnPropertyChanged(nameof(HasNextFile));
        RaiseNavigationStateChanged();
    }

    /// <summary>
    /// Covers the properties that depend on the selected change index or the pending direction, and
    /// is raised after each navigation step.
    /// </summary>
    private void RaiseNavigationStateChanged()
    {
        OnPropertyChanged(nameof(FooterStatusText));
        OnPropertyChanged(nameof(PreviousChangeToolTip));
        OnPropertyChanged(nameof(NextChangeToolTip));
        OnPropertyChanged(nameof(IsPendingPreviousFileSwitch));
        OnPropertyChanged(nameof(IsPendingNextFileSwitch));
    }
}
