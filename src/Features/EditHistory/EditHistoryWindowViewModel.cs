/*
 * Loads a file's stored text baseline, current OCR document text, saved revisions and their
 * per-line changes, then builds an edit-history diff through DiffBuilder that a window binds to.
 * LoadAsync is the only way to create an instance, and it yields null when loading throws or there
 * is nothing to show. After loading, the CompareMode setter, SelectRevision and
 * ResetRevisionSelection each call RebuildDiff. RebuildDiff rebuilds the diff from inputs carried
 * inside the current result, then raises property notifications and DiffChanged. Two results are
 * kept: the main diff, and a sidebar diff that only follows the main one when no single revision
 * is targeted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bindings;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Models;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.EditHistory;

public sealed class EditHistoryWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Holds both the rendered diff and the raw inputs (texts, line ids, revisions, per-revision
    /// line changes) that RebuildDiff feeds back into DiffBuilder, so rebuilds never touch storage.
    /// </summary>
    private EditHistoryDiffResult _diffResult;
    /// <summary>
    /// Replaced only when a rebuild targets every snapshot (-1), so pinning one revision keeps the
    /// sidebar listing the full history.
    /// </summary>
    private EditHistoryDiffResult _sidebarDiffResult;
    private string _summaryText;
    private EditHistoryCompareMode _compareMode;
    /// <summary>
    /// -1 means no revision is pinned; otherwise it is an absolute index into the revisions list.
    /// </summary>
    private int _selectedRevisionIndex = -1;
    private string _activeChangeDetailText = string.Empty;
    private readonly string _windowTitle;
    private readonly string _fileName;
    private readonly AppConfig _config;

    /// <summary>
    /// Reached only from LoadInternalAsync after the diff proved non-empty; both results start as
    /// the same object.
    /// </summary>
    private EditHistoryWindowViewModel(
        FileDataInfo file,
        EditHistoryDiffResult diffResult,
        AppConfig config)
    {
        _fileName = file.FileName;
        _diffResult = diffResult;
        _sidebarDiffResult = diffResult;
        _config = config;
        _windowTitle = Resources.Windows.editHistoryWindow + file.FileName;
        // Computed once here; later summaries arrive through the SummaryText setter in
        // RebuildDiff.
        _summaryText = BuildSummaryText(diffResult);
    }

    public string WindowTitle => _windowTitle;

    public string FileName => _fileName;

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value, Resources.MetadataFields.editHistorySummary);
    }

    public string DocumentText => _diffResult.DocumentText;

    public IReadOnlyList<EditHistoryLineInfo> Lines => _diffResult.Lines;
    public IReadOnlyList<EditHistoryLineInfo> SidebarLines => _sidebarDiffResult.Lines;

    public IReadOnlyList<EditHistoryChangeEntry> ChangeEntries => _diffResult.ChangeEntries;
    public IReadOnlyList<EditHistoryChangeEntry> SidebarChangeEntries => _sidebarDiffResult.ChangeEntries;

    public int ChangeCount => _diffResult.ChangeCount;

    public AppConfig Config => _config;

    public EditHistoryCompareMode CompareMode
    {
        get => _compareMode;
        set
        {
            // When SetProperty reports no change, nothing is cleared or rebuilt.
            if (!SetProperty(ref _compareMode, value, nameof(CompareMode)))
                return;

            // Switching compare mode invalidates any session highlight pin:
            // it was built against a specific revision. Reset preserves the
            // current mode so the diff view is rebuilt against whatever
            // revisions exist under the new baseline.
            SelectedRevisionIndex = -1;
            // With no argument, RebuildDiff reads SelectedRevisionIndex, now -1, so the new diff
            // spans all snapshots and the sidebar is replaced too.
            RebuildDiff();

            // Switching to "change vs latest save" pins the most recent
            // captured snapshot when it matches the current text.
            if (value == EditHistoryCompareMode.PreviousSave && _diffResult.Revisions.Count > 0)
            {
                var lastRevision = _diffResult.Revisions[^1];
                // SelectRevision rebuilds a second time; its equality guard cannot skip because
                // the index was just reset to -1. Example: with 3 revisions whose last matches the
                // current text, SelectRevision(2) runs.
                if (lastRevision.SnapshotText == _diffResult.CurrentText)
                    SelectRevision(_diffResult.Revisions.Count - 1);
            }
        }
    }

    public int SelectedRevisionIndex
    {
        get => _selectedRevisionIndex;
        private set => SetProperty(ref _selectedRevisionIndex, value, nameof(SelectedRevisionIndex));
    }

    public string ActiveChangeDetailText
    {
        get => _activeChangeDetailText;
        private set => SetProperty(ref _activeChangeDetailText, value, nameof(ActiveChangeDetailText));
    }

    public event Action? DiffChanged;

    /// <summary>
    /// Publishes the detail line shown for the selected change, formatted by
    /// the change entry from its position and the navigation count.
    /// </summary>
    public void UpdateActiveChangeDetail(int indexZeroBased, EditHistoryChangeEntry entry, int? navigationCount = null)
    {
        // Without a navigationCount, the main diff's ChangeCount is used; e.g. the first entry of
        // 5 changes is formatted with (0, 5).
        ActiveChangeDetailText = entry.FormatDetailText(indexZeroBased, navigationCount ?? ChangeCount);
    }

    /// <summary>
    /// Narrows the diff to revision[<paramref name="revisionIndexZeroBased"/>]
    /// so "compare with selected save" shows only what changed relative to that
    /// snapshot. Callers pass the absolute index into the revisions list.
    /// </summary>
    public void SelectRevision(int revisionIndexZeroBased)
    {
        // Re-selecting the same index is a no-op, so no rebuild or notifications happen; the index
        // is not range-checked here.
        if (SelectedRevisionIndex == revisionIndexZeroBased)
            return;

        SelectedRevisionIndex = revisionIndexZeroBased;
        // An explicit non-negative index leaves the sidebar result untouched.
        RebuildDiff(revisionIndexZeroBased);
    }

    /// <summary>
    /// Session-only reset: clears the previously highlighted save without
    /// switching the compare mode. Pairs with <see cref="SelectRevision"/>.
    /// </summary>
    public void ResetRevisionSelection()
    {
        if (SelectedRevisionIndex == -1)
            return;

        SelectedRevisionIndex = -1;
        // Passing -1 makes RebuildDiff also replace the sidebar with the full-history diff.
        RebuildDiff(-1);
    }

    public static async Task<EditHistoryWindowViewModel?> LoadAsync(
        FileDataInfo file,
        ProjectStorageFacade storage,
        IConfigService configService,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await LoadInternalAsync(file, storage, configService, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged with the image id and turned into
            // null, the same result as having nothing to show.
            ex.Error(Resources.Errors.editHistoryLoadFailed + file.ImageId);
            return null;
        }
    }

    private static async Task<EditHistoryWindowViewModel?> LoadInternalAsync(
        FileDataInfo file,
        ProjectStorageFacade storage,
        IConfigService configService,
        CancellationToken cancellationToken)
    {
        // Storage reads run one after another, each honoring the cancellation token.
        var baselineNonEmpty = await storage.HasTextRevisionHistoryAsync(file.ImageId, cancellationToken).ConfigureAwait(false);
        var document = await storage.LoadOcrDocumentAsync(file.ImageId, cancellationToken).ConfigureAwait(false);
        var currentText = document?.GetDocument() ?? string.Empty;
        var baselineText = await storage.GetTextBaselineAsync(file.ImageId, cancellationToken).ConfigureAwait(false);
        var baselineLineIds = await storage.GetTextBaselineLineIdsAsync(file.ImageId, cancellationToken).ConfigureAwait(false);
        var revisions = await storage.GetTextRevisionsAsync(file.ImageId, cancellationToken).ConfigureAwait(false);

        // History is reported but the baseline and every snapshot are empty, so there is no text
        // to compare.
        if (baselineNonEmpty &&
            string.IsNullOrEmpty(baselineText) &&
            revisions.All(r => string.IsNullOrEmpty(r.SnapshotText)))
        {
            return null;
        }

        // Line ids are read only after EnsureLineIds has run; without a document an empty id array
        // is used.
        document?.EnsureLineIds();
        var currentLineIds = document?.GetLineIds() ?? Array.Empty<Guid>();

        // No baseline and no saves: an empty current text leaves nothing to show.
        if (string.IsNullOrEmpty(baselineText) && revisions.Count == 0)
        {
            if (string.IsNullOrEmpty(currentText))
                return null;

            // No snapshot yet: treat baseline as the current text so every
            // covered line shows without special-casing in the diff UI.
            baselineText = currentText;
        }

        // Identical baseline and current text with no saves means no history to display.
        if (baselineText == currentText && revisions.Count == 0)
            return null;

        // One change list per revision, in the same order as the revisions list.
        var revisionLineChanges = await LoadRevisionLineChangesAsync(storage, revisions, cancellationToken).ConfigureAwait(false);
        // The first diff always uses OcrOriginal mode with -1, covering every snapshot.
        var diffResult = DiffBuilder.BuildDiffResult(
            baselineText,
            currentText,
            baselineLineIds,
            currentLineIds,
            revisions,
            revisionLineChanges,
            EditHistoryCompareMode.OcrOriginal,
            -1);
        // Both the change-entry count and the per-line flags must be empty before the window is
        // skipped.
        if (diffResult.ChangeCount == 0
            && !diffResult.Lines.Any(l => l.IsChanged))
        {
            return null;
        }

        return new EditHistoryWindowViewModel(file, diffResult, configService.Config);
    }

    private static async Task<IReadOnlyList<IReadOnlyList<EditTextLineChangeRecord>>> LoadRevisionLineChangesAsync(
        ProjectStorageFacade storage,
        IReadOnlyList<EditTextRevisionRecord> revisions,
        CancellationToken cancellationToken)
    {
        if (revisions.Count == 0)
            return [];

        var revisionLineChanges = new List<IReadOnlyList<EditTextLineChangeRecord>>(revisions.Count);
        foreach (var revision in revisions)
            revisionLineChanges.Add(await storage.GetTextLineChangesAsync(revision.Id, revision.User, cancellationToken).ConfigureAwait(false));

        return revisionLineChanges;
    }

    private static string BuildSummaryText(EditHistoryDiffResult result)
    {
        // Counts changed lines in the main diff; this count fills the format strings below.
        var unsaved = result.Lines.Count(l => l.IsChanged);
        if (result.Revisions.Count > 0)
            return BuildSummaryText(result, unsaved);

        // No saves and no changed lines gives the fixed no-baseline message.
        if (unsaved <= 0)
            return Resources.Windows.editHistorySummaryNoEmbeddedBaseline;

        return string.Format(Resources.Windows.editHistorySummaryChangedOverviewFormat, unsaved);
    }

    private static string BuildSummaryText(EditHistoryDiffResult result, int unsaved)
    {
        if (result.CompareMode == EditHistoryCompareMode.PreviousSave)
        {
            // The latest save no longer matches the current text, so the summary describes changes
            // against that save.
            if (result.Revisions[^1].SnapshotText != result.CurrentText)
            {
                return unsaved <= 0
                    ? Resources.Windows.editHistoryTitleSavedOcr
                    : string.Format(Resources.Windows.editHistorySummarySavedBaselineFormat, unsaved);
            }

            if (result.SelectedRevisionIndex >= 0)
            {
                // Shown one-based; e.g. index 1 of 4 revisions formats as save 2 of 4.
                var selectedSave = result.SelectedRevisionIndex + 1;
                return unsaved <= 0
                    ? string.Format(Resources.Windows.editHistorySummaryPreviousSaveSelectedOnlyFormat, selectedSave, result.Revisions.Count)
                    : string.Format(
                        Resources.Windows.editHistorySummaryPreviousSaveSelectedPlusCurrentFormat,
                        selectedSave,
                        result.Revisions.Count,
                        unsaved);
            }

            return unsaved <= 0
                ? Resources.Windows.editHistorySummaryPreviousSaveNoChanges
                : string.Format(Resources.Windows.editHistorySummaryPreviousSaveChangedFormat, unsaved);
        }

        if (result.SelectedRevisionIndex >= 0)
        {
            var selected = result.SelectedRevisionIndex + 1;
            return unsaved <= 0
                ? string.Format(Resources.Windows.editHistorySummarySelectedOnlyFormat, selected, result.Revisions.Count)
                : string.Format(
                    Resources.Windows.editHistorySummarySelectedPlusCurrentFormat,
                    selected,
                    result.Revisions.Count,
                    unsaved);
        }

        // No revision pinned; e.g. 3 saves and 2 changed lines fill the with-count format as (3,
        // 2).
        return unsaved <= 0
            ? string.Format(Resources.Windows.editHistorySummaryAllSavesPlusCurrentFormat, result.Revisions.Count)
            : string.Format(
                Resources.Windows.editHistorySummaryAllSavesPlusCurrentWithCountFormat,
                result.Revisions.Count,
                unsaved);
    }

    private void RebuildDiff(int? revisionIndexZeroBased = null)
    {
        // Null => use the currently selected revision. -1 => include every
        // snapshot; the sidebar only follows the diff in that case.
        var target = revisionIndexZeroBased ?? SelectedRevisionIndex;

        // Inputs come from the previous result, so the compare mode and target are the only things
        // that change between rebuilds.
        _diffResult = DiffBuilder.BuildDiffResult(
            _diffResult.BaselineText,
            _diffResult.CurrentText,
            _diffResult.BaselineLineIds,
            _diffResult.CurrentLineIds,
            _diffResult.Revisions,
            _diffResult.LineChangesPerRevision,
            CompareMode,
            target);
        // Only a full-history rebuild moves the sidebar, which is why its notifications are raised
        // here alone.
        if (target < 0)
        {
            _sidebarDiffResult = _diffResult;
            OnPropertyChanged(nameof(SidebarLines));
            OnPropertyChanged(nameof(SidebarChangeEntries));
        }

        SummaryText = BuildSummaryText(_diffResult);
        OnPropertyChanged(nameof(Lines));
        OnPropertyChanged(nameof(ChangeEntries));
        OnPropertyChanged(nameof(ChangeCount));
        OnPropertyChanged(nameof(DocumentText));
        // Raised after every property notification, so handlers observe the rebuilt diff and
        // summary.
        DiffChanged?.Invoke();
    }
}
