/*
 * Runs an action on the UI thread: directly if already there, through the dispatcher when an
 * Avalonia application lifetime exists, otherwise inline on the caller's thread.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Bindings;

internal static class UiThread
{
    public static Task RunOnUiThreadAsync(Action action)
    {
        ArgumentNullException.ThrowIfNull(action, EditHistoryStrings.TextTable.GetEntry338());

        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        if (Avalonia.Application.Current?.ApplicationLifetime != null)
        {
            return Dispatcher.UIThread.InvokeAsync(action).GetTask();
        }

        action();
        return Task.CompletedTask;
    }
}
