/*
 * Queues background jobs, runs their bodies one at a time behind a single-slot semaphore, and
 * exposes the job list and derived flags to the UI. AddTask creates a Pending entry and starts
 * ExecuteTaskAsync at once. That method waits for the slot, marks the entry Running through the UI
 * dispatcher, awaits the job function and maps its outcome to Completed, Paused, Cancelled or
 * Failed. The Task of each started job is kept by id so cancel and pause calls can await it.
 * Entries added with AddPausedTask only run once ContinueTaskAsync restarts them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.BackgroundTasks;
using Peltebex.ProofMate.Features.BackgroundTasks.Views;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Services;

public partial class BackgroundTaskManager : ObservableObject, IBackgroundTaskManager
{
    /// <summary>
    /// With one slot, only one job body runs at a time; other started jobs wait in WaitAsync and
    /// stay Pending.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IDialogService _dialogService;
    [ObservableProperty] private ObservableCollection<BackgroundTaskInfo> _taskList;
    /// <summary>
    /// Maps a task id to the ExecuteTaskAsync task, from the moment it is started (even while still
    /// waiting for the slot) until it ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _runningTasks;

    public BackgroundTaskManager(IUiDispatcher uiDispatcher, IDialogService dialogs)
    {
        _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
        _dialogService = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _taskList = new ObservableCollection<BackgroundTaskInfo>();
        _runningTasks = new ConcurrentDictionary<string, Task>();
    }

    /// <summary>
    /// Counts Pending entries too, while HasRunningTasks reads the dictionary instead, so it is
    /// also true for jobs still waiting for the slot.
    /// </summary>
    public bool HasActiveTasks =>
        TaskList.Any(t => t.Status is BackgroundTaskStatus.Running or BackgroundTaskStatus.Pending);

    public bool HasPausedTasks => TaskList.Any(t => t.Status == BackgroundTaskStatus.Paused);

    public bool HasRunningTasks => _runningTasks.Any();

    public BackgroundTaskInfo? RunningTask => TaskList.FirstOrDefault(t => t.Status == BackgroundTaskStatus.Running);

    public BackgroundTaskInfo? PausedTask => TaskList.FirstOrDefault(t => t.Status == BackgroundTaskStatus.Paused);

    /// Adds a new background task to the queue and starts executing it asynchronously.
    public void AddTask(
        string name,
        Func<BackgroundTaskInfo, Task> executeFunc,
        BackgroundTaskType type = BackgroundTaskType.PdfOcr)
    {
        // A fresh GUID keeps ids unique, which both the dictionary and the command lookups by id
        // depend on.
        var taskId = Guid.NewGuid().ToString();
        var taskInfo = new BackgroundTaskInfo(_uiDispatcher)
        {
            Id = taskId,
            Name = name,
            Type = type,
            Status = BackgroundTaskStatus.Pending,
            StartTime = DateTime.Now,
            ExecuteFunc = executeFunc
        };

        // Subscribing before the job starts ensures every status change of this entry refreshes
        // the derived properties.
        taskInfo.PropertyChanged += OnPropertyChanged;

        TaskList.Add(taskInfo);
        // The returned task is not awaited, so AddTask returns while the job waits for the slot or
        // runs.
        TrackRunningTask(taskId, ExecuteTaskAsync(taskInfo));

        // Raised at once because the new Pending entry already makes HasActiveTasks true.
        OnPropertyChanged();
    }


    /// Adds a task in paused state for adopting an unfinished run from disk.
    public void AddPausedTask(
        string name,
        Func<BackgroundTaskInfo, Task> executeFunc,
        BackgroundTaskType type,
        string folderPath,
        int total = 0)
    {
        // No execution is started here; the entry keeps ExecuteFunc and waits for
        // ContinueTaskAsync.
        var taskId = Guid.NewGuid().ToString();
        var taskInfo = new BackgroundTaskInfo(_uiDispatcher)
        {
            Id = taskId,
            Name = name,
            Type = type,
            FolderPath = folderPath ?? string.Empty,
            Status = BackgroundTaskStatus.Paused,
            Message = LocSystem.BackgroundTask_Paused,
            Total = total,
            StartTime = DateTime.Now,
            EndTime = DateTime.Now,
            ExecuteFunc = executeFunc
        };

        taskInfo.PropertyChanged += OnPropertyChanged;
        TaskList.Add(taskInfo);
        OnPropertyChanged();
    }

    // 任务执行逻辑（直接调用用户函数）
    private async Task ExecuteTaskAsync(BackgroundTaskInfo taskInfo)
    {
        // Because of ConfigureAwait(false) the rest may run on a pool thread, which is why
        // UI-bound updates are posted through the dispatcher.
        await _semaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // 开始执行时将状态设为运行中
            _uiDispatcher.Post(() =>
            {
                // This is queued, not run inline, so the job function can start before Status
                // reads Running.
                taskInfo.Status = BackgroundTaskStatus.Running;
                OnPropertyChanged();
            });

            try
            {
                // The job receives its own entry so it can report progress and observe its
                // CancellationTokenSource.
                await taskInfo.ExecuteFunc(taskInfo).ConfigureAwait(false);

                // A job that returns normally after cancellation was requested is not counted as
                // completed; IsPaused then tells a pause from a cancel.
                if (!taskInfo.CancellationTokenSource.IsCancellationRequested)
                {
                    _uiDispatcher.Post(() =>
                    {
                        // Progress is set to Total on completion (100 with no Total) so the bar is
                        // full even if the job never reported its last step.
                        taskInfo.Progress = taskInfo.Total > 0 ? taskInfo.Total : 100;
                        taskInfo.UpdateStatus(BackgroundTaskStatus.Completed);
                    });
                }
                else if (taskInfo.IsPaused)
                {
                    taskInfo.UpdateStatus(BackgroundTaskStatus.Paused, LocSystem.BackgroundTask_Paused);
                }
                else
                {
                    taskInfo.UpdateStatus(BackgroundTaskStatus.Cancelled, LocSystem.BackgroundTask_Cancelled);
                }
            }
            catch (AlreadyCompletedException)
            {
                // Treated as a success; unlike the normal path, Progress is not filled to Total
                // here.
                taskInfo.UpdateStatus(BackgroundTaskStatus.Completed);
            }
            catch (OperationCanceledException)
            {
                // A job that throws on its token ends the same way as one that returns after the
                // request: Paused if it was paused, otherwise Cancelled.
                taskInfo.UpdateStatus(
                    taskInfo.IsPaused ? BackgroundTaskStatus.Paused : BackgroundTaskStatus.Cancelled);
            }
            catch (Exception ex)
            {
                ex.Error();
                // The exception message becomes the entry's message shown with the Failed state.
                taskInfo.UpdateStatus(BackgroundTaskStatus.Failed, ex.Message);
            }
        }
        finally
        {
            // Runs on every outcome, so the slot is always released and the next waiting job can
            // proceed.
            _runningTasks.TryRemove(taskInfo.Id, out _);
            _semaphore.Release();
            OnPropertyChanged();
        }
    }

    // 取消所有任务
    public async Task CancelAllTasksAsync()
    {
        // 向所有任务发送取消信号
        foreach (var taskInfo in TaskList) taskInfo.Cancel();

        // 等待所有任务结束（已取消的任务会很快结束）
        await Task.WhenAll(_runningTasks.Values);
    }

    // 取消单个任务
    public async Task CancelTaskAsync(string taskId)
    {
        // An empty or null id cancels every entry and waits for all started tasks; a matching id
        // waits only for that task; an unknown id cancels nothing but still waits for all started
        // tasks.
        foreach (var taskInfo in TaskList)
            if (string.IsNullOrEmpty(taskId))
            {
                taskInfo.Cancel();
            }
            else if (taskInfo.Id == taskId)
            {
                taskInfo.Cancel();
                // If that job is still waiting for the slot, this await lasts until it gets the
                // slot and ends.
                if (_runningTasks.TryGetValue(taskId, out var task)) await task;
                return;
            }
        
        await Task.WhenAll(_runningTasks.Values);
    }

    public void ContinueTaskAsync(string taskId)
    {
        if (string.IsNullOrEmpty(taskId))
        {
            return;
        }

        var taskInfo = TaskList.FirstOrDefault(t => t.Id == taskId);
        // Only Paused or Cancelled entries can restart; Completed, Failed, Pending and Running
        // entries are left alone.
        if (taskInfo == null ||
            taskInfo.Status is not (BackgroundTaskStatus.Paused or BackgroundTaskStatus.Cancelled))
        {
            return;
        }

        // The flag is true only when resuming from Paused, not from Cancelled.
        var userInitiated = taskInfo.Status == BackgroundTaskStatus.Paused;
        taskInfo.SetResumeRequested(userInitiated);

        _uiDispatcher.Post(() =>
        {
            // Reset runs later on the UI thread, while the new execution below starts immediately.
            taskInfo.Reset();
            OnPropertyChanged();
        });
        // The same id is reused, so the new task replaces the old dictionary entry.
        TrackRunningTask(taskInfo.Id, ExecuteTaskAsync(taskInfo));
        OnPropertyChanged();
    }

    /// <summary>
    /// A job that ends before it is stored here (free semaphore, no await) has already run its
    /// finally, so the entry is removed again once the task ends, unless a rerun replaced it.
    /// </summary>
    private void TrackRunningTask(string taskId, Task task)
    {
        // The indexer overwrites any earlier task stored under the same id.
        _runningTasks[taskId] = task;
        task.ContinueWith(t =>
        {
            // Removing the key-value pair deletes the entry only if it still holds this task, so a
            // later rerun's entry survives.
            _runningTasks.TryRemove(new KeyValuePair<string, Task>(taskId, t));
            _uiDispatcher.Post(OnPropertyChanged);
        }, TaskScheduler.Default);
    }
    
    // 暂停任务
    public async Task PauseTaskAsync(string taskId)
    {
        // Follows the same id rules as CancelTaskAsync, but pauses instead of cancelling.
        foreach (var taskInfo in TaskList)
            if (string.IsNullOrEmpty(taskId))
            {
                taskInfo.Pause();
            }
            else if (taskInfo.Id == taskId)
            {
                taskInfo.Pause();
                // 等待单个任务暂停完成
                if (_runningTasks.TryGetValue(taskId, out var task)) await task;
                return;
            }

        // 等待所有任务结束（已暂停的任务会很快结束）
        await Task.WhenAll(_runningTasks.Values);
    }

    // 取消任务
    [RelayCommand]
    private Task CancelTask(string? taskId)
    {
        // A null id reaches CancelTaskAsync, where it means every task.
        return CancelTaskAsync(taskId!);
    }

    // 暂停任务
    [RelayCommand]
    private Task PauseTask(string taskId)
    {
        return PauseTaskAsync(taskId);
    }

    // 继续任务
    [RelayCommand]
    private void ContinueTask(string? taskId)
    {
        // A null id makes ContinueTaskAsync return without doing anything.
        ContinueTaskAsync(taskId!);
    }

    [RelayCommand]
    private void DeleteTask(string? taskId)
    {
        // Clearing happens on the calling thread; the single-entry removal below is posted to the
        // UI thread instead.
        if (string.IsNullOrEmpty(taskId))
        {
            TaskList.Clear();
        }

        var taskInfo = TaskList.FirstOrDefault(t => t.Id == taskId);
        if (taskInfo != null)
        {
            _uiDispatcher.Post(() => { TaskList.Remove(taskInfo); });
        }
    }

    [RelayCommand]
    private void Open(string? taskId)
    {
        var taskInfo = TaskList.FirstOrDefault(t => t.Id == taskId);
        // The message carries the entry's FolderPath, which AddPausedTask sets and AddTask leaves
        // unset.
        if (taskInfo != null) WeakReferenceMessenger.Default.Send(new MvvmMessage(1, taskInfo.FolderPath));
    }

    /// <summary>
    /// Only status-related names pass, so frequent changes such as Progress do not refresh the
    /// derived properties.
    /// </summary>
    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        //多个任务并发的时候不断通知 HasActiveTasks , HasRunningTasks 属性变更导致ui卡死，放到通知ui线程处理
        if (e.PropertyName != nameof(BackgroundTaskInfo.Status)
            && e.PropertyName != nameof(BackgroundTaskInfo.IsCompleted)
            && e.PropertyName != nameof(BackgroundTaskInfo.IsFailed)
            && e.PropertyName != nameof(BackgroundTaskInfo.IsCancelled)) return;
        // Posted because entries can change on worker threads, and bindings must be notified on
        // the UI thread.
        _uiDispatcher.Post(OnPropertyChanged);
    }

    /// <summary>
    /// These properties are computed on each read, so raising their change events is the only way
    /// bindings pick up new values.
    /// </summary>
    private void OnPropertyChanged()
    {
        OnPropertyChanged(nameof(HasActiveTasks));
        OnPropertyChanged(nameof(HasRunningTasks));
        OnPropertyChanged(nameof(HasPausedTasks));
        OnPropertyChanged(nameof(RunningTask));
        OnPropertyChanged(nameof(PausedTask));
    }


    [RelayCommand]
    private void Close()
    {
        // Closes the window that hosts the task list view.
        _dialogService.CloseByWindow<BackTaskView>();
    }
}
