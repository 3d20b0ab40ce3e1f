/*
 * Gives dependent types a narrow view of the shell: read access to the file pane, configuration
 * and current project name, two asynchronous session operations, a way to open a directory, and
 * the command objects that menu items bind to.
 */
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Models;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 右侧 Shell 可变状态接口（供窗口配置 / 构图等类型依赖），替代对 <c>MainWindowViewModel</c> 的强引用。
/// </summary>
public interface IAppShellHost
{
    FilePaneViewModel Files { get; }
    AppConfig Config { get; }
    string CurrentProjectName { get; }

    Task ShowLoginAsync();
    Task CloseProjectSessionAsync();

    void OpenDirectory(string path);

    /// <summary>
    /// Each command is exposed as a plain ICommand, so callers can bind or execute it without
    /// knowing which view model owns it.
    /// </summary>
    ICommand OpenHisDataFolderCommand { get; }
    ICommand OpenNewFolderCommand { get; }
    ICommand OpenNewImageCommand { get; }
    ICommand OpenNewPdfCommand { get; }
    ICommand OpenReviewZipFileCommand { get; }
    ICommand OpenProjectZipFileCommand { get; }
    ICommand ShowUserInfoCommand { get; }
    ICommand ExportTextCommand { get; }
    ICommand ExportSingleTextCommand { get; }
    ICommand ExportWordCommand { get; }
    ICommand ExportReviewDataCommand { get; }
    ICommand ExportProjectDataCommand { get; }
    ICommand SplitProjectCommand { get; }
    ICommand MergeProjectCommand { get; }
    ICommand ShowTaskDetailCommand { get; }
    ICommand OpenSettingsCommand { get; }
    ICommand CheckUpdateCommand { get; }
    ICommand BuyCommand { get; }
}
