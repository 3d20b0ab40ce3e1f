using Avalonia.Controls;
using Peltebex.ProofMate.Features.Shell;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 承接 <c>MainWindow</c> 在 Loaded/Closed 生命周期里的持久化 UI 状态拉取与保存。
/// </summary>
public interface IMainWindowUiBootstrapper
{
    /// <summary>
    /// Restores saved UI state once the window has loaded.
    /// </summary>
    Task OnWindowLoadedAsync(Window window, MainWindowViewModel vm);

    /// <summary>
    /// Saves UI state when the window closes.
    /// </summary>
    void OnWindowClosed();
}
