using System.Diagnostics;
using Peltebex.ProofMate.Storage.Abstractions;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// 每张图片只保留最新一次待保存文本；最后一次输入停顿 <see cref="Delay"/> 后统一写库。
/// </summary>
public sealed class DebouncedTextSaver : IDebouncedTextSaver
{
    private static readonly TimeSpan Delay = TimeSpan.FromSeconds(1.5);

    private readonly IOcrRepository _repository;
    private readonly Dictionary<int, string> _pending = new();
    private readonly object _pendingLock = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly Timer _timer;

    public DebouncedTextSaver(IOcrRepository repository)
    {
        _repository = repository;
        _timer = new Timer(_ => _ = FlushFromTimerAsync(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void ScheduleSave(int imageId, string editedEncryptedText, string userName)
    {
        lock (_pendingLock)
        {
            _pending[imageId] = editedEncryptedText;
        }
        _timer.Change(Delay, Timeout.InfiniteTimeSpan);
    }

    public async Task FlushAsync(int? imageId = null, CancellationToken cancellationToken = default)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<KeyValuePair<int, string>> batch;
            lock (_pendingLock)
            {
                batch = _pending.Where(p => imageId is null || p.Key == imageId).ToList();
                foreach (var item in batch)
                {
                    _pending.Remove(item.Key);
                }
            }

            foreach (var (id, text) in batch)
            {
                await _repository.SaveEditedTextAsync(id, text, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async Task DiscardAsync(int imageId, CancellationToken cancellationToken = default)
    {
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        lock (_pendingLock)
        {
            _pending.Remove(imageId);
        }
        _writeGate.Release();
    }

    private async Task FlushFromTimerAsync()
    {
        try
        {
            await FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[DebouncedTextSaver] 自动保存失败: {ex.Message}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _timer.DisposeAsync().ConfigureAwait(false);
        await FlushAsync().ConfigureAwait(false);
    }
}
