using AvaloniaEdit;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Controls;

/// <summary>
/// 通过 AvaloniaEdit 编辑器读取文档行、移动光标和选择文字。行号从 1 开始。
/// </summary>
public sealed class AvaloniaEditDocumentAccessor : IDocumentLineAccessor
{
    private readonly TextEditor _editor;

    public AvaloniaEditDocumentAccessor(TextEditor editor)
    {
        _editor = editor;
    }

    public int GetLineCount() => _editor.Document.LineCount;

    public int GetLineNumberByOffset(int offset) => _editor.Document.GetLineByOffset(offset).LineNumber;

    public int GetLineOffset(int lineNumber) => _editor.Document.GetLineByNumber(lineNumber).Offset;

    public string GetLineText(int lineNumber) => _editor.Document.GetText(_editor.Document.GetLineByNumber(lineNumber));

    public string GetDocumentText() => _editor.Document.Text;

    public int GetDocumentTextLength() => _editor.Document.TextLength;

    /// <summary>
    /// 光标所在行
    /// </summary>
    public int GetLine() => _editor.TextArea.Caret.Line;

    /// <summary>
    /// 光标所在列
    /// </summary>
    public int GetColumn() => _editor.TextArea.Caret.Column;

    public string GetSelectionText() => _editor.SelectedText;

    /// <summary>
    /// 文件加载后光标回到第一行行首并获得焦点
    /// </summary>
    public void DefaultFocus()
    {
        _editor.TextArea.Caret.Offset = 0;
        _editor.TextArea.Caret.BringCaretToView();
        _editor.TextArea.Focus();
    }

    public void MoveCaretUp()
    {
        // The first line has no line above it, so the caret stays where it is.
        if (_editor.TextArea.Caret.Line > 1)
        {
            _editor.TextArea.Caret.Line--;
            _editor.TextArea.Caret.BringCaretToView();
        }
    }

    public void MoveCaretDown()
    {
        if (_editor.TextArea.Caret.Line < _editor.Document.LineCount)
        {
            _editor.TextArea.Caret.Line++;
            _editor.TextArea.Caret.BringCaretToView();
        }
    }

    /// <summary>
    /// 重新绘制一行，使行背景和边栏读取最新的文档状态
    /// </summary>
    public void Redraw(int line)
    {
        if (line < 1 || line > _editor.Document.LineCount)
        {
            return;
        }

        _editor.TextArea.TextView.Redraw(_editor.Document.GetLineByNumber(line));
    }

    public void SearchPanelFindNext() => _editor.SearchPanel.FindNext();

    public void SearchPanelFindPrevious() => _editor.SearchPanel.FindPrevious();

    public void SelectAllMouse()
    {
        _editor.TextArea.Focus();
        _editor.SelectAll();
    }

    /// <summary>
    /// 从第 line 行的 start 位置起选中 length 个字符；选区可以越过行尾延伸到后面的行。
    /// </summary>
    public void SelectTextWithCrossLine(int line, int start, int length)
    {
        var document = _editor.Document;
        if (line < 1 || line > document.LineCount)
        {
            return;
        }

        // A start or length past the document end is cut back to the end instead of throwing.
        var offset = Math.Min(document.GetLineByNumber(line).Offset + Math.Max(start, 0), document.TextLength);
        length = Math.Clamp(length, 0, document.TextLength - offset);
        _editor.Select(offset, length);
        _editor.TextArea.Caret.Offset = offset + length;
        _editor.TextArea.Caret.BringCaretToView();
    }
}
