/*
 * Gives folder-browsing code the shell, file pane, configuration, and operations for opening
 * folders, confirming a project switch and creating a paused remaining-OCR task.
 */
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Models;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 文件夹浏览（Folder）所需的宿主能力接口。
/// </summary>
public interface IProjectFolderHost
{
    AppShellViewModel Shell { get; }

    FilePaneViewModel Files { get; }

    AppConfig Config { get; }

    Task OpenDataFolder();

    Task<bool> ConfirmSwitchProjectAsync();

    Task TryCreatePausedRemainingOcrTaskIfAnyAsync();

    void OpenDirectory(string path);
}
