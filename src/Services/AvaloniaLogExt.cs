/*
 * Every message goes through one lazily created FileLogSink at the information, warning or error
 * level. Exception text is appended after a line break. All public methods funnel into Write,
 * which escapes braces before the sink sees the text.
 */
using System;
using System.IO;
using Avalonia.Logging;
using Bindings;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 程序日志：写到控制台和按天滚动的日志文件（FileLogSink），放在“打开日志目录”打开的当天目录里。
/// </summary>
public static class AvaloniaLogExt
{
    /// <summary>
    /// The area tag passed with every entry.
    /// </summary>
    private const string Area = "ProofMate";

    /// <summary>
    /// The sink is built on the first write. The day in the folder name is therefore the day of the
    /// first log call, and it stays the same for the rest of the process.
    /// </summary>
    private static readonly Lazy<FileLogSink> Sink = new(() => new FileLogSink(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Constant.lilyData, Constant.log, $"{DateTime.Now:yy年MM月dd号}日志")));

    public static void Info(string message) => Write(LogEventLevel.Information, message);

    public static void Warn(string message) => Write(LogEventLevel.Warning, message);

    public static void Error(string message) => Write(LogEventLevel.Error, message);

    /// <summary>
    /// Exception text comes from ToString, so its type, message and stack trace follow on a new
    /// line.
    /// </summary>
    public static void Error(string message, Exception ex) => Write(LogEventLevel.Error, message + Environment.NewLine + ex);

    /// <summary>
    /// 记录异常，可附带说明文字
    /// </summary>
    public static void Error(this Exception ex, string? message = null)
        => Write(LogEventLevel.Error, string.IsNullOrEmpty(message) ? ex.ToString() : message + Environment.NewLine + ex);

    private static void Write(LogEventLevel level, string message)
    {
        // FileLogSink treats '{' as the start of a placeholder; a doubled brace is written as one.
        Sink.Value.Log(level, Area, null, message.Replace("{", "{{"));
    }
}
