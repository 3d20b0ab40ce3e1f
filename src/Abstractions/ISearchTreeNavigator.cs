namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 搜索面板文件树键盘导航辅助接口。
/// </summary>
public interface ISearchTreeNavigator
{
    /// <summary>
    /// 模拟向上箭头键导航。
    /// </summary>
    void SimulateArrowUp();

    /// <summary>
    /// 模拟向下箭头键导航。
    /// </summary>
    void SimulateArrowDown();
}
