/*
 * Gives merge code the file pane, configuration and a flag for whether a PRF project is open, plus
 * asynchronous access to project info, opening a project by path and refreshing the file list.
 */
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Storage.Models;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 合并入工程子模块所需的宿主能力接口。
/// </summary>
public interface IProjectMergeHost
{
    FilePaneViewModel Files { get; }

    AppConfig Config { get; }

    bool IsPrfProjectOpen { get; }

    /// <summary>读取当前打开项目的元信息</summary>
    Task<ProjectInfoRecord?> GetProjectInfoAsync();

    /// <summary>打开指定项目</summary>
    Task OpenProjectAsync(string prfPath);

    /// <summary>合并完成后刷新文件列表</summary>
    Task ReloadFileListAsync();
}
