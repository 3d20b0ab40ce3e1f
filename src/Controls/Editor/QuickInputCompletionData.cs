using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;

namespace Peltebex.ProofMate.Controls;

/// <summary>
/// 快捷输入的一项：输入触发字符后按触发词筛选，选中后用内容替换触发字符和已输入的触发词。
/// </summary>
public sealed class QuickInputCompletionData : ICompletionData
{
    private readonly string _content;
    private readonly char _triggerChar;

    public QuickInputCompletionData(string content, string description, char triggerChar, string trigger)
    {
        _content = content;
        _triggerChar = triggerChar;
        Description = description;
        Text = trigger;
    }

    public IImage? Image => null;

    /// <summary>
    /// 列表按触发词筛选
    /// </summary>
    public string Text { get; }

    public object Content => $"{Text}  {_content}";

    public object Description { get; }

    public double Priority => 0;

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        var offset = completionSegment.Offset;
        var length = completionSegment.Length;
        // The popup opens after the trigger character was typed, so that character sits just
        // before the segment and is replaced together with it.
        if (offset > 0 && textArea.Document.GetCharAt(offset - 1) == _triggerChar)
        {
            offset--;
            length++;
        }

        textArea.Document.Replace(offset, length, _content);
    }
}
