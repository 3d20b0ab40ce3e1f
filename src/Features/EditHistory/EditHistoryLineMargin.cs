/*
 * Paints a column beside an editor's text view that shows, for each changed document line, the
 * time text of the change entry chosen for it, plus a count badge when the line carries more than
 * one edit and a tooltip box listing that line's edits. UpdateSidebarWidth sizes the column by
 * measuring every possible time row, badge form and the open tooltip text, and RefreshLayout
 * reruns it whenever the palette, tooltip state or line height changes. The public property
 * setters only store values, so nothing repaints until a layout or visual invalidation follows.
 * Render, the width pass and click hit testing all go through ResolveDisplayedChangeEntry, so the
 * entry painted for a line is the one EntryClicked reports. Hover and tooltip state live in fields
 * shared by the pointer handlers, and ShowActiveTooltip can pin the tooltip so that leaving the
 * margin does not close it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Bindings;
using EditHistoryStrings;
using Cursor = Avalonia.Input.Cursor;

namespace Peltebex.ProofMate.Features.EditHistory;

/// <summary>
/// An editor margin whose TextView and TextArea come from AbstractMargin; it draws everything
/// itself in Render rather than hosting child controls.
/// </summary>
public sealed class EditHistoryLineMargin : AbstractMargin
{
    // Sidebar width is dynamic: measured from the widest text that can
    // appear in it and clamped into [min, max].
    private const double MinSidebarWidth = 100;

    private const double MaxSidebarWidth = 720;

    private const double RowGap = 6;

    /// <summary>
    /// Added to the measured content width together with TextInset and SidebarEdgeReserve. For
    /// example, 80 wide content gives 80 + 6 + 20 + 8 = 114 before clamping.
    /// </summary>
    private const double SidebarHorizontalPad = 20;

    private const double SidebarEdgeReserve = 8;

    private const double MinVerticalGap = 4;

    /// <summary>
    /// X offset at which Render draws every time row; it is also counted in the width so the widest
    /// row still fits.
    /// </summary>
    private const double TextInset = 6;

    private const double SidebarDividerSideMargin = 2;

    /// <summary>
    /// Used for both the horizontal and vertical corner radius of the tooltip box.
    /// </summary>
    private const double TooltipCornerRadius = 4;

    /// <summary>
    /// Supplies every brush used in drawing; starts as the light theme palette until ApplyPalette
    /// replaces it.
    /// </summary>
    private EditHistoryPalette _palette;

    /// <summary>
    /// Last width applied through ApplySidebarWidth, which ignores changes of 0.5 or less so
    /// repeated measure passes don't loop on rounding noise.
    /// </summary>
    private double _sidebarWidth;

    /// <summary>
    /// DefaultLineHeight at the last relayout. It starts at 0, so the first valid
    /// VisualLinesChanged with a real line height always triggers RefreshLayout.
    /// </summary>
    private double _sidebarMeasuredBaseline;

    // Display line currently under the pointer. -1 while none.
    private int _hoverLineNumber;

    // Display line the open tooltip is anchored to. -1 while no tooltip is showing.
    private int _tooltipLineNumber;

    // True while the tooltip was opened through ShowActiveTooltip and must
    // survive the pointer leaving the sidebar.
    private bool _activeTooltipPinned;

    /// <summary>
    /// DrawTooltip paints only while this is true. It also makes UpdateSidebarWidth include the
    /// tooltip text, so opening a tooltip can widen the sidebar.
    /// </summary>
    private bool _hoverLineToolTipShown;

    // The text actually painted for the open tooltip.
    private string? _hoverTooltipText;

    /// <summary>
    /// Indexed by display line number minus one; every lookup checks the 1-based number against
    /// Count first.
    /// </summary>
    private IReadOnlyList<EditHistoryLineInfo> _lines;
    /// <summary>
    /// Fallback source for lines whose info has no edits; the first entry covering the line wins.
    /// </summary>
    private IReadOnlyList<EditHistoryChangeEntry> _changeEntries;
    private EditHistoryChangeEntry? _activeEntry;
    /// <summary>
    /// Lines painted with the active brush. When empty, the active entry's own target lines are
    /// used instead.
    /// </summary>
    private IReadOnlyList<int> _activeSidebarLines;
    /// <summary>
    /// Gets the marker prefix only while ActiveSidebarLines holds more than one line.
    /// </summary>
    private int _primarySidebarLine;
    /// <summary>
    /// Selects the detailed badge, count plus ordinal, but only on rows that are also active.
    /// </summary>
    private bool _showDetailedLineBadge;
    /// <summary>
    /// Changes how a line's edit is matched against ActiveEntry: key comparison normally, same
    /// instance in aggregate view.
    /// </summary>
    private bool _isAggregateView;
    /// <summary>
    /// Set true after a click on an entry and back to false when the pointer reaches a new
    /// multi-edit line.
    /// </summary>
    private bool _suppressAutoTooltip;

    // Raised when the user left-clicks a line that has a change entry.
    public event Action<EditHistoryChangeEntry>? EntryClicked;

    /// <summary>
    /// The -1 sentinels mean no hovered line, no tooltip anchor and no primary line; ClipToBounds
    /// keeps the tooltip box inside the margin.
    /// </summary>
    public EditHistoryLineMargin()
    {
        _palette = EditHistoryPalette.ForTheme(ThemeVariant.Light);
        _sidebarWidth = MinSidebarWidth;
        _hoverLineNumber = -1;
        _tooltipLineNumber = -1;
        _lines = Array.Empty<EditHistoryLineInfo>();
        _changeEntries = Array.Empty<EditHistoryChangeEntry>();
        _activeSidebarLines = Array.Empty<int>();
        _primarySidebarLine = -1;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>
    /// Replacing this list does not remeasure or repaint; callers follow with RefreshLayout for the
    /// new content to show.
    /// </summary>
    public IReadOnlyList<EditHistoryLineInfo> Lines
    {
        get => _lines;
        set => _lines = value;
    }

    public IReadOnlyList<EditHistoryChangeEntry> ChangeEntries
    {
        get => _changeEntries;
        set => _changeEntries = value;
    }

    // The hunk the user is working with right now. Null collapses the
    // highlight back to the line-level summary.
    public EditHistoryChangeEntry? ActiveEntry
    {
        get => _activeEntry;
        set => _activeEntry = value;
    }

    /// <summary>
    /// Display line numbers, 1-based; matched with Contains, so order and duplicates do not matter.
    /// </summary>
    public IReadOnlyList<int> ActiveSidebarLines
    {
        get => _activeSidebarLines;
        set => _activeSidebarLines = value;
    }

    /// <summary>
    /// A display line number, or -1 for none.
    /// </summary>
    public int PrimarySidebarLine
    {
        get => _primarySidebarLine;
        set => _primarySidebarLine = value;
    }

    /// <summary>
    /// Read by both Render and the width pass; the width pass measures the detailed form
    /// regardless, so switching it never needs a remeasure.
    /// </summary>
    public bool ShowDetailedLineBadge
    {
        get => _showDetailedLineBadge;
        set => _showDetailedLineBadge = value;
    }

    public bool IsAggregateView
    {
        get => _isAggregateView;
        set => _isAggregateView = value;
    }

    public bool SuppressAutoTooltip
    {
        get => _suppressAutoTooltip;
        set => _suppressAutoTooltip = value;
    }

    /// <summary>
    /// Goes through RefreshLayout, which both recomputes width and repaints with the new brushes.
    /// </summary>
    public void ApplyPalette(EditHistoryPalette palette)
    {
        _palette = palette;
        RefreshLayout();
    }

    /// <summary>
    /// Width is recomputed before invalidation so the next measure pass already sees the new
    /// _sidebarWidth.
    /// </summary>
    public void RefreshLayout()
    {
        UpdateSidebarWidth();
        InvalidateMeasure();
        InvalidateVisual();
    }

    // Re-anchors the tooltip to the hovered row after a scroll or height change.
    public void RefreshHoverTooltip()
    {
        // Line numbers are 1-based, so both the -1 sentinel and 0 mean nothing is hovered.
        if (_hoverLineNumber <= 0)
        {
            return;
        }

        ShowHoverTooltip(_hoverLineNumber, true);
    }

    public void ShowActiveTooltip(int displayLineNumber, bool autoOpen)
    {
        // Bucket is 0 for an out-of-range line or a line with no edits and no covering entry;
        // MergeRules decides from it and autoOpen whether to pin.
        int bucket = displayLineNumber > 0 && displayLineNumber <= Lines.Count
            ? ResolveMarginBucket(Lines[displayLineNumber - 1], displayLineNumber)
            : 0;
        if (MergeRules.IsRunEligibleForMerge(autoOpen, bucket))
        {
            // Set before ShowHoverTooltip because that method reads the pin to prefer ActiveEntry
            // in the tooltip text.
            _activeTooltipPinned = true;
            ShowHoverTooltip(displayLineNumber, true);
            return;
        }

        _activeTooltipPinned = false;
        HideTooltip();
    }

    /// <summary>
    /// Leaves _hoverLineNumber as is; RefreshLayout lets a width grown for the tooltip text shrink
    /// back.
    /// </summary>
    internal void HideTooltip()
    {
        _hoverLineToolTipShown = false;
        _hoverTooltipText = null;
        _tooltipLineNumber = -1;
        RefreshLayout();
    }

    // Pure row -> rect math for the tooltip's anchor row.
    internal static Rect? LineRect(double visualTop, double verticalOffset, double height, double width)
    {
        return new Rect(
            0,
            visualTop - verticalOffset,
            width,
            Math.Max(height, 1));
    }

    protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
    {
        // Unsubscribing before subscribing keeps an old view from still driving repaints of this
        // margin.
        if (oldTextView is not null)
        {
            oldTextView.VisualLinesChanged -= OnVisualLinesChanged;
            oldTextView.DocumentChanged -= OnDocumentChanged;
        }

        if (newTextView is not null)
        {
            newTextView.VisualLinesChanged += OnVisualLinesChanged;
            newTextView.DocumentChanged += OnDocumentChanged;
        }

        // Recomputed here because the row font size comes from the new view's DefaultLineHeight.
        UpdateSidebarWidth();
        base.OnTextViewChanged(oldTextView, newTextView);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        UpdateSidebarWidth();
        // Height takes whatever is offered; only the width is content driven.
        return new Size(_sidebarWidth, availableSize.Height);
    }

    private void OnVisualLinesChanged(object? sender, EventArgs e)
    {
        // Without valid visual lines Render draws only the divider, so a repaint is enough.
        if (TextView is not { VisualLinesValid: true })
        {
            InvalidateVisual();
            return;
        }

        // Re-measure only when the line height changed; any other
        // VisualLinesChanged is a scroll and just repaints with the cached width.
        double latestBaseline = TextView.DefaultLineHeight;
        // For example, 16 to 16.3 only repaints, while 16 to 18 resizes the fonts and so
        // remeasures.
        if (Math.Abs(latestBaseline - _sidebarMeasuredBaseline) > 0.5)
        {
            _sidebarMeasuredBaseline = latestBaseline;
            RefreshLayout();
            return;
        }

        InvalidateVisual();
    }

    private void OnDocumentChanged(object? sender, EventArgs e)
    {
        InvalidateVisual();
    }

    private void UpdateSidebarWidth()
    {
        // With no view there is no line height, so the previous width is kept.
        if (TextView is null)
        {
            return;
        }

        var typeface = ForFont();
        double rowHeight = TextView.DefaultLineHeight;
        // Row 20 gives label 14.4 and meta about 12.7; row 10 gives label 9, then meta 8, because
        // of the floors. Render uses the same formulas so measured rows fit.
        double labelSize = Math.Max(9, rowHeight * 0.72);
        double metaSize = Math.Max(8, labelSize * 0.88);
        double contentWidth = 0;

        // Walks every line, not only the visible ones, so the width does not jump while scrolling.
        for (int i = 0; i < Lines.Count; i++)
        {
            var line = Lines[i];
            if (!line.IsChanged)
            {
                continue;
            }

            int lineNumber = i + 1;
            var displayed = ResolveDisplayedChangeEntry(line, lineNumber);
            if (displayed is null)
            {
                continue;
            }

            var (entry, bucket) = displayed.Value;
            // Entries without time text add nothing, and Render would draw them empty.
            if (string.IsNullOrEmpty(entry.EditorTimeText))
            {
                continue;
            }

            contentWidth = Math.Max(contentWidth, MeasureTimeRow(entry, line.Edits, bucket, lineNumber, labelSize, metaSize, typeface));
            // Multi-edit lines also reserve room for their edit times shown with either prefix.
            if (bucket > 1)
            {
                contentWidth = Math.Max(contentWidth, MeasureEditTimes(line.Edits, labelSize, typeface));
            }
        }

        if (_hoverLineToolTipShown && !string.IsNullOrEmpty(_hoverTooltipText))
        {
            contentWidth = Math.Max(contentWidth, MeasureTooltipText(_hoverTooltipText, labelSize, typeface));
        }

        // Example: content 300 gives 300 + 34 = 334; content 0 gives 34, clamped up to 100;
        // content 900 gives 934, clamped down to 720.
        double width = Math.Clamp(
            contentWidth + TextInset + SidebarHorizontalPad + SidebarEdgeReserve,
            MinSidebarWidth,
            MaxSidebarWidth);
        ApplySidebarWidth(width);
    }

    private void ApplySidebarWidth(double width)
    {
        if (Math.Abs(width - _sidebarWidth) <= 0.5)
        {
            return;
        }

        _sidebarWidth = width;
        // Setting Width as well makes the layout system use this value, and remeasuring TextArea
        // lets the editor body reflow beside the new margin.
        Width = width;
        InvalidateMeasure();
        TextArea?.InvalidateMeasure();
    }

    // Widest time row (with and without the primary marker) plus its badge.
    private double MeasureTimeRow(
        EditHistoryChangeEntry entry,
        IReadOnlyList<EditHistoryChangeEntry> edits,
        int bucket,
        int displayLineNumber,
        double labelSize,
        double metaSize,
        Typeface typeface)
    {
        double width = 0;
        // Both forms are measured since the primary marker follows PrimarySidebarLine, which can
        // change without a width pass.
        foreach (bool withMarker in new[] { false, true })
        {
            var timeRun = ToTextBlock(
                withMarker ? TextTable.oen() + entry.EditorTimeText : entry.EditorTimeText,
                labelSize,
                typeface,
                _palette.MetaBrush,
                double.PositiveInfinity);
            double rowWidth = timeRun.Width;
            if (bucket > 1)
            {
                // The first badge is always the short form because active is false; the second is
                // always the detailed form. The 4 gap matches Render's badge offset.
                var badgeRun = ToTextBlock(FormatBadge(entry, edits, bucket, ShowDetailedLineBadge, false), metaSize, typeface, _palette.BadgeBrush, double.PositiveInfinity);
                rowWidth = Math.Max(rowWidth, timeRun.Width + 4 + badgeRun.Width);
                var detailedBadgeRun = ToTextBlock(FormatBadge(entry, edits, bucket, true, true), metaSize, typeface, _palette.BadgeBrush, double.PositiveInfinity);
                rowWidth = Math.Max(rowWidth, timeRun.Width + 4 + detailedBadgeRun.Width);
            }

            width = Math.Max(width, rowWidth);
        }

        return width;
    }

    private static double MeasureEditTimes(IReadOnlyList<EditHistoryChangeEntry> edits, double size, Typeface typeface)
    {
        double widest = 0;
        foreach (var edit in edits)
        {
            if (string.IsNullOrEmpty(edit.EditorTimeText))
            {
                continue;
            }

            // Each edit is measured with both prefixes so either variant fits.
            foreach (string prefix in new[] { TextTable.oen(), TextTable.oea() })
            {
                var text = ToTextBlock(prefix + edit.EditorTimeText, size, typeface, Brushes.Black, double.PositiveInfinity);
                widest = Math.Max(widest, text.Width);
            }
        }

        // The extra 12 + 4 matches the tooltip box padding that DrawTooltip subtracts; 0 means no
        // edit had time text.
        return widest > 0 ? widest + 12 + 4 : 0;
    }

    private static double MeasureTooltipText(string text, double size, Typeface typeface)
    {
        // Each line between '\n' breaks is measured separately; only the widest counts.
        double widest = text.Split('\n')
            .Select(line => ToTextBlock(line, size, typeface, Brushes.Black, double.PositiveInfinity).Width)
            .DefaultIfEmpty(0)
            .Max();
        return widest > 0 ? widest + 12 + 4 : 0;
    }

    // Returns the line number under the pointer, or -1 whenever the text
    // view has no valid visual lines or the pointer is not over a line.
    private int GetDisplayLineNumberAtPoint(PointerEventArgs e)
    {
        var textView = TextView;
        if (textView is null || !textView.VisualLinesValid)
        {
            return -1;
        }

        // Pointer Y relative to the view plus VerticalOffset gives a document-space visual top; a
        // wrapped or folded visual line maps to its first document line.
        double pointY = e.GetPosition(TextView).Y + TextView.VerticalOffset;
        return TextView.GetVisualLineFromVisualTop(pointY)?.FirstDocumentLine.LineNumber ?? -1;
    }

    private void ShowHoverTooltip(int displayLineNumber, bool show)
    {
        if (displayLineNumber <= 0 || displayLineNumber > Lines.Count)
        {
            return;
        }

        // Preferred entry is used only when pinned and not in aggregate view; otherwise
        // FormatLineTooltip gets null.
        var edits = Lines[displayLineNumber - 1].Edits;
        var preferredEntry = _activeTooltipPinned && !IsAggregateView ? ActiveEntry : null;
        string tipText = EditHistoryChangeEntry.FormatLineTooltip(edits, preferredEntry);
        // A line whose edits format to nothing hides any open tooltip instead of showing an empty
        // box.
        if (string.IsNullOrEmpty(tipText))
        {
            HideTooltip();
            return;
        }

        _tooltipLineNumber = displayLineNumber;
        _hoverTooltipText = tipText;
        _hoverLineToolTipShown = show;
        // Relayout because the sidebar width includes the tooltip text.
        RefreshLayout();
    }

    private Rect? ResolveTooltipRect(int displayLineNumber)
    {
        var textView = TextView;
        if (textView is null || !textView.VisualLinesValid)
        {
            return null;
        }

        // Null when the anchor line has scrolled out of the visual lines, and DrawTooltip then
        // skips drawing.
        var visualLine = textView.GetVisualLine(displayLineNumber);
        if (visualLine is null)
        {
            return null;
        }

        // The larger of Bounds and the computed width is used because Bounds can lag behind a
        // width set since the last arrange.
        var actualSidebarWidth = Math.Max(Bounds.Width, _sidebarWidth);
        return LineRect(
            visualLine.VisualTop,
            textView.VerticalOffset,
            visualLine.Height,
            actualSidebarWidth);
    }

    private void DrawTooltip(DrawingContext context, Typeface typeface, double fontSize)
    {
        if (!_hoverLineToolTipShown || string.IsNullOrEmpty(_hoverTooltipText) || _tooltipLineNumber <= 0)
        {
            return;
        }

        var anchor = ResolveTooltipRect(_tooltipLineNumber);
        if (anchor is not { } lineRect)
        {
            return;
        }

        double availableWidth = Math.Max(Bounds.Width, _sidebarWidth);
        // For example, available 200 leaves 184 for text; the floor of 1 keeps the wrap width
        // positive in a very narrow margin.
        double maxTextWidth = Math.Max(1, availableWidth - 12 - 4);
        var textLines = _hoverTooltipText.Split('\n')
            .Select(line => ToTextBlock(line, fontSize, typeface, _palette.TooltipTextBrush, maxTextWidth))
            .ToList();
        if (textLines.Count == 0)
        {
            return;
        }

        // Lines are separated by 2 px: three 16 px lines give 52, and a box height of 64.
        double textHeight = textLines.Sum(text => text.Height) + 2 * Math.Max(0, textLines.Count - 1);
        // The box starts at x 2, so capping at availableWidth minus 4 leaves 2 px on each side.
        double boxWidth = Math.Min(textLines.Max(text => text.Width) + 12, availableWidth - 4);
        double boxHeight = textHeight + 12;
        double viewportHeight = Math.Max(Bounds.Height, TextView?.Bounds.Height ?? 0);
        // LayoutMath picks the placement from the row's top and bottom, the box height and
        // viewport height with a 4 px margin, then turns it into the box top.
        double boxTop = LayoutMath.ComputeOffset(
            LayoutMath.ClassifyPlacement(lineRect.Top, lineRect.Bottom, boxHeight, viewportHeight, 4),
            lineRect.Top,
            lineRect.Bottom,
            boxHeight,
            viewportHeight,
            4);
        var box = new Rect(2, boxTop, boxWidth, boxHeight);
        context.DrawRectangle(
            _palette.TooltipBackgroundBrush,
            new Pen(_palette.TooltipBorderBrush, 1),
            box,
            TooltipCornerRadius,
            TooltipCornerRadius);

        // Text starts 6 px inside the box; x 8 is the box's x 2 plus 6 padding, matching 12 in
        // total horizontal padding.
        double y = boxTop + 6;
        foreach (var text in textLines)
        {
            context.DrawText(text, new Point(8, y));
            y += text.Height + 2;
        }
    }

    // Resolves the entry the margin paints for a line together with the
    // number of edits the line carries.
    private (EditHistoryChangeEntry Entry, int Bucket)? ResolveDisplayedChangeEntry(EditHistoryLineInfo info, int displayLineNumber)
    {
        // Bucket 0 means no edits on the line and no ChangeEntries item covering it.
        if (ResolveMarginBucket(info, displayLineNumber) == 0)
        {
            return null;
        }

        if (info.Edits.Count > 0)
        {
            // When ActiveEntry targets this line, a non-aggregate view prefers the edit keyed like
            // ActiveEntry; aggregate view and no match both fall back to the last edit.
            if (ActiveEntry is not null && CheckTargetLine(displayLineNumber))
            {
                if (IsAggregateView)
                {
                    return (info.Edits[^1], info.Edits.Count);
                }

                var match = info.Edits.FirstOrDefault(ShowsTimeAndChangeInLineFirstLayout);
                if (match is not null)
                {
                    return (match, info.Edits.Count);
                }
            }

            return (info.Edits[^1], info.Edits.Count);
        }

        // Lines without their own edits borrow the first covering entry from ChangeEntries and
        // count as one edit.
        var entryMatch = ResolveEntryForLine(displayLineNumber);
        if (entryMatch is not null)
        {
            return (entryMatch, 1);
        }

        return null;
    }

    /// <summary>
    /// A line with 3 edits gives 3; one with none but a covering entry gives 1; one with neither
    /// gives 0.
    /// </summary>
    private int ResolveMarginBucket(EditHistoryLineInfo info, int displayLineNumber)
    {
        if (info.Edits.Count == 0)
        {
            return ResolveEntryForLine(displayLineNumber) is null ? 0 : 1;
        }

        return info.Edits.Count;
    }

    private EditHistoryChangeEntry? ResolveEntryForLine(int displayLineNumber)
    {
        return ChangeEntries.FirstOrDefault(
            entry => entry.AffectedDisplayLines.Contains(displayLineNumber) || entry.DisplayLineNumber == displayLineNumber);
    }

    /// <summary>
    /// Same lookup as ResolveDisplayedChangeEntry, but it throws instead of returning null when
    /// nothing is found.
    /// </summary>
    private (EditHistoryChangeEntry Entry, int Bucket) ResolveEntryForLine(EditHistoryLineInfo info, int displayLineNumber)
    {
        var displayed = ResolveDisplayedChangeEntry(info, displayLineNumber);
        if (displayed is null)
        {
            throw new InvalidOperationException(TextTable.oeo());
        }

        return displayed.Value;
    }

    internal EditHistoryChangeEntry? EntryAtLine(int displayLineNumber)
    {
        // Also catches the -1 from GetDisplayLineNumberAtPoint, so a click off any line yields
        // null.
        if (displayLineNumber <= 0 || displayLineNumber > Lines.Count)
        {
            return null;
        }

        var displayed = ResolveDisplayedChangeEntry(Lines[displayLineNumber - 1], displayLineNumber);
        return displayed?.Entry;
    }

    private static string FormatBadge(
        EditHistoryChangeEntry entry,
        IReadOnlyList<EditHistoryChangeEntry> edits,
        int bucket,
        bool detailed,
        bool active)
    {
        // Single-edit and empty lines get no badge text.
        if (bucket <= 1)
        {
            return string.Empty;
        }

        // The ordinal form needs both detailed mode and an active row; otherwise only the prefix
        // and count are shown, such as the prefix then 3.
        if (!detailed || !active)
        {
            return $"{TextTable.odz()}{bucket}";
        }

        int ordinal = EditHistoryChangeEntry.ResolveLineOrdinal(entry, edits);
        return $"{TextTable.odz()}{bucket}{TextTable.GetEntry368()}{ordinal}";
    }

    /// <summary>
    /// Matches on RevisionSeq, EntryIndex and DisplayLineNumber, so a different instance with the
    /// same keys still counts as active.
    /// </summary>
    private bool ShowsTimeAndChangeInLineFirstLayout(EditHistoryChangeEntry entry)
    {
        return ActiveEntry is not null
            && entry.RevisionSeq == ActiveEntry.RevisionSeq
            && entry.EntryIndex == ActiveEntry.EntryIndex
            && entry.DisplayLineNumber == ActiveEntry.DisplayLineNumber;
    }

    private bool CheckMyCurrentPathStartsAtLine(int displayLineNumber)
    {
        return ActiveSidebarLines.Count > 0
            ? ActiveSidebarLines.Contains(displayLineNumber)
            : CheckTargetLine(displayLineNumber);
    }

    private bool CheckPrimaryCurrent(int displayLineNumber)
    {
        return ActiveSidebarLines.Count > 1
            && PrimarySidebarLine == displayLineNumber;
    }

    private bool MatchesActiveEntry(EditHistoryChangeEntry entry, int displayLineNumber)
    {
        // False without an active entry or when the line is not one of its targets; aggregate view
        // then requires the same instance, otherwise keys are compared.
        return ActiveEntry is not null
            && CheckTargetLine(displayLineNumber)
            ? (!IsAggregateView
                ? ShowsTimeAndChangeInLineFirstLayout(entry)
                : ReferenceEquals(entry, ActiveEntry))
            : false;
    }

    /// <summary>
    /// Targets are AffectedDisplayLines when that list is non-empty, else the single
    /// DisplayLineNumber.
    /// </summary>
    private bool CheckTargetLine(int displayLineNumber)
    {
        return ActiveEntry is not null
            ? ActiveEntry.AffectedDisplayLines.Count > 0
                ? ActiveEntry.AffectedDisplayLines.Contains(displayLineNumber)
                : displayLineNumber == ActiveEntry.DisplayLineNumber
            : false;
    }

    // Uses the text view's font family, falling back to the default typeface.
    private Typeface ForFont()
    {
        // Reads the inherited TextBlock font family from the view; style, weight and stretch are
        // always normal.
        var family = ((AvaloniaObject?)TextView)?.GetValue(TextBlock.FontFamilyProperty);
        if (family is null)
        {
            return Typeface.Default;
        }

        return new Typeface(family, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
    }

    /// <summary>
    /// Measurement passes infinity to get the natural width; DrawTooltip passes a finite
    /// MaxTextWidth so long tooltip lines wrap within the box.
    /// </summary>
    private static FormattedText ToTextBlock(
        string text,
        double size,
        Typeface typeface,
        IBrush foreground,
        double maxWidth)
    {
        return new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, foreground)
        {
            MaxTextWidth = maxWidth,
            Trimming = TextTrimming.None,
        };
    }

    public override void Render(DrawingContext context)
    {
        // A transparent fill over the whole bounds lets pointer events register on empty parts of
        // the margin too.
        context.DrawRectangle(
            Brushes.Transparent,
            null,
            Bounds);

        // One-pixel divider on the sidebar's inner edge (the side touching
        // the editor body).
        context.DrawLine(
            new Pen(_palette.SeparatorBrush, 1),
            new Point(Bounds.Width - 0.5, 0),
            new Point(Bounds.Width - 0.5, Bounds.Height));

        if (TextView is not { VisualLinesValid: true })
        {
            base.Render(context);
            return;
        }

        var typeface = ForFont();
        var rowHeight = TextView.DefaultLineHeight;
        var labelSize = Math.Max(9, rowHeight * 0.72);
        var metaSize = Math.Max(8, labelSize * 0.88);

        // Only visual lines currently built by the view are painted, so off-screen lines cost
        // nothing here.
        foreach (var visualLine in TextView.VisualLines)
        {
            int lineNumber = visualLine.FirstDocumentLine.LineNumber;
            if (lineNumber <= 0 || lineNumber > Lines.Count)
            {
                continue;
            }

            var modelLine = Lines[lineNumber - 1];
            if (!modelLine.IsChanged)
            {
                continue;
            }

            var displayed = ResolveDisplayedChangeEntry(modelLine, lineNumber);
            if (displayed is null)
            {
                continue;
            }

            var (visibleEntry, bucket) = displayed.Value;
            var lineTop = visualLine.VisualTop - TextView.VerticalOffset;
            // Active rows use the active brush for both time text and badge.
            var active = CheckMyCurrentPathStartsAtLine(lineNumber);
            var primary = CheckPrimaryCurrent(lineNumber);
            IBrush foreground = active ? _palette.ActiveTextBrush : _palette.MetaBrush;
            var timeRunFormatted = ToTextBlock(
                primary ? TextTable.oen() + visibleEntry.EditorTimeText : visibleEntry.EditorTimeText,
                labelSize,
                typeface,
                foreground,
                double.PositiveInfinity);

            FormattedText? badgeRunFormatted = null;
            if (bucket > 1)
            {
                IBrush badgeBrush = active ? _palette.ActiveTextBrush : _palette.BadgeBrush;
                badgeRunFormatted = ToTextBlock(
                    FormatBadge(visibleEntry, modelLine.Edits, bucket, ShowDetailedLineBadge, active),
                    metaSize,
                    typeface,
                    badgeBrush,
                    double.PositiveInfinity);
            }

            // Center the time row vertically on its own document line.
            var timeRunTop = lineTop + Math.Max(0, (visualLine.Height - timeRunFormatted.Height) / 2);
            context.DrawText(timeRunFormatted, new Point(TextInset, timeRunTop));

            if (badgeRunFormatted is not null)
            {
                // Aligns baselines so the smaller badge text sits on the time text's line; for
                // example, baselines 13 and 11.5 put the badge 1.5 px lower.
                var badgeTop = timeRunTop + timeRunFormatted.Baseline - badgeRunFormatted.Baseline;
                // The 4 px gap after the time text matches the gap reserved in MeasureTimeRow.
                context.DrawText(badgeRunFormatted, new Point(TextInset + timeRunFormatted.Width + 4, badgeTop));
            }
        }

        // The tooltip is drawn last so it sits on top of the row badges.
        DrawTooltip(context, typeface, labelSize);
        base.Render(context);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        int lineNumber = GetDisplayLineNumberAtPoint(e);
        // Hover tooltips open only on changed lines with more than one edit; single-edit lines
        // count as leaving.
        if (lineNumber > 0
            && lineNumber <= Lines.Count
            && Lines[lineNumber - 1].IsChanged
            && ResolveMarginBucket(Lines[lineNumber - 1], lineNumber) > 1)
        {
            // Staying on the same line does not rebuild the tooltip on every move.
            if (_hoverLineNumber != lineNumber)
            {
                _hoverLineNumber = lineNumber;
                SuppressAutoTooltip = false;
                ShowHoverTooltip(lineNumber, true);
            }
        }
        else if (_hoverLineNumber >= 0 && !_activeTooltipPinned)
        {
            _hoverLineNumber = -1;
            HideTooltip();
        }

        base.OnPointerMoved(e);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        // Pinned tooltips survive the pointer leaving; only unpinned hover state is cleared.
        if (!_activeTooltipPinned)
        {
            _hoverLineNumber = -1;
            HideTooltip();
        }

        base.OnPointerExited(e);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Only a left click on a line with a displayed entry is handled; other clicks pass on
        // unhandled.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            int lineNumber = GetDisplayLineNumberAtPoint(e);
            var entry = EntryAtLine(lineNumber);
            if (entry is not null)
            {
                // State is cleared before EntryClicked fires, so a handler that pins a new tooltip
                // is not undone afterwards.
                _activeTooltipPinned = false;
                HideTooltip();
                SuppressAutoTooltip = true;
                EntryClicked?.Invoke(entry);
                e.Handled = true;
            }
        }

        base.OnPointerPressed(e);
    }
}
