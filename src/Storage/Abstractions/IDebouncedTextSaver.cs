using System;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Storage.Abstractions;

/// <summary>
/// 文字输入框滞后保存抽象。
/// 连续输入时只在停顿后写入数据库，但语言切换、图片离开、流程结束等语义触发点可强制 flush。
/// </summary>
public interface IDebouncedTextSaver : IAsyncDisposable
{
    /// <summary>
    /// 滞后保存编辑中文本（已加密的文本）。
    /// 该方法不会直接访问数据库，只更新已计划的保存任务。
    /// </summary>
    /// <param name="imageId">图片ID</param>
    /// <param name="editedEncryptedText">已加密的文本。</param>
    /// <param name="userName">用户名</param>
    void ScheduleSave(int imageId, string editedEncryptedText, string userName);

    /// <summary>
    /// 立即执行待保存任务。调用方应在需要确保落库的生命周期点等待该方法完成。
    /// </summary>
    /// <param name="imageId">保存特定ID的可选参数。为空就全部保存。</param>
    /// <param name="cancellationToken">取消标识</param>
    Task FlushAsync(int? imageId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 丢弃该图片待保存的文本（用户选择不保存时），并等正在进行的写入结束，之后不会再写入它。
    /// </summary>
    Task DiscardAsync(int imageId, CancellationToken cancellationToken = default);
}
