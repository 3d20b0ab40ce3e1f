/*
 * Collects activity records in a concurrent queue and writes them to the repository in batches,
 * using a loop that Initialize starts and that runs until the process ends. LogOperation queues
 * one stand-alone record per call. LogTime tracks a time window for the file in view, using
 * _currentFile and _operationStartTime. When the user moves to another file or presses next or
 * previous, the closed window is queued with its start, end and duration. CloseAsync closes any
 * open window and drains the queue. It shares WriteBatchAsync with the background loop, and the
 * semaphore keeps only one batch writing at a time.
 */
using System.Collections.Concurrent;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Models;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 日志服务实现
/// </summary>
/// <param name="repository">日志仓储</param>
/// <param name="config">配置</param>
public sealed class LogService(IConfigService config, IOcrRepository repository) : ILogService
{
    private readonly IConfigService _iConfigService = config ?? throw new ArgumentNullException(nameof(config));
    private readonly IOcrRepository _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    /// <summary>
    /// Producers enqueue without locking; only WriteBatchAsync dequeues.
    /// </summary>
    private readonly ConcurrentQueue<ActiveLog> _logQueue = new();
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);
    private readonly string _machineGuid = MachineIdentifier.GetMachineId();

    /// <summary>
    /// Read when each queued record is converted, not when it is logged, so the mode set by the
    /// latest Initialize applies to every batch written after it.
    /// </summary>
    private ActivityLogMode _activityLogMode;
    /// <summary>
    /// The file whose window is open, or null when no window is open; paired with
    /// _operationStartTime.
    /// </summary>
    private FileDataInfo? _currentFile;
    private DateTime _operationStartTime;

    public void Initialize(string logDirectory, bool isReviewMode)
    {
        _activityLogMode = isReviewMode ? ActivityLogMode.Review : ActivityLogMode.Proofreading;
        // Fire-and-forget: the consume loop never ends, and each call starts one more loop.
        _ = Task.Run(ConsumeQueueAsync);
    }

    public async Task CloseAsync()
    {
        // The open page's window is closed with the project, so its close time and duration go
        // into that project and the next project starts a window of its own.
        if (_currentFile != null)
        {
            var endTime = DateTime.Now;
            _logQueue.Enqueue(new ActiveLog()
            {
                FileName = _currentFile.FileName,
                ImageBizId = _currentFile.ImageBizId <= 0 ? null : _currentFile.ImageBizId,
                MachineGuid = _machineGuid,
                Action = nameof(ActionEnum.OpenFolder),
                CreateTime = _operationStartTime,
                CloseTime = endTime,
                UserName = _iConfigService.Config.UserName,
                ProcessingDuration = (long)(endTime - _operationStartTime).TotalMilliseconds
            });
            _currentFile = null;
        }

        // Everything queued so far belongs to the project still open, so it is written now.
        while (!_logQueue.IsEmpty && _repository.IsOpen)
        {
            await WriteBatchAsync();
        }
    }

    public void LogOperation(ActionEnum action, FileDataInfo? file = null)
    {
        LogOperation(action.ToString(), null, file);
    }

    /// <summary>
    /// 记录操作日志
    /// </summary>
    public void LogOperation(string operation, string? details = null, FileDataInfo? file = null)
    {
        // A missing file yields an empty name rather than null, and ImageBizId zero or below is
        // stored as null.
        var fileName = file?.FileName ?? string.Empty;
        var fullOperation = string.IsNullOrEmpty(details)
            ? operation
            : $"{operation} - {details}";

        _logQueue.Enqueue(new ActiveLog()
        {
            FileName = fileName,
            ImageBizId = file is null || file.ImageBizId <= 0 ? null : file.ImageBizId,
            MachineGuid = _machineGuid,
            UserName = _iConfigService.Config.UserName,
            Action = fullOperation,
            CreateTime = DateTime.Now
        });
    }

    /// <summary>
    /// 记录时间
    /// </summary>
    public void LogTime(ActionEnum action, FileDataInfo? file = null)
    {
        LogTime(action.ToString(), file);
    }

    /// <summary>
    /// 记录时间
    /// </summary>
    public void LogTime(string operation, FileDataInfo? file = null)
    {
        // Next or previous ends the open window, with the operation name as the action. The file
        // argument is ignored here, and because _currentFile is cleared, the next call that passes
        // a file opens a fresh window.
        if (_currentFile != null && (
            string.Equals(operation, DocumentConst.NextDocument, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(operation, DocumentConst.PrevDocument, StringComparison.OrdinalIgnoreCase)))
        {
            //记录区分操作
            var endTime = DateTime.Now;
            var duration = (long)(endTime - _operationStartTime).TotalMilliseconds;
            _logQueue.Enqueue(new ActiveLog()
            {
                FileName = _currentFile.FileName,
                ImageBizId = _currentFile.ImageBizId <= 0 ? null : _currentFile.ImageBizId,
                MachineGuid = _machineGuid,
                Action = operation,
                CreateTime = _operationStartTime,
                CloseTime = endTime,
                UserName = _iConfigService.Config.UserName,
                ProcessingDuration = duration
            });
            _currentFile = null;
            _operationStartTime = endTime;
            return;
        }

        // Without a file, only the next or previous branch above can record anything.
        if (file == null) return;
        // Names are compared case-insensitively, so "A.png" and "a.png" count as the same file and
        // leave the window running with no record.
        if (_currentFile != null && !string.Equals(_currentFile.FileName, file.FileName, StringComparison.OrdinalIgnoreCase))
        {
            //记录区分文件
            var endTime = DateTime.Now;
            var duration = (long)(endTime - _operationStartTime).TotalMilliseconds;
            _logQueue.Enqueue(new ActiveLog()
            {
                FileName = _currentFile.FileName,
                ImageBizId = _currentFile.ImageBizId <= 0 ? null : _currentFile.ImageBizId,
                MachineGuid = _machineGuid,
                Action = operation,
                CreateTime = _operationStartTime,
                CloseTime = endTime,
                ProcessingDuration = duration,
                UserName = _iConfigService.Config.UserName,
                NextFileName = file.FileName
            });
            // The new file's window starts exactly where the old one ended, so consecutive
            // durations leave no gap.
            _currentFile = file;
            _operationStartTime = endTime;
        }
        else
        {
            // Opening record: it has CreateTime but no CloseTime or duration; those come only on
            // the record that later closes this window.
            if (_currentFile == null)
            {
                _currentFile = file;
                _operationStartTime = DateTime.Now;
                //记录初始窗口的操作
                _logQueue.Enqueue(new ActiveLog()
                {
                    FileName = file.FileName,
                    ImageBizId = file.ImageBizId <= 0 ? null : file.ImageBizId,
                    MachineGuid = _machineGuid,
                    Action = operation,
                    UserName = _iConfigService.Config.UserName,
                    CreateTime = _operationStartTime
                });
            }
        }
    }

    /// <summary>
    /// 异步批量消费队列
    /// </summary>
    private async Task ConsumeQueueAsync()
    {
        while (true)
        {
            // Polls once a second while idle, and pauses 100 ms between batches while work
            // remains.
            if (_logQueue.IsEmpty)
            {
                await Task.Delay(1000);
                continue;
            }

            await WriteBatchAsync();

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Writes one batch of queued logs into the open project.
    /// </summary>
    private async Task WriteBatchAsync()
    {
        await _writeSemaphore.WaitAsync();
        try
        {
            // Checked under the semaphore; when the repository is closed nothing is dequeued, so
            // records wait for a later write.
            if (!_repository.IsOpen) return;
            var logs = new List<ActivityLogRecord>();
            // The count test comes first, so a 101st record is never dequeued into a batch that
            // will not hold it.
            for (var i = 0; i < 100 && _logQueue.TryDequeue(out var log); i++)
            {
                logs.Add(log.ToRecord(_activityLogMode));
            }

            if (logs.Count > 0)
                await _repository.AddActivityLogBatchAsync(logs).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so the background loop keeps running.
            AvaloniaLogExt.Error(ex.Message);
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }
}
