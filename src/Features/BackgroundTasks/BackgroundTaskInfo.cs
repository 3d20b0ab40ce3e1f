/*
 * Holds the observable state of one background task (identity, type, status, progress, message,
 * timing) so the UI can bind to it, with CommunityToolkit generating a notifying property for each
 * [ObservableProperty] field. Worker code reports through InitProgress, UpdateProgress,
 * UpdateStatus and UpdateCompletedStatus, which all hand their assignments to the injected
 * dispatcher's Post instead of setting properties on the calling thread. Cancel and Pause both
 * cancel the one shared CancellationTokenSource and differ only in _isPaused. A task stopped that
 * way keeps a cancelled token, so Reset must run before it is started again, for instance through
 * ExecuteFunc.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Abstractions;

namespace Peltebex.ProofMate.Features.BackgroundTasks;

public partial class BackgroundTaskInfo : ObservableObject
{
    private readonly IUiDispatcher _uiDispatcher;
    // 任务 ID
    [ObservableProperty]
    private string _id;

    // 任务名称
    [ObservableProperty]
    private string _name;
    [ObservableProperty]
    private string _folderPath;

    // 任务类型
    [ObservableProperty]
    private BackgroundTaskType _type;

    // 任务状态
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCompleted), nameof(IsFailed), nameof(IsCancelled))]
    private BackgroundTaskStatus _status;
    
    // 当前进度
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressPercentage))]
    private double _progress;

    // 总数（用于批量操作）
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProgressPercentage))]
    private int _total;

    // 当前消息
    [ObservableProperty]
    private string _message;

    // 错误信息
    [ObservableProperty]
    private string? _errorMessage;

    // 开始时间
    [ObservableProperty]
    private DateTime _startTime;

    // 结束时间
    [ObservableProperty]
    private DateTime? _endTime;

    // 取消令牌
    private CancellationTokenSource? _cancellationTokenSource;
    
    /// <summary>
    /// Volatile so a read on another thread sees the latest write without locking; this flag is the
    /// only state here that separates a Pause from a Cancel, since both cancel the same token.
    /// </summary>
    private volatile bool _isPaused = false;
    public bool IsPaused => _isPaused;
    private volatile bool _resumeRequested = false;
    internal void SetResumeRequested(bool v) => _resumeRequested = v;

    public bool ResumeRequested => _resumeRequested;
    
    // 恢复操作
    private Func<BackgroundTaskInfo, Task>? _executeFunc = _ => Task.CompletedTask;
    
    /// <summary>
    /// Progress is divided by Total and capped at 100, e.g. 30 of 120 gives 25 and 150 of 120 gives
    /// 100; with Total at 0 it reads 0 instead of dividing by zero.
    /// </summary>
    public double ProgressPercentage => Total > 0 ? Math.Min(Progress / Total * 100, 100) : 0;
    /// <summary>
    /// Computed on each read: until EndTime is set it measures from StartTime to the current
    /// moment.
    /// </summary>
    public TimeSpan? Duration => EndTime.HasValue 
        ? EndTime.Value - StartTime 
        : DateTime.Now - StartTime;
    public bool HasMessage => !string.IsNullOrEmpty(Message);
    public bool IsCompleted => Status == BackgroundTaskStatus.Completed;
    public bool IsFailed => Status == BackgroundTaskStatus.Failed;
    public bool IsCancelled => Status == BackgroundTaskStatus.Cancelled;

    public BackgroundTaskInfo(IUiDispatcher uiDispatcher)
    {
        // Backing fields are assigned directly here, so no change notifications fire while the
        // object is being built.
        _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
        _id = string.Empty;
        _name = string.Empty;
        _folderPath = string.Empty;
        _status = BackgroundTaskStatus.Pending;
        _message = string.Empty;
        _startTime = DateTime.Now;
        _cancellationTokenSource = new CancellationTokenSource();
    }
    
    
    public CancellationTokenSource? CancellationTokenSource { get=> _cancellationTokenSource; private set => _cancellationTokenSource = value; }
    public Func<BackgroundTaskInfo, Task>? ExecuteFunc { get=> _executeFunc; set => _executeFunc = value; }
    // 重置新的状态
    public void Reset()
    {
        _isPaused = false;
        // A fresh source is needed because a cancelled CancellationTokenSource stays cancelled.
        // Unlike the progress methods, Reset sets properties directly on the calling thread.
        CancellationTokenSource = new CancellationTokenSource();
        Status = BackgroundTaskStatus.Pending;
        Progress = 0;
        Total = 0;
        Message = string.Empty;
        ErrorMessage = null;
        StartTime = DateTime.Now;
        EndTime = null;
    }
    
    // 初始化
    public void InitProgress(int total, string message)
    {
        // Progress, Total and Message change together inside one posted action.
        _uiDispatcher.Post(() =>
        {
            Progress = 0;
            Total = total;
            Message = message;
        });
    }
    
    // 更新进度
    public void UpdateProgress(int current, string message)
    {
        _uiDispatcher.Post(() =>
        {
            Progress = current;
            Message = message;
        });
    }
    public void Cancel()
    {
        // The status change is queued on the dispatcher while the token is cancelled immediately
        // on the calling thread.
        _uiDispatcher.Post(OnCancel);
        
        CancellationTokenSource!.Cancel();
    }
    public void Pause()
    {
        _isPaused = true;
        _uiDispatcher.Post(OnPause);
        CancellationTokenSource!.Cancel();   
    }
    // 更新状态
    public void UpdateStatus(BackgroundTaskStatus status, string? message = null)
    {
        _uiDispatcher.Post(() =>
        {
            Status = status;
            if (!string.IsNullOrEmpty(message))
            {
                Message = message;
            }
            // EndTime is stamped for any status passed in, which stops Duration from growing from
            // then on.
            EndTime = DateTime.Now;
        });
    }
    
    public void UpdateCompletedStatus(string? message = null)
    {
        _uiDispatcher.Post(() =>
        {
            Status = BackgroundTaskStatus.Completed;
            // Progress is set to Total so ProgressPercentage reads 100; with no Total it is set to 100.
            Progress = Total > 0 ? Total : 100;
            if (!string.IsNullOrEmpty(message))
            {
                Message = message;
            }
            EndTime = DateTime.Now;
        });
    }
    
    private void OnCancel()
    {
        Status = BackgroundTaskStatus.Cancelled;
        Message = "任务已取消";
        EndTime = DateTime.Now;
    }
    private void OnPause()
    {
        Status = BackgroundTaskStatus.Paused;
        Message = "任务暂停";
        EndTime = DateTime.Now;
    }
}
