/*
 * Exposes the configuration plus the split and merge host contracts that application command code
 * reaches through.
 */
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 应用命令集合 ViewModel 可依赖的宿主能力（替代嵌套类构造函数中的 <c>MainWindowViewModel</c>）。
/// </summary>
public interface IApplicationCommandsHost
{
    AppConfig Config { get; }
    IProjectSplitHost ProjectSplit { get; }
    IProjectMergeHost ProjectMerge { get; }
}
