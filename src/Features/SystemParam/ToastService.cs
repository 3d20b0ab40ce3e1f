/*
 * Shows toast messages in the main window. Attach installs a manager on the top level with at most
 * five toasts. Detach uninstalls it. Every Show call is posted to the UI thread and checks for the
 * manager when it runs, so calls before Attach or after Detach show nothing, and any thread may
 * call.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls.Toast;

namespace Peltebex.ProofMate.Features.SystemParam;

/// <summary>
/// 主窗口上的消息提示；窗口加载后挂接
/// </summary>
public sealed class ToastService : IToastService
{
    /// <summary>
    /// Replaced by every Attach, and null when detached.
    /// </summary>
    private WindowToastManager? _manager;

    /// <summary>
    /// With five toasts already on screen, the manager limits how many show at once.
    /// </summary>
    public void Attach(TopLevel topLevel) => _manager = new WindowToastManager(topLevel) { MaxItems = 5 };

    /// <summary>
    /// Uninstalls from the window first, then drops the reference so later posts are skipped.
    /// </summary>
    public void Detach()
    {
        _manager?.Uninstall();
        _manager = null;
    }

    /// <summary>
    /// Plain information toasts use an untitled notification.
    /// </summary>
    public void ShowInfo(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true,
        Action? onClick = null, Action? onClose = null, string[]? classes = null)
        => Show(m => m.Show(new Avalonia.Controls.Notifications.Notification(null, content)));

    public void ShowSuccess(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true,
        Action? onClick = null, Action? onClose = null, string[]? classes = null)
        => Show(m => m.ShowSuccess(content));

    public void ShowWarning(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true,
        Action? onClick = null, Action? onClose = null, string[]? classes = null)
        => Show(m => m.ShowWarning(content));

    public void ShowError(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true,
        Action? onClick = null, Action? onClose = null, string[]? classes = null)
        => Show(m => m.ShowError(content));

    /// <summary>
    /// The manager is read inside the posted action, so a Detach that runs before it drops the
    /// message.
    /// </summary>
    private void Show(Action<WindowToastManager> show)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_manager != null) show(_manager);
        });
    }
}
