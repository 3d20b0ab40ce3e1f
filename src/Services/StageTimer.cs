using System;
using System.Diagnostics;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 分阶段计时：Start 开始，Mark 记录每个阶段用时，Dispose 记录总用时。
/// </summary>
public sealed class StageTimer : IDisposable
{
    private readonly string _name;
    private readonly Stopwatch _total = Stopwatch.StartNew();
    private TimeSpan _lastMark;

    private StageTimer(string name)
    {
        _name = name;
        AvaloniaLogExt.Info($"[计时] {_name} 开始");
    }

    public static StageTimer Start(string name) => new(name);

    /// <summary>
    /// 记录自上一个阶段以来的用时
    /// </summary>
    public void Mark(string stage)
    {
        var now = _total.Elapsed;
        AvaloniaLogExt.Info($"[计时] {_name} - {stage}: {(now - _lastMark).TotalMilliseconds:F0} ms");
        _lastMark = now;
    }

    public void Dispose()
    {
        _total.Stop();
        AvaloniaLogExt.Info($"[计时] {_name} 结束，共 {_total.Elapsed.TotalMilliseconds:F0} ms");
    }
}
