/*
 * Overload insight window that reports the selected entry of an ErrorOverloadProvider to the
 * OnSelectionChanged callback when the user navigates with Up, Down or F2.
 */
using Avalonia.Input;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Editing;

namespace Peltebex.ProofMate.Controls;

/// <summary>
///     自定义错误提示窗口，用于显示错误缓冲区中的错误列表，并在键盘导航时通知选中项变化。
/// <see cref="Provider" />
/// 需要在出现错误时设置为一个 <see cref="ErrorOverloadProvider" />，否则窗口不会显示任何内容。
/// </summary>
public class ErrorOverloadInsightWindow : OverloadInsightWindow
{
    public System.Action<int> OnSelectionChanged;

    public ErrorOverloadInsightWindow(TextArea textArea) : base(textArea)
    {
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The base window handles the key first, so the index read below already reflects any
        // selection change it made.
        base.OnKeyDown(e);
        // With any other provider, nothing is reported.
        if (Provider is not ErrorOverloadProvider prov) return;
        if (e.Key is Key.Up or Key.Down or Key.F2)
            OnSelectionChanged?.Invoke(prov.SelectedIndex);
    }
}
