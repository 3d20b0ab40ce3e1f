// Stand-in for the unserved package Irihi.Ursa (WindowToastManager): only the members ProofMate
// calls. Toasts are shown with Avalonia's own WindowNotificationManager over the window.
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;

namespace Peltebex.ProofMate.Controls.Toast;

public class WindowToastManager : WindowNotificationManager
{
    public WindowToastManager(TopLevel? host) : base(host)
    {
    }

    // Uses the Fluent theme's template of WindowNotificationManager.
    protected override Type StyleKeyOverride => typeof(WindowNotificationManager);

    public void ShowError(string content) => Show(new Notification(null, content, NotificationType.Error));

    public void ShowSuccess(string content) => Show(new Notification(null, content, NotificationType.Success));

    public void ShowWarning(string content) => Show(new Notification(null, content, NotificationType.Warning));

    /// <summary>
    /// Takes the toast layer off the window.
    /// </summary>
    public void Uninstall()
    {
        if (this.GetVisualParent() is AdornerLayer layer)
        {
            layer.Children.Remove(this);
        }
    }
}
