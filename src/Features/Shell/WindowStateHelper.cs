using Avalonia.Controls;

namespace Peltebex.ProofMate.Features.Shell;

/// <summary>
/// 全屏切换时窗口状态的判断
/// </summary>
public static class WindowStateHelper
{
    /// <summary>
    /// 全屏窗口被直接最小化时（macOS 全屏后无法正常最小化），应退回全屏前的状态
    /// </summary>
    public static bool detectionState(WindowState current, WindowState last, WindowState preFullScreen)
        => current == WindowState.Minimized && last == WindowState.FullScreen;

    /// <summary>
    /// 全屏 ↔ 全屏前的状态
    /// </summary>
    public static WindowState toggleState(WindowState current, WindowState preFullScreen)
        => current == WindowState.FullScreen ? preFullScreen : WindowState.FullScreen;
}
