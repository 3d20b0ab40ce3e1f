namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 用于 ViewModel 层请求应用退出和重启。
/// </summary>
public interface IAppShutdownService
{
    /// <summary>
    /// 请求退出应用并使用安装脚本重启
    /// </summary>
    void RequestUpdateRestart();
}
