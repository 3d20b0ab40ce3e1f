using Peltebex.ProofMate.Features.Shell;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 装配主窗口 ViewModel 上“跨子模块”的回调和事件连线（搜索预览、校对链路、OCR 互斥防护等）。
/// </summary>
public interface IMainWindowComposition
{
    /// <summary>
    /// Connects cross-module callbacks and events on the main view model.
    /// </summary>
    void Wire(MainWindowViewModel main);
}
