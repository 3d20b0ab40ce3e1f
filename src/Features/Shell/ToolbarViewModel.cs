/*
 * Toolbar view model. It exposes the host for editing commands and mirrors three background-task
 * properties from the task manager. AttachHost copies the current values and, if the manager
 * raises change notices, re-reads each changed property on the UI thread, since notices may come
 * from other threads.
 */
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.BackgroundTasks;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Shell;

/// <summary>
/// 工具栏：编辑状态来自各功能视图模型，后台任务状态跟随任务管理器
/// </summary>
public partial class ToolbarViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _hasActiveTasks;

    [ObservableProperty]
    private bool _hasRunningTasks;

    [ObservableProperty]
    private BackgroundTaskInfo? _runningTask;

    public IToolbarHost? Host { get; private set; }

    /// <summary>
    /// Call once per host. Each call adds another subscription to the manager.
    /// </summary>
    public void AttachHost(IToolbarHost host, IBackgroundTaskManager taskManager)
    {
        Host = host;
        // Host has a plain private setter, so the notice is raised by hand for bindings.
        OnPropertyChanged(nameof(Host));
        // 先复制当前值，再订阅变化，工具栏立即显示任务状态
        HasActiveTasks = taskManager.HasActiveTasks;
        HasRunningTasks = taskManager.HasRunningTasks;
        RunningTask = taskManager.RunningTask;
        // A manager without change notices leaves the toolbar showing the values copied above.
        if (taskManager is not INotifyPropertyChanged notifier) return;

        // Only the three mirrored properties are handled. The value is read when the posted action
        // runs, so it is the latest one, not the value at the time of the event.
        notifier.PropertyChanged += (_, e) =>
        {
            // 事件可能来自后台线程，投递到 UI 线程后再读取最新值
            if (e.PropertyName == nameof(IBackgroundTaskManager.HasActiveTasks))
                Dispatcher.UIThread.Post(() => HasActiveTasks = taskManager.HasActiveTasks);
            else if (e.PropertyName == nameof(IBackgroundTaskManager.HasRunningTasks))
                Dispatcher.UIThread.Post(() => HasRunningTasks = taskManager.HasRunningTasks);
            else if (e.PropertyName == nameof(IBackgroundTaskManager.RunningTask))
                Dispatcher.UIThread.Post(() => RunningTask = taskManager.RunningTask);
        };
    }
}
