/*
 * Holds one background task's observable state (identity, status, progress, message and timing)
 * for UI binding. Each mutating method queues its property writes onto the Avalonia UI thread with
 * Dispatcher.UIThread.Post, so worker code can call it from any thread while the writes happen
 * later on the UI thread. ProgressPercentage is derived from Progress and Total, and Duration from
 * StartTime and EndTime. Cancel records the cancelled state and also signals the token source that
 * running work observes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Peltebex.ProofMate.Models;
using Avalonia.Threading;

namespace Peltebex.ProofMate.ViewModels
{
    public partial class BackgroundTaskInfo : ObservableObject
    {
        // 任务属性
        [ObservableProperty]
        private string _id = string.Empty;

        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _folderPath = string.Empty;

        [ObservableProperty]
        private BackgroundTaskType _type;

        [ObservableProperty]
        private BackgroundTaskStatus _status = BackgroundTaskStatus.Pending;

        /// <summary>
        /// Changes to Progress and Total both raise ProgressPercentage; for example Progress 3 of
        /// Total 12 gives 25, and Total 0 gives 0 instead of dividing by zero.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(ProgressPercentage))]
        [ObservableProperty]
        private double _progress;

        [NotifyPropertyChangedFor(nameof(ProgressPercentage))]
        [ObservableProperty]
        private int _total;

        [ObservableProperty]
        private string _message = string.Empty;

        [ObservableProperty]
        private string _errorMessage;

        /// <summary>
        /// StartTime defaults to construction time, and until EndTime is set Duration keeps
        /// measuring against the current time; Duration itself raises no change notification.
        /// </summary>
        [ObservableProperty]
        private DateTime _startTime = DateTime.Now;

        [ObservableProperty]
        private DateTime? _endTime;

        // 取消令牌
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// 获取取消令牌
        /// </summary>
        public CancellationTokenSource CancellationTokenSource => _cancellationTokenSource;

        /// <summary>
        /// 计算进度百分比
        /// </summary>
        public double ProgressPercentage => Total > 0 ? Progress / Total * 100 : 0;

        /// <summary>
        /// 执行函数
        /// </summary>
        public Func<BackgroundTaskInfo, Task> ExecuteFunc { get; set; }

        /// <summary>
        /// 持续时间
        /// </summary>
        public TimeSpan? Duration => EndTime.HasValue ? EndTime.Value - StartTime : DateTime.Now - StartTime;

        /// <summary>
        /// 是否有消息
        /// </summary>
        public bool HasMessage => !string.IsNullOrEmpty(Message);

        /// <summary>
        /// 初始化进度
        /// </summary>
        /// <param name="total">总进度</param>
        /// <param name="message">消息</param>
        public void InitProgress(int total, string message)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Resetting Progress to 0 makes the percentage restart at 0 when the task is
                // initialised again.
                Progress = 0;
                Total = total;
                Message = message;
            });
        }

        /// <summary>
        /// 更新进度
        /// </summary>
        /// <param name="current">当前进度</param>
        /// <param name="message">消息</param>
        public void UpdateProgress(int current, string message)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // current is not clamped, so a value above Total shows more than 100 percent.
                Progress = current;
                Message = message;
            });
        }

        /// <summary>
        /// 取消任务
        /// </summary>
        public void Cancel()
        {
            Dispatcher.UIThread.Post(() =>
            {
                Status = BackgroundTaskStatus.Cancelled;
                Message = "任务已取消";
                EndTime = DateTime.Now;
            });
            // The token is cancelled at once on the caller's thread while the status change is
            // only queued, so work reacting to the token can run before Status reads Cancelled.
            CancellationTokenSource.Cancel();
        }

        /// <summary>
        /// 更新任务状态
        /// </summary>
        /// <param name="status">任务状态</param>
        /// <param name="message">消息</param>
        public void UpdateStatus(BackgroundTaskStatus status, string message = null)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Status = status;
                // A null or empty message keeps the previous Message.
                if (!string.IsNullOrEmpty(message))
                {
                    Message = message;
                }
                // EndTime is stamped for whatever status is passed, which stops Duration from
                // growing.
                EndTime = DateTime.Now;
            });
        }

        /// <summary>
        /// 更新任务为已完成状态
        /// </summary>
        /// <param name="message">消息</param>
        public void UpdateCompletedStatus(string message = null)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Status = BackgroundTaskStatus.Completed;
                // Setting Progress to Total makes the percentage read 100 whenever Total is above
                // 0.
                Progress = Total;
                if (!string.IsNullOrEmpty(message))
                {
                    Message = message;
                }
                EndTime = DateTime.Now;
            });
        }
    }
}
