using System.Collections.Concurrent;
using System.Text;

namespace Bindings;

/// <summary>
/// Avalonia log sink that writes every entry to the console and appends it to a daily log file.
/// Writes are serialized by a single lock; the file is rotated by date and by size.
/// </summary>
internal sealed class FileLogSink : Avalonia.Logging.ILogSink, IDisposable
{
    private readonly System.Threading.Lock _lockObject = new();
    private System.IO.StreamWriter _writer;
    private readonly Avalonia.Logging.LogEventLevel _minimumLevel;
    private readonly HashSet<string>? _enabledAreas;

    private readonly HashSet<string>? _disabledAreas;
    private string _currentFilePath = string.Empty;
    private readonly string _logDirectory;

    private readonly long _maxFileSizeBytes;

    private readonly int _maxRotatedFiles;

    /// <summary>
    /// Initializes a new instance of the FileLogSink class with rotating file support.
    /// </summary>

    public FileLogSink(string baseFilePath, Avalonia.Logging.LogEventLevel minimumLevel = Avalonia.Logging.LogEventLevel.Information, IEnumerable<string>? enabledAreas = null, IEnumerable<string>? disenabledAreas = null, long maxFileSizeBytes = 10 * 1024 * 1024, int maxRotatedFiles = 5)
    {
        _minimumLevel = minimumLevel;
        _maxFileSizeBytes = maxFileSizeBytes;
        _maxRotatedFiles = maxRotatedFiles;
        // baseFilePath is used as a directory; file names inside it are derived from the current
        // date.
        _logDirectory = baseFilePath;
        if (enabledAreas != null) _enabledAreas = new HashSet<string>(enabledAreas);
        if (disenabledAreas != null) _disabledAreas = new HashSet<string>(disenabledAreas);

        System.IO.Directory.CreateDirectory(baseFilePath);
        InitializeFilePath();
        this.OpenWriter();
    }
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_writer))]
    private void OpenWriter() => 
        _writer = new System.IO.StreamWriter(new System.IO.FileStream(_currentFilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite, 4096, System.IO.FileOptions.SequentialScan), Encoding.UTF8)
        {
            AutoFlush = true,
        };
    /// <summary>
    /// Determines whether logging is enabled for the specified log level and area.
    /// </summary>
    /// <param name="level">The log level to check.</param>
    /// <param name="area">The log area/category.</param>
    /// <returns>True if logging is enabled for this level and area; otherwise, false.</returns>
    public bool IsEnabled(Avalonia.Logging.LogEventLevel level, string area)
    {
        // Fatal is the highest level, so it ignores the minimum level and the enabled list. Only
        // an exact match in the disabled list can suppress it.
        if (level >= Avalonia.Logging.LogEventLevel.Fatal)
            return _disabledAreas?.Contains(area) != true;

        // Areas match by prefix, so an enabled area of "Binding" also lets through
        // "BindingSomething". Below Fatal, the disabled list is never consulted.
        return level >= _minimumLevel && (_enabledAreas == null || _enabledAreas.Any(area.StartsWith));
    }

    /// <summary>
    /// Logs a message with the specified level, area, and source.
    /// </summary>
    /// <param name="level">The log level.</param>
    /// <param name="area">The log area/category.</param>
    /// <param name="source">The source object generating the log.</param>
    /// <param name="messageTemplate">The message template.</param>

    public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source, string messageTemplate)
    {
        if (IsEnabled(level, area)) 
            WriteEntry(FormatMessage(level, area, messageTemplate, source, null));
    }

    /// <summary>
    /// Logs a message with the specified level, area, source, and parameters.
    /// </summary>
    /// <param name="level">The log level.</param>
    /// <param name="area">The log area/category.</param>
    /// <param name="source">The source object generating the log.</param>
    /// <param name="messageTemplate">The message template.</param>
    /// <param name="propertyValues">The property values to substitute into the template.</param>

    public void Log(Avalonia.Logging.LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (IsEnabled(level, area))
            WriteEntry(FormatMessage(level, area, messageTemplate, source, propertyValues));
    }
    private void WriteEntry(string value) {
            using var scope = _lockObject.EnterScope();  // Single lock region
            try
            {
                // The console line is written before any file work, so it still appears when the
                // file write fails.
                Console.WriteLine(value); // Independent standalone terminal tail

                if (NeedsRotation())
                {
                   RotateFile();              // Rotate/recreate file stream seamlessly
                }

                _writer.WriteLine(value);
            }
            catch (Exception)
            {
                // The entry that failed is not retried. Recreating the writer only prepares for
                // the next entry, and a failure here is ignored as well.
                try {
                    _writer.Dispose();
                    _writer = new System.IO.StreamWriter(new System.IO.FileStream(_currentFilePath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite), Encoding.UTF8)
                    {
                        AutoFlush = true,
                    };
                } catch
                { }
            }
    }

    /// <summary>
    /// Standard size-based log file rotation with archived old history.
    /// </summary>
    private void RotateFile()
    {
        try
        {
            // If anything below throws, the exception is swallowed and _writer stays disposed. The
            // next write then fails, and the catch in WriteEntry reopens the file at
            // _currentFilePath.
            _writer.Dispose();

            string todayPath = System.IO.Path.Combine(_logDirectory, $"{DateTime.Now:yyyy-MM-dd}.log");
            if (!_currentFilePath.Equals(todayPath, StringComparison.OrdinalIgnoreCase))
            {
                _currentFilePath = todayPath;
                this.OpenWriter();
                return;
            }
            
            string oldestPath = System.IO.Path.Combine(_logDirectory, $"{DateTime.Now:yyyy-MM-dd}.{_maxRotatedFiles}.log");
            if (System.IO.File.Exists(oldestPath)) System.IO.File.Delete(oldestPath);

            // Shift existing ones up: .4.log -> .5.log
            for (int num = _maxRotatedFiles - 1; num >= 1; num--)
            {
                string rotatedPath = System.IO.Path.Combine(_logDirectory, $"{DateTime.Now:yyyy-MM-dd}.{num}.log");
                if (System.IO.File.Exists(rotatedPath))
                {
                    System.IO.File.Move(rotatedPath, System.IO.Path.Combine(_logDirectory, $"{DateTime.Now:yyyy-MM-dd}.{num+1}.log"));
                }
            }

            // Move current -> .1.log
            if (System.IO.File.Exists(_currentFilePath))
            {
                
                System.IO.File.Move(_currentFilePath, System.IO.Path.Combine(_logDirectory, $"{DateTime.Now:yyyy-MM-dd}.1.log"));
            }
            this.OpenWriter();
        }
        catch { }
    }

    private static string FormatMessage(Avalonia.Logging.LogEventLevel value, string area, string messageTemplate, object? source, object?[]? values)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder(messageTemplate.Length + 64);
        ReadOnlySpan<char> readOnlySpan = messageTemplate.AsSpan();
        int num = 0;

        // The prefix looks like "14:03:07.125 [Warning]  [Binding] ", with two spaces between the
        // bracketed parts.
        stringBuilder.Append(DateTime.Now.ToString("HH:mm:ss.fff"));
        stringBuilder.Append(" [");
        stringBuilder.Append(value);
        stringBuilder.Append("] ");
        stringBuilder.Append(" [");
        stringBuilder.Append(area);
        stringBuilder.Append("] ");

        while (readOnlySpan.Length > 0)
        {
            char c = readOnlySpan[0];
            readOnlySpan = readOnlySpan.Slice(1);
            if (c != '{')
            {
                stringBuilder.Append(c);
                continue;
            }

            // Any placeholder takes the next value by position, whatever its name. A doubled brace
            // emits one literal '{'. With "Bound {Path} to {Target}" and one value "Width", the
            // output is "Bound 'Width' to '{}'".
            if (readOnlySpan.Length > 0 && readOnlySpan[0] != '{')
            {
                stringBuilder.Append('\'');
                stringBuilder.Append((values is not null && num < values.Length) ? values[num++] : "{}");
                stringBuilder.Append('\'');
                // Skips the placeholder name up to its closing '}'. If there is no '}', the rest
                // of the template is dropped.
                for (; readOnlySpan.Length > 0 && readOnlySpan[0] != '}'; readOnlySpan = readOnlySpan.Slice(1))
                {
                }

                if (readOnlySpan.Length > 0)
                    readOnlySpan = readOnlySpan.Slice(1);
            }
            else
            {
                stringBuilder.Append('{');
                if (readOnlySpan.Length > 0)
                    readOnlySpan = readOnlySpan.Slice(1);
            }
        }

        if (source is not null)
        {
            stringBuilder.Append(" (");
            stringBuilder.Append(source.GetType().Name);
            stringBuilder.Append(' ');
            // A named StyledElement is shown by its Name. Any other source falls back to its hash
            // code as 8 hex digits.
            if (source is Avalonia.StyledElement styledElement && !string.IsNullOrEmpty(styledElement.Name))
                stringBuilder.Append(styledElement.Name);
            else
                stringBuilder.Append(source.GetHashCode().ToString("X8"));

            stringBuilder.Append(')');
        }

        return stringBuilder.ToString();
    }

    public void Dispose()
    {
        // Takes the lock so the writer is not closed in the middle of a write.
        using var scope = _lockObject.EnterScope();
        _writer.Dispose();
    }
    private void InitializeFilePath()
    {
        this._currentFilePath = System.IO.Path.Combine(_logDirectory, $"{DateTime.Now:yyyy-MM-dd}.log");
    }

    /// <summary>
    /// Checks whether the log file needs rotation.
    /// </summary>
    private bool NeedsRotation()
    {
         string v = System.IO.Path.Combine(_logDirectory, $"{DateTime.Now:yyyy-MM-dd}.log");
        
        if (!_currentFilePath.Equals(v, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Also check basic size rotation (appends to the same base daily file)
        return _writer.BaseStream.Position > _maxFileSizeBytes;
    }
}
