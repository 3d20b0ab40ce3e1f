/*
 * Side-by-side compare window for one conflicting page: the current project on the left, the
 * imported package on the right. It follows whichever compare view model is its DataContext. On
 * attach it subscribes to the view model's diff, scroll and hint events and loads the first diff
 * at once. Each diff pushes per-line coloring data and text into the two editors. Scroll requests
 * move both editors. Hint requests are turned into a vertical position from the left editor's
 * layout, and the view model gets it back to place the hint.
 */
using Avalonia.Controls;
using Peltebex.ProofMate.Features.EditHistory;

namespace Peltebex.ProofMate.Features.Project.Merge.Views;

/// <summary>
/// 冲突页对比窗口：左侧当前工程、右侧导入包。Tag 保存 ImageBizId，供合并窗口查找已打开的对比窗口。
/// </summary>
public partial class ProjectMergeCompareView : Window
{
    /// <summary>
    /// One colorizer per editor, registered once in the constructor. Later diffs only swap their
    /// line data.
    /// </summary>
    private readonly EditHistoryLineColorizer _leftColorizer = new();
    private readonly EditHistoryLineColorizer _rightColorizer = new();
    private ProjectMergeCompareViewModel? _viewModel;

    public ProjectMergeCompareView()
    {
        InitializeComponent();
        LeftEditor.TextArea.TextView.LineTransformers.Add(_leftColorizer);
        RightEditor.TextArea.TextView.LineTransformers.Add(_rightColorizer);
        // Re-attaching on every DataContext change keeps exactly one view model subscribed.
        DataContextChanged += (_, _) => AttachViewModel(DataContext as ProjectMergeCompareViewModel);
        // Detaching on close unhooks the events, so a view model that outlives the window stops
        // calling into it.
        Closed += (_, _) => AttachViewModel(null);
    }

    /// <summary>
    /// Handlers on the previous view model are removed before the new one is hooked, so events from
    /// an old view model do nothing here. Passing null only detaches.
    /// </summary>
    private void AttachViewModel(ProjectMergeCompareViewModel? viewModel)
    {
        if (_viewModel is not null)
        {
            _viewModel.DiffChanged -= LoadDiff;
            _viewModel.ScrollToChangeRequested -= ScrollToLine;
            _viewModel.FileSwitchHintRequested -= ShowFileSwitchHint;
        }

        _viewModel = viewModel;
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.DiffChanged += LoadDiff;
        _viewModel.ScrollToChangeRequested += ScrollToLine;
        _viewModel.FileSwitchHintRequested += ShowFileSwitchHint;
        // Loads the current diff immediately, as the DiffChanged event may already have fired.
        LoadDiff();
    }

    private void LoadDiff()
    {
        if (_viewModel is null)
        {
            return;
        }

        // Both sides' coloring data and text are replaced in one pass, so the two editors always
        // show the same diff.
        _leftColorizer.Lines = _viewModel.LeftLines;
        _rightColorizer.Lines = _viewModel.RightLines;
        LeftEditor.Text = _viewModel.LeftDocumentText;
        RightEditor.Text = _viewModel.RightDocumentText;
    }

    /// <summary>
    /// Each editor checks its own line count, since the two sides may differ in length. A line
    /// beyond one side's end still scrolls the other.
    /// </summary>
    private void ScrollToLine(int lineNumber)
    {
        foreach (var editor in new[] { LeftEditor, RightEditor })
        {
            if (lineNumber >= 1 && lineNumber <= editor.Document.LineCount)
            {
                editor.ScrollToLine(lineNumber);
                editor.TextArea.Caret.Line = lineNumber;
            }
        }
    }

    /// <summary>
    /// Both the line's top and the clamp use the left editor's layout.
    /// </summary>
    private void ShowFileSwitchHint(string text, int lineNumber)
    {
        // 提示框放在该行所在的高度，超出可视区时贴到顶部
        var textView = LeftEditor.TextArea.TextView;
        var top = lineNumber >= 1 && lineNumber <= LeftEditor.Document.LineCount
            ? textView.GetVisualTopByDocumentLine(lineNumber) - textView.VerticalOffset
            : 8d;
        // Clamped to between 8 and height minus 32. With a height of 400, a top of 500 becomes 368
        // and -20 becomes 8. Below a height of 40 it is always 8.
        _viewModel?.SetFileSwitchHintDisplay(text, Math.Clamp(top, 8d, Math.Max(8d, textView.Bounds.Height - 32d)));
    }
}
