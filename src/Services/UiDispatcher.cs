using Avalonia.Threading;
using Peltebex.ProofMate.Abstractions;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 在 Avalonia UI 线程上执行
/// </summary>
public sealed class UiDispatcher : IUiDispatcher
{
    public void Post(Action action) => Dispatcher.UIThread.Post(action);

    public Task InvokeAsync(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();
}
