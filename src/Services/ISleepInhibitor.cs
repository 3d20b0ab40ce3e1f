using System;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 防止 OCR / 编辑时系统休眠
///
/// 生命周期: Inhibit(reason) → 用户离开当前 OCR/页 → Release()
/// </summary>
public interface ISleepInhibitor : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// True between Inhibit and Release.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// 开始抑制系统休眠
    /// </summary>
    /// <param name="reason">诊断用, 如 "OCR processing"</param>
    void Inhibit(string reason);

    /// <summary>
    /// 开始抑制系统休眠 (异步版本)
    /// </summary>
    Task InhibitAsync(string reason, System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// 释放抑制，让系统恢复正常电源管理
    /// </summary>
    void Release();

    /// <summary>
    /// 释放抑制 (异步版本)
    /// </summary>
    Task ReleaseAsync(System.Threading.CancellationToken cancellationToken = default);
}
