/*
 * Opens and closes windows for view models and window types, taking instances from the DI
 * container. ShowDialogAsync maps a view model type to a Window type through DialogViewRegistry,
 * binds the view model and awaits the dialog's result. Close finds the open window whose
 * DataContext is of the given type. Show and ShowIndependent record windows by type in _windows,
 * which CloseByWindow consults; Show keeps one visible instance per type. The main window is
 * looked up lazily, so the service can be built before the desktop lifetime assigns it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using System;
using System.Collections.Generic;

namespace Peltebex.ProofMate.Services;

public class DialogService(IServiceProvider serviceProvider, DialogViewRegistry? viewRegistry = null) : IDialogService
{
    private readonly IServiceProvider _serviceProvider = serviceProvider;
    /// <summary>
    /// Evaluated on first use, not at construction, so MainWindow only has to exist by then.
    /// </summary>
    private readonly Lazy<Window> _mainWindow = new(() =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.MainWindow!
            : throw new InvalidOperationException("MainWindow is not available"));
    private readonly DialogViewRegistry _viewRegistry = viewRegistry ?? new DialogViewRegistry();
    /// <summary>
    /// Keyed by window type, so only the latest window of each type is tracked.
    /// </summary>
    private readonly Dictionary<Type, Window> _windows = [];

    public async System.Threading.Tasks.Task<TData?> ShowDialogAsync<TViewModel, TData>(TViewModel? viewModel = null, bool showOnMain = true) where TViewModel : class
    {
        // With no view model passed, one is taken from the container; a missing registration
        // throws.
        viewModel ??= (TViewModel)_serviceProvider.GetRequiredService(typeof(TViewModel));
        // Activator creates the view directly, so the view type needs a public parameterless
        // constructor.
        var view = (Window)Activator.CreateInstance(_viewRegistry.ResolveViewType(typeof(TViewModel)))!;
        view.DataContext = viewModel;

        // The owner is the main window when showOnMain is set, otherwise the last window. With
        // neither, the view opens non-modally and default is returned immediately.
        if (showOnMain && _mainWindow.Value != null)
        {
            return await view.ShowDialog<TData?>(_mainWindow.Value);
        }

        var window = WindowHelper.GetLastWindow();
        if (window != null)
        {
            return await view.ShowDialog<TData?>(window);
        }

        view.Show();
        return default;
    }

    /// <summary>
    /// Only the first matching window in the lifetime's Windows list is closed; with no match
    /// nothing happens.
    /// </summary>
    public void Close<TViewModel>(object? result = null) where TViewModel : class
    {
        foreach (var window in GetWindows())
        {
            if (window.DataContext is TViewModel)
            {
                // result is what ShowDialogAsync returns, e.g. true for a confirmed bool dialog.
                window.Close(result);
                return;
            }
        }
    }

    public void CloseByWindow<T>() where T : Window
    {
        var windowType = typeof(T);
        // Finds only windows registered by Show or ShowIndependent, and leaves hidden ones alone.
        if (_windows.TryGetValue(windowType, out var window) && window.IsVisible)
        {
            window.Close();
        }
    }

    public void Show<T>() where T : Window
    {
        // One window per type: a second call brings the open one to the front.
        if (_windows.TryGetValue(typeof(T), out var opened) && opened.IsVisible)
        {
            opened.Activate();
            return;
        }

        var window = (T)_serviceProvider.GetRequiredService(typeof(T));
        _windows[typeof(T)] = window;
        // Removing the entry on Closed makes the next Show resolve the window from the container
        // again.
        window.Closed += (_, _) => _windows.Remove(typeof(T));
        window.Show(_mainWindow.Value);
    }

    public void ShowIndependent<T>() where T : Window
    {
        var window = (T)_serviceProvider.GetRequiredService(typeof(T));
        // Only DataContext is cleared on close. The _windows entry stays, and CloseByWindow skips
        // it once the window is no longer visible.
        window.Closed += (_, _) => { window.DataContext = null; };
        _windows[typeof(T)] = window;

        // Owned by the active window when there is one, otherwise by the main window.
        var owner = WindowHelper.GetActiveWindow() ?? _mainWindow.Value;
        if (owner is not null)
        {
            window.Show(owner);
            return;
        }

        window.Show();
    }

    private IReadOnlyList<Window> GetWindows()
    {
        // Outside a desktop lifetime the list is empty, so Close does nothing.
        return (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows ?? [];
    }
}
