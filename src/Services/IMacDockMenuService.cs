using Avalonia.Controls;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// macOS Dock menu binding; does nothing on other platforms.
/// </summary>
public interface IMacDockMenuService
{
    /// <summary>
    /// 挂接拥有者窗口 (主 MainWindow / 独立 IndependentToolWindow) 的 WeakReference，
    /// 仅在 macOS 生效。
    /// </summary>
    void Attach(Window owner);

    /// <summary>
    /// 主动断开 Dock 菜单与拥有者窗口的 WeakReference，释放对窗口 VM 图的引用。
    /// </summary>
    void Detach();
}
