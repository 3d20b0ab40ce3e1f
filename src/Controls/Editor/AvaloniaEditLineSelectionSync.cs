using AvaloniaEdit;
using Peltebex.ProofMate.Features.Editor;

namespace Peltebex.ProofMate.Controls;

/// <summary>
/// 让编辑器光标行与图片上选中的文字框保持一致。
/// </summary>
public sealed class AvaloniaEditLineSelectionSync
{
    private readonly TextEditor _editor;
    private readonly EditorViewModel _editorViewModel;
    private int _activeLine;

    public AvaloniaEditLineSelectionSync(TextEditor editor, EditorViewModel editorViewModel)
    {
        _editor = editor;
        _editorViewModel = editorViewModel;
    }

    /// <summary>
    /// 记录光标所在行（光标在编辑器中移动后调用）
    /// </summary>
    public void SetActiveLine(int line)
    {
        _activeLine = line;
    }

    /// <summary>
    /// 在图片上选中一行后把光标移到该行，并回到上次在该行的列
    /// </summary>
    public void SetLine(int line)
    {
        // The caret already on that line, or a line the document does not have, is left alone.
        if (line == _activeLine || line < 1 || line > _editor.Document.LineCount)
        {
            return;
        }

        _activeLine = line;
        // One position change: moving the caret makes the view model store the new column in the
        // selected word, so the stored column is read first.
        var column = Math.Max(1, _editorViewModel.SelectedWord?.CaretIndex ?? 1);
        _editor.TextArea.Caret.Position = new TextViewPosition(line, column);
        _editor.TextArea.Caret.BringCaretToView();
    }
}
