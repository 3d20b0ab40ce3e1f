/*
 * Gives split code the file pane and configuration, a way to refresh the file list afterwards, and
 * directory opening.
 */
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Models;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 项目拆分子模块所需的宿主能力接口。
/// </summary>
public interface IProjectSplitHost
{
    FilePaneViewModel Files { get; }

    AppConfig Config { get; }

    /// <summary>拆分完成后刷新文件列表</summary>
    Task ReloadFileListAsync();

    void OpenDirectory(string path);
}
