/*
 * Window showing an edit-history diff in an AvaloniaEdit editor. Reload pushes the view model's
 * Lines and ChangeEntries into a line margin and two line colorizers, and runs on each DiffChanged
 * and whenever the DataContext changes. Choosing a change in the list, or clicking one in the
 * margin, highlights it and scrolls to its line. Picking a compare mode writes it back to the view
 * model, and theme switches reapply the palette to all three helpers.
 */
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Peltebex.ProofMate.Features.EditHistory.Views;

/// <summary>
/// 编辑历史窗口：左侧列出保存记录，右侧显示比较后的文本，插入与删除的片段着色，
/// 行边栏显示编辑者和时间。
/// </summary>
public partial class EditHistoryWindow : Window
{
    private readonly EditHistoryLineMargin _margin = new();
    private readonly EditHistoryLineColorizer _colorizer = new();
    private readonly SegmentColorizer _segmentColorizer = new();
    private EditHistoryWindowViewModel? _viewModel;

    public EditHistoryWindow()
    {
        InitializeComponent();
        // Inserted at index 0 so the history margin sits leftmost, before the editor's other left
        // margins.
        Editor.TextArea.LeftMargins.Insert(0, _margin);
        // The segment colorizer is added first, so the line colorizer runs after it on each line.
        Editor.TextArea.TextView.LineTransformers.Add(_segmentColorizer);
        Editor.TextArea.TextView.LineTransformers.Add(_colorizer);
        _margin.EntryClicked += OnEntryClicked;
        ChangeList.SelectionChanged += (_, _) => OnChangeSelected();
        CompareModeBox.SelectionChanged += (_, _) => OnCompareModeChanged();
        ShowAllButton.Click += (_, _) => _viewModel?.ResetRevisionSelection();
        ActualThemeVariantChanged += (_, _) => ApplyPalette();
        // Applied once here too, so colours are set before any theme change occurs.
        ApplyPalette();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Unhooks the previous view model so a replaced one can no longer trigger Reload.
        if (_viewModel != null)
            _viewModel.DiffChanged -= Reload;

        _viewModel = DataContext as EditHistoryWindowViewModel;
        if (_viewModel != null)
        {
            _viewModel.DiffChanged += Reload;
            // The enum value is used directly as the combo box index, so the box items must follow
            // the enum order.
            CompareModeBox.SelectedIndex = (int)_viewModel.CompareMode;
        }

        // Runs even when the new DataContext is not a history view model; Reload then returns
        // without touching the editor.
        Reload();
        base.OnDataContextChanged(e);
    }

    private void Reload()
    {
        if (_viewModel is null)
            return;

        // All three share one Lines list, indexed by 0-based editor line.
        _margin.Lines = _colorizer.Lines = _segmentColorizer.Lines = _viewModel.Lines;
        _margin.ChangeEntries = _viewModel.ChangeEntries;
        // A new diff clears any highlighted entry.
        _margin.ActiveEntry = _colorizer.ActiveEntry = null;
        // Text is replaced before RefreshLayout and Redraw so both work on the new document.
        Editor.Text = _viewModel.DocumentText;
        _margin.RefreshLayout();
        Editor.TextArea.TextView.Redraw();

        // 定位到第一处改动。
        var firstChanged = _viewModel.Lines.ToList().FindIndex(static l => l.IsChanged);
        if (firstChanged >= 0)
            Editor.ScrollToLine(firstChanged + 1);
    }

    private void OnCompareModeChanged()
    {
        // SelectedIndex is -1 when nothing is selected, which is ignored.
        if (_viewModel is null || CompareModeBox.SelectedIndex < 0)
            return;

        _viewModel.CompareMode = (EditHistoryCompareMode)CompareModeBox.SelectedIndex;
    }

