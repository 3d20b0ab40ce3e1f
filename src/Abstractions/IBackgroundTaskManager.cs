/*
 * Contract for the app-wide background task manager: an observable task list for binding, flags
 * summarising task states, and operations that add, cancel, pause and continue tasks by id.
 */
using Peltebex.ProofMate.Features.BackgroundTasks;
using Peltebex.ProofMate.Models;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 应用级后台任务管理接口（供离散模块显式注入）。
/// </summary>
public interface IBackgroundTaskManager
{
    ObservableCollection<BackgroundTaskInfo> TaskList { get; }

    bool HasActiveTasks { get; }

    bool HasPausedTasks { get; }

    bool HasRunningTasks { get; }

    /// <summary>当前正在运行的任务（全局同时最多一个）</summary>
    BackgroundTaskInfo? RunningTask { get; }

    /// <summary>当前处于暂停状态的任务（全局同时最多一个）</summary>
    BackgroundTaskInfo? PausedTask { get; }

    /// <summary>
    /// The execute delegate receives its own BackgroundTaskInfo, so the task body can work with its
    /// own entry; the type defaults to PdfOcr when omitted.
    /// </summary>
    void AddTask(string name, Func<BackgroundTaskInfo, Task> executeFunc,
        BackgroundTaskType type = BackgroundTaskType.PdfOcr);

    void AddPausedTask(string name, Func<BackgroundTaskInfo, Task> executeFunc,
        BackgroundTaskType type, string folderPath, int total = 0);

    Task CancelAllTasksAsync();

    /// <summary>按任务 Id 取消一个任务（含 Paused 状态的任务直接移除）。</summary>
    Task CancelTaskAsync(string taskId);

    Task PauseTaskAsync(string taskId);

    void ContinueTaskAsync(string taskId);
}
