/*
 * Either posts an action without waiting or invokes it with an awaitable Task.
 */
using System;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

public interface IUiDispatcher
{
    void Post(Action action);

    Task InvokeAsync(Action action);
}
