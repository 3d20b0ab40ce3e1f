/*
 * Queues activity records in memory and appends them as JSON lines to a per-mode text file from a
 * background loop. Initialize must run first to set the path and start that loop. LogOperation
 * queues one record per call. LogTime keeps a single current-file slot and start time, shared by
 * all callers, to queue start records and closing records that carry per-file durations. Records
 * reach disk in batches after a delay, not during the call.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Services.Peltebex.ProofMate.Services;

public static class LogService
{
    private static readonly ConcurrentQueue<ActiveLog> _logQueue = new();
    private static readonly SemaphoreSlim _semaphore = new(1, 1);
    private static string _logFilePath = string.Empty;
    /// <summary>
    /// Resolved once in the static constructor and stamped on every record.
    /// </summary>
    private static readonly string MachineId;
    
    // 时长统计相关字段
    private static FileDataInfo? _currentFile = null;
    /// <summary>
    /// Start of the current file's timing span, and it is reset to the close time whenever a span
    /// closes.
    /// </summary>
    private static DateTime _currentFileStartTime;

    
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    static LogService()
    {
        MachineId = MachineIdentifier.GetMachineId();
    }

    /// <summary>
    /// 初始化日志服务
    /// </summary>
    public static void Initialize(string logDirectory, bool isReviewMode)
    {
        // Review and edit sessions write to separate files in the same directory.
        var fileName = isReviewMode ? "review_mode.txt" : "edit_mode.txt";
        _logFilePath = Path.Combine(logDirectory, fileName);
        
        // 确保日志目录存在
        Directory.CreateDirectory(logDirectory);
        
        // 启动后台日志写入任务
        _ = Task.Run(ProcessLogQueueAsync);
    }

    /// <summary>
    /// 记录操作日志
    /// </summary>
    public static void LogOperation(ActionEnum action, FileDataInfo? file = null)
    {
        LogOperation(action.ToString(), null, file);
    }
    
    /// <summary>
    /// 记录操作日志
    /// </summary>
    public static void LogOperation(string operation, string? details = null, FileDataInfo? file = null)
    {

        // A missing file gives an empty file name rather than null.
        var fileName = file?.FileName ?? "";

        // Details follow a colon, so operation "Save" with details "done" becomes "Save: done".
        // Null or empty details leave just the operation.
        var actionDescription = string.IsNullOrEmpty(details)
            ? operation
            : $"{operation}: {details}";

        var logEntry = new ActiveLog
        {
            FileName = fileName,
            MachineGuid = MachineId,
            UserName = ConfigService.Instance.Config.UserName,
            Action = actionDescription,
            CreateTime = DateTime.Now
        };

        _logQueue.Enqueue(logEntry);
    }
    
    public static void LogTime(ActionEnum action, FileDataInfo? file = null)
    {
        LogTime(action.ToString(), file);
    }

    /// <summary>
    /// Suppose no file is current. LogTime("Open", A) starts timing A and queues a start record.
    /// LogTime("Open", B) then closes A with NextFileName B and starts B. UploadQuestion or
    /// CancelQuestion, matched case-insensitively, closes B and clears the slot. The same file name
    /// again, or a null file with nothing to close, changes nothing.
    /// </summary>
    public static void LogTime(string operation, FileDataInfo? file = null)
    {
        // 检查当前是否有文件在处理中
        if (_currentFile != null)
        {
            // 如果是结束标记 (上传或取消)，则完成当前文件的统计
            if (string.Equals(operation, ActionEnum.UploadQuestion.ToString(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(operation, ActionEnum.CancelQuestion.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                var endTime = DateTime.Now;
                // Duration is in whole milliseconds, so a span from 10:00:00.000 to 10:00:02.500
                // gives 2500.
                var duration = (long)(endTime - _currentFileStartTime).TotalMilliseconds;
                
                var logEntry = new ActiveLog
                {
                    FileName = _currentFile.FileName,
                    MachineGuid = MachineId,
                    Action = operation,
                    CreateTime = _currentFileStartTime,
                    CloseTime = endTime,
                    ProcessingDuration = duration,
                    UserName = ConfigService.Instance.Config.UserName
                };
                
                _logQueue.Enqueue(logEntry);
                
                // 重置当前文件统计，准备下一个文件
                _currentFile = null;
                _currentFileStartTime = endTime;
                return;
            }
        }
        
        // 如果传入了文件参数
        if (file != null)
        {
            // 如果当前有处理中的文件，且是不同的文件，则结束当前文件的统计，开始新文件的统计
            if (_currentFile != null && !string.Equals(_currentFile.FileName, file.FileName, StringComparison.OrdinalIgnoreCase))
            {
                var endTime = DateTime.Now;
                var duration = (long)(endTime - _currentFileStartTime).TotalMilliseconds;
                
                // The closing record carries the triggering operation as its Action and the new
                // file in NextFileName.
                var logEntry = new ActiveLog
                {
                    FileName = _currentFile.FileName,
                    MachineGuid = MachineId,
                    Action = operation,
                    CreateTime = _currentFileStartTime,
                    CloseTime = endTime,
                    ProcessingDuration = duration,
                    UserName = ConfigService.Instance.Config.UserName,
                    NextFileName = file.FileName
                };
                
                _logQueue.Enqueue(logEntry);
                
                // 开始新文件的统计
                _currentFile = file;
                _currentFileStartTime = endTime;
                return;
            }
            // 如果当前没有处理中的文件，则开始新文件的统计
            else if (_currentFile == null)
            {
                // An end-marker operation that arrives with a file while no file is current also
                // reaches this branch and starts timing that file.
                _currentFile = file;
                _currentFileStartTime = DateTime.Now;
                
                var logEntry = new ActiveLog
                {
                    FileName = file.FileName,
                    MachineGuid = MachineId,
                    Action = operation,
                    UserName = ConfigService.Instance.Config.UserName,
                    CreateTime = _currentFileStartTime
                };
                
                _logQueue.Enqueue(logEntry);
            }
        }
    }

    /// <summary>
    /// 后台日志处理任务
    /// </summary>
    private static async Task ProcessLogQueueAsync()
    {
        // The loop has no exit and checks once a second while the queue is empty.
        while (true)
        {
            // 如果队列为空，等待一段时间再检查
            if (_logQueue.IsEmpty)
            {
                await Task.Delay(1000);
                continue;
            }

            await _semaphore.WaitAsync();
            // The file is opened in append mode for each batch, and FileShare.Read lets others
            // read it during the write. The stream is disposed before the semaphore is released.
            try
            {
                // 以追加方式打开文件
                await using var fileStream = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);

                // 批量处理队列中的日志条目
                var entriesToProcess = 100; // 每次最多处理100条
                // At most 100 records are written per pass, followed by a 100 ms pause, so a
                // backlog of 250 records takes three passes.
                for (int i = 0; i < entriesToProcess && _logQueue.TryDequeue(out var logEntry); i++)
                {
                    // Each record becomes one camel-cased JSON object on its own line.
                    var jsonLine = JsonSerializer.Serialize(logEntry, _jsonOptions) + Environment.NewLine;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(jsonLine);
                    await fileStream.WriteAsync(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                // 记录日志处理异常，但不影响主程序
                Console.WriteLine($@"日志处理异常: {ex.Message}");
            }
            finally
            {
                // Released in finally so a failed batch does not block the next pass. Records
                // dequeued before the failure are not re-queued.
                _semaphore.Release();
            }

            // 短暂延迟避免过度占用CPU
            await Task.Delay(100);
        }
    }
}
