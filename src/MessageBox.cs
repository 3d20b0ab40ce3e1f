/*
 * Modal message boxes built in code and awaited for the clicked button. The Host variants attach
 * to the main window, and the rest to the active window or, failing that, the last one. ShowAsync
 * runs itself on the UI thread when called from elsewhere. ShowCoreAsync builds the window and
 * shows it as a dialog of a visible owner, or on its own otherwise. It completes a task source
 * from the window's Closed event, so both display modes return the same way. Each button stores
 * its result on the window before closing it, and closing any other way leaves None. The layout is
 * a DockPanel: buttons at the bottom, an optional glyph on the left, and the message filling the
 * rest.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Peltebex.ProofMate.Controls.MessageBox;

namespace Peltebex.ProofMate;

/// <summary>
/// 消息框：模态对话窗口，返回用户点击的按钮。*HostAsync 显示在主窗口之上，其余显示在当前最上层窗口之上。
/// </summary>
public static class MessageBox
{
    /// <summary>
    /// 工程压缩包密码。导出写包、打开工程解包、拆分与合并读包用的是同一个值。
    /// </summary>
    public const string PasswordForUnzipping = "校对宝工程";

    /// <summary>
    /// Host variants pass the active main window as owner. If it is null or hidden, the box opens
    /// on its own.
    /// </summary>
    public static Task<MessageBoxResult> ShowErrorHostAsync(string title, string message, MessageBoxButton button = MessageBoxButton.OK)
        => ShowAsync(WindowHelper.GetActiveMainWindow(), message, title, MessageBoxIcon.Error, button);

    public static Task<MessageBoxResult> ShowInfoHostAsync(string title, string message, MessageBoxButton button = MessageBoxButton.OK)
        => ShowAsync(WindowHelper.GetActiveMainWindow(), message, title, MessageBoxIcon.Information, button);

    public static Task<MessageBoxResult> ShowQuestionHostAsync(string title, string message, MessageBoxButton button = MessageBoxButton.YesNo)
        => ShowAsync(WindowHelper.GetActiveMainWindow(), message, title, MessageBoxIcon.Question, button);

    public static Task<MessageBoxResult> ShowWarningHostAsync(string title, string message, MessageBoxButton button = MessageBoxButton.OK)
        => ShowAsync(WindowHelper.GetActiveMainWindow(), message, title, MessageBoxIcon.Warning, button);

    /// <summary>
    /// These attach to whatever window is on top, such as an open dialog.
    /// </summary>
    public static Task<MessageBoxResult> ShowErrorAsync(string title, string message, MessageBoxButton button = MessageBoxButton.OK)
        => ShowAsync(TopWindow(), message, title, MessageBoxIcon.Error, button);

    public static Task<MessageBoxResult> ShowInfoAsync(string title, string message, MessageBoxButton button = MessageBoxButton.OK)
        => ShowAsync(TopWindow(), message, title, MessageBoxIcon.Information, button);

    public static Task<MessageBoxResult> ShowQuestionAsync(string title, string message, MessageBoxButton button = MessageBoxButton.YesNo)
        => ShowAsync(TopWindow(), message, title, MessageBoxIcon.Question, button);

    public static Task<MessageBoxResult> ShowWarningAsync(string title, string message, MessageBoxButton button = MessageBoxButton.OK)
        => ShowAsync(TopWindow(), message, title, MessageBoxIcon.Warning, button);

    public static Task<MessageBoxResult> ShowSuccessAsync(string title, string message, MessageBoxButton button = MessageBoxButton.OK)
        => ShowAsync(TopWindow(), message, title, MessageBoxIcon.Success, button);

    /// <summary>
    /// 显示消息框。owner 可见时为其模态对话框，否则作为独立窗口显示。关闭窗口而未点按钮时返回 None。
    /// 可在任意线程调用。
    /// </summary>
    public static Task<MessageBoxResult> ShowAsync(Window? owner, string message, string title,
        MessageBoxIcon icon = MessageBoxIcon.None, MessageBoxButton button = MessageBoxButton.OKCancel)
    {
        // Already on the UI thread, the window is built directly. Otherwise building is
        // marshalled, and the caller still gets the same result task.
        if (Dispatcher.UIThread.CheckAccess())
            return ShowCoreAsync(owner, message, title, icon, button);
        return Dispatcher.UIThread.InvokeAsync(() => ShowCoreAsync(owner, message, title, icon, button));
    }

    /// <summary>
    /// Falls back to the last window when none is active. If both are null, the box shows without
    /// an owner.
    /// </summary>
    private static Window? TopWindow() => WindowHelper.GetActiveWindow() ?? WindowHelper.GetLastWindow();

    /// <summary>
    /// The result comes from Closed, not from the ShowDialog task, which is discarded. Closing with
    /// the window's close button yields None.
    /// </summary>
    private static Task<MessageBoxResult> ShowCoreAsync(Window? owner, string message, string title, MessageBoxIcon icon, MessageBoxButton button)
    {
        var window = new MessageBoxWindow(message, title, icon, button);
        var completion = new TaskCompletionSource<MessageBoxResult>();
        window.Closed += (_, _) => completion.TrySetResult(window.Result);
        // An owner that exists but is hidden is treated like no owner.
        if (owner is { IsVisible: true })
            _ = window.ShowDialog(owner);
        else
            window.Show();
        return completion.Task;
    }

    /// <summary>
    /// 消息框窗口：图标、文字和按钮行
    /// </summary>
    private sealed class MessageBoxWindow : Window
    {
        /// <summary>
        /// None until a button is clicked, which is what a close without a click reports.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        /// <summary>
        /// The window sizes to its content within 320 to 560 pixels of width and cannot be resized.
        /// </summary>
        public MessageBoxWindow(string message, string title, MessageBoxIcon icon, MessageBoxButton button)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            MinWidth = 320;
            MaxWidth = 560;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            // Buttons appear in the order GetButtons lists them, right-aligned.
            foreach (var (text, result) in GetButtons(button))
            {
                var item = new Button { Content = text, MinWidth = 72, HorizontalContentAlignment = HorizontalAlignment.Center };
                item.Click += (_, _) =>
                {
                    // Result is set before Close, so the Closed handler reads the clicked value.
                    Result = result;
                    Close(result);
                };
                buttons.Children.Add(item);
            }

            // LastChildFill makes the message, added last, take the space the buttons and glyph
            // leave.
            var body = new DockPanel { Margin = new Avalonia.Thickness(20), LastChildFill = true };
            DockPanel.SetDock(buttons, Dock.Bottom);
            buttons.Margin = new Avalonia.Thickness(0, 16, 0, 0);
            body.Children.Add(buttons);

            // An empty glyph, for None or unknown icons, leaves out the icon column entirely.
            var glyph = GetGlyph(icon);
            if (glyph.Length > 0)
            {
                var iconText = new TextBlock { Text = glyph, FontSize = 24, Margin = new Avalonia.Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(iconText, Dock.Left);
                body.Children.Add(iconText);
            }

            body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            Content = body;
        }

        /// <summary>
        /// Unlisted button sets fall back to a single OK button.
        /// </summary>
        private static (string Text, MessageBoxResult Result)[] GetButtons(MessageBoxButton button) => button switch
        {
            MessageBoxButton.OKCancel => [("确定", MessageBoxResult.OK), ("取消", MessageBoxResult.Cancel)],
            MessageBoxButton.YesNo => [("是", MessageBoxResult.Yes), ("否", MessageBoxResult.No)],
            MessageBoxButton.YesNoCancel => [("是", MessageBoxResult.Yes), ("否", MessageBoxResult.No), ("取消", MessageBoxResult.Cancel)],
            _ => [("确定", MessageBoxResult.OK)],
        };

        /// <summary>
        /// Icon kinds with the same meaning share one glyph, and any other value gives none.
        /// </summary>
        private static string GetGlyph(MessageBoxIcon icon) => icon switch
        {
            MessageBoxIcon.Error or MessageBoxIcon.Hand or MessageBoxIcon.Stop => "❌",
            MessageBoxIcon.Warning or MessageBoxIcon.Exclamation => "⚠",
            MessageBoxIcon.Question => "❓",
            MessageBoxIcon.Information or MessageBoxIcon.Asterisk => "ℹ",
            MessageBoxIcon.Success => "✅",
            _ => string.Empty,
        };
    }
}
