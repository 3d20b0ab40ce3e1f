/*
 * Runs the main window's startup sequence once the window has loaded and logs each stage. Toasts
 * are attached first, then login is awaited. Session re-verification, default image loading and
 * the update check are started without being awaited. The search tree is attached, and the first
 * historical project is auto-opened. An exception in any awaited stage is logged and skips the
 * stages after it. OnWindowClosed detaches the toast service attached here.
 */
using Peltebex.ProofMate.Features.Account;
using Peltebex.ProofMate.Features.Search.Views;
using Peltebex.ProofMate.Features.SystemParam;
using Peltebex.ProofMate.Features.Update;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Features.Shell;

/// <summary>
/// Window-loaded bootstrap for the main shell.
/// </summary>
public sealed class MainWindowUiBootstrapper : IMainWindowUiBootstrapper
{
    private readonly ToastService _toastService;
    private readonly SearchTreeNavigator _searchTreeNavigator;
    private readonly IUpdateService _updateService;
    private readonly IConfigService _configService;
    private readonly IDialogService _dialogs;
    private readonly IServiceProvider _serviceProvider;

    public MainWindowUiBootstrapper(
        ToastService toastService,
        SearchTreeNavigator searchTreeNavigator,
        IUpdateService updateService,
        IConfigService configService,
        IDialogService dialogs,
        IServiceProvider serviceProvider)
    {
        _toastService = toastService;
        _searchTreeNavigator = searchTreeNavigator;
        _updateService = updateService;
        _configService = configService;
        _dialogs = dialogs;
        _serviceProvider = serviceProvider;
    }

    public async Task OnWindowLoadedAsync(Window window, MainWindowViewModel vm)
    {
        AvaloniaLogExt.Info(Strings.MainWindowLoadedStart);
        try
        {
            var topLevel = TopLevel.GetTopLevel(window);
            if (topLevel is not null)
                _toastService.Attach(topLevel);

            AvaloniaLogExt.Info(Strings.MainWindowStage1Done);
            // Login is awaited first because the session check just below reads its outcome.
            await vm.AppCommands.ShowLogin();
            AvaloniaLogExt.Info(Strings.MainWindowStage2Done);
            if (vm.AppCommands.IsSessionUnverified)
                _ = AutoRetrySessionVerifyAsync(vm.AppCommands);
            AvaloniaLogExt.Info(Strings.MainWindowStage3Done);
            // The default image is loaded without awaiting, so project auto-open can proceed
            // during the load.
            _ = vm.Image.LoadDefaultImageCommand.ExecuteAsync(Strings.LoadDefaultImageDone);
            AvaloniaLogExt.Info(Strings.MainWindowStage4Done);

            // If finding the search pane view throws, the grid is looked up by name instead. If
            // the view simply is not found, no navigator is attached.
            try
            {
                var searchPane = window.FindControl<SearchPaneView>(Strings.SearchPaterViewName);
                if (searchPane is not null)
                    _searchTreeNavigator.Attach(searchPane.MyTreeGridControl);
            }
            catch
            {
                var searchGrid = window.FindControl<TreeDataGrid>(Strings.MyTreeGridName);
                if (searchGrid is not null)
                    _searchTreeNavigator.Attach(searchGrid);
            }

            AvaloniaLogExt.Info(Strings.MainWindowStage5Done);
            await vm.ProjectFolder.TryAutoOpenFirstHistoricalProjectAsync();
            AvaloniaLogExt.Info(Strings.MainWindowStage6Done);

            // This is fire-and-forget. The method catches and logs its own exceptions, so nothing
            // unobserved escapes.
            _ = AutoCheckUpdatesIfEnabledAsync();
            AvaloniaLogExt.Info(Strings.MainWindowStage7Done);
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(ex, Strings.MainWindowBootstrapError);
        }
    }

    public void OnWindowClosed()
    {
        _toastService.Detach();
    }

    /// <summary>
    /// Returns quietly when auto-check is off or no update exists. Otherwise it shows the update
    /// dialog on the main window. Failures are logged as warnings only.
    /// </summary>
    private async Task AutoCheckUpdatesIfEnabledAsync()
    {
        try
        {
            if (!_configService.Config.AutoCheckUpdate) return;
            // ConfigureAwait(true) keeps the continuation on the UI context, which the dialog
            // shown afterwards needs.
            UpdateCheckResult res = await _updateService.CheckAsync(force: false).ConfigureAwait(true);
            if (!res.HasUpdate) return;
            var vm = _serviceProvider.GetRequiredService<UpdateViewModel>();
            vm.Load(res);
            await _dialogs.ShowDialogAsync<UpdateViewModel, bool>(vm, showOnMain: true).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Warn(Strings.AutoCheckUpdateFailed + ex.Message);
        }
    }

    private static async Task AutoRetrySessionVerifyAsync(ApplicationCommandsViewModel appCommands)
    {
        try
        {
            // There are six attempts spaced by growing waits. Their cumulative delay is
            // 5+15+30+60+120+300 = 530 seconds, about 8 minutes 50 seconds, before giving up.
            int[] delays = { 5, 15, 30, 60, 120, 300 };
            for (int i = 0; i < delays.Length; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(delays[i]));
                // The state is rechecked after each wait, since the session may have been verified
                // elsewhere in the meantime.
                if (!appCommands.IsSessionUnverified) return;

                bool ok = await appCommands.TryVerifySessionAsync();
                if (ok) return;
            }
            // This is reached only when all six attempts returned false.
            AvaloniaLogExt.Warn(Strings.AutoVerifySessionExhausted);
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(ex, Strings.AutoVerifySessionError);
        }
    }
}
