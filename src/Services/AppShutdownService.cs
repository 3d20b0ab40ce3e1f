/*
 * Shuts the desktop app down when an update restart is requested; nothing here starts the app
 * again.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Peltebex.ProofMate.Abstractions;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 应用更新后退出程序，由安装包完成重启
/// </summary>
public sealed class AppShutdownService : IAppShutdownService
{
    public void RequestUpdateRestart()
    {
        // With no running application, or a lifetime that is not classic desktop, the request does
        // nothing.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }
}