    private void OnChangeSelected()
    {
        if (_viewModel is null || ChangeList.SelectedItem is not EditHistoryChangeEntry entry)
            return;

        // Entries with a positive RevisionSeq belong to a save, so selecting one narrows the body
        // to that save through SelectRevision; other entries are only highlighted in place.
        _viewModel.UpdateActiveChangeDetail(ChangeList.SelectedIndex, entry, _viewModel.SidebarChangeEntries.Count);
        // 选中一次保存时，正文只显示这次保存所改的内容。
        if (entry.RevisionSeq > 0)
        {
            _viewModel.SelectRevision(entry.EntryIndex);
            return;
        }

        ShowEntry(entry);
    }

    private void OnEntryClicked(EditHistoryChangeEntry entry)
    {
        if (_viewModel is null)
            return;

        // An entry missing from ChangeEntries yields -1, clamped to 0 for the detail text.
        var index = _viewModel.ChangeEntries.ToList().IndexOf(entry);
        _viewModel.UpdateActiveChangeDetail(Math.Max(index, 0), entry);
        ShowEntry(entry);
    }

    private void ShowEntry(EditHistoryChangeEntry entry)
    {
        _margin.ActiveEntry = _colorizer.ActiveEntry = entry;
        _margin.RefreshLayout();
        Editor.TextArea.TextView.Redraw();
        // Lines outside the current document are not scrolled to.
        if (entry.DisplayLineNumber > 0 && entry.DisplayLineNumber <= Editor.Document.LineCount)
            Editor.ScrollToLine(entry.DisplayLineNumber);
    }

    private void ApplyPalette()
    {
        // The same palette goes to the margin and both colorizers, then the view redraws to show
        // it.
        var palette = EditHistoryPalette.ForTheme(ActualThemeVariant);
        _margin.ApplyPalette(palette);
        _colorizer.ApplyPalette(palette);
        _segmentColorizer.Palette = palette;
        Editor.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// 按行的差异片段着色：插入为绿色底，删除为红色底加删除线。
    /// </summary>
    private sealed class SegmentColorizer : DocumentColorizingTransformer
    {
        public IReadOnlyList<EditHistoryLineInfo> Lines { get; set; } = [];

        public EditHistoryPalette Palette { get; set; } = EditHistoryPalette.ForTheme(Avalonia.Styling.ThemeVariant.Light);

        protected override void ColorizeLine(DocumentLine line)
        {
            // Lines beyond Lines.Count get no colour, so a document longer than the line list is
            // still drawn.
            if (line.LineNumber > Lines.Count)
                return;

            var info = Lines[line.LineNumber - 1];
            if (!info.IsChanged)
                return;

            // 整行插入或删除而没有片段时，整行按行类型着色。
            IReadOnlyList<EditHistoryDiffSegment> segments = info.Segments.Count > 0
                ? info.Segments
                : EditHistoryDiffSegment.FromText(info.Text)
                    .Select(s => new EditHistoryDiffSegment { Kind = info.LineKind == EditHistoryChangeKind.Delete ? EditHistoryDiffSegmentKind.Delete : EditHistoryDiffSegmentKind.Insert, Text = s.Text })
                    .ToList();

            // Segments are laid end to end from the line start, each moving offset forward by its
            // text length clamped to the line end; on a line at offset 10, Equal "ab" then Insert
            // "cd" colours offsets 12 to 14.
            var offset = line.Offset;
            foreach (var segment in segments)
            {
                var end = Math.Min(offset + segment.Text.Length, line.EndOffset);
                // Equal segments and zero-width ranges only advance the offset.
                if (segment.Kind != EditHistoryDiffSegmentKind.Equal && end > offset)
                {
                    var delete = segment.Kind == EditHistoryDiffSegmentKind.Delete;
                    ChangeLinePart(offset, end, element =>
                    {
                        element.TextRunProperties.SetBackgroundBrush(delete ? Palette.DeleteBrush : Palette.InsertBrush);
                        if (delete)
                            element.TextRunProperties.SetTextDecorations(TextDecorations.Strikethrough);
                    });
                }

                offset = end;
            }
        }
    }
}
