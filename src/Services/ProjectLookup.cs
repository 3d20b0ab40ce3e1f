using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Peltebex.ProofMate.Services;

/// <summary>查找可承载弹窗的宿主窗口。</summary>
public static class ProjectLookup
{
    /// <summary>
    /// 返回当前可见的主窗口；没有时返回 null，调用方改用轻提示或独立弹窗。
    /// 调用方按宿主标识和窗口查找时都传 null，即取主窗口。
    /// </summary>
    public static Window? FindHostWindow(string? hostId, int? topLevelHashCode)
    {
        var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        return mainWindow is { IsVisible: true } ? mainWindow : null;
    }
}
