/*
 * Backs the application-level commands: checking the login session, prompting for login, checking
 * for updates, opening the settings, about, buy and user-info dialogs, and splitting or merging
 * projects. A host must be given through AttachHost before anything reads Config or delegates
 * split and merge to it. Session checks race ValidateSessionOnStartupAsync against an eight-second
 * delay. A Verified result clears IsSessionUnverified, Unauthorized opens the login dialog, and
 * Failed or a timeout sets the flag and shows a warning toast. Login work that starts off the UI
 * thread is moved onto it through the Avalonia dispatcher.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Features.BackgroundTasks.Views;
using Peltebex.ProofMate.Features.Project.Merge;
using Peltebex.ProofMate.Features.Project.Split;
using Peltebex.ProofMate.Features.Update;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Features.Account;

public partial class ApplicationCommandsViewModel : ViewModelBase

{
/// <summary>
/// Used twice: as the delay raced against the probe and as the probe's own cancellation timer. The
/// probe is therefore cancelled at about the moment callers stop waiting for it.
/// </summary>
private static readonly TimeSpan LoginProbeTimeout = TimeSpan.FromSeconds(8);
private readonly IConfigService configService;

private readonly IDialogService dialogs;

private readonly IUpdateService updateService;

private readonly IServiceProvider serviceProvider;

private readonly IToastService toastService;

/// <summary>
/// Stays null until AttachHost is called, so RequireHost and every member built on it throws
/// InvalidOperationException before then.
/// </summary>
private IApplicationCommandsHost? host;

/// <summary>
    /// 应用是否以「License 无法完成校验」的方式离线运行。
    /// 该状态下仍允许使用项目初始化等功能,但敏感操作会被拦截并引导用户重新登录。
    /// </summary>
    [ObservableProperty]

private bool isSessionUnverified;

public ApplicationCommandsViewModel(IConfigService configService, IDialogService dialogs, IUpdateService updateService, IServiceProvider serviceProvider, IToastService toastService)
    {
        this.configService = configService;
        this.dialogs = dialogs;
        this.updateService = updateService;
        this.serviceProvider = serviceProvider;
        this.toastService = toastService;

    }

private IApplicationCommandsHost RequireHost()


        => host ?? throw new InvalidOperationException(Strings.ApplicationCommandsHostNotAttached);

    /// <summary>
    /// Replaces any earlier host without checking the argument.
    /// </summary>
    public void AttachHost(IApplicationCommandsHost host)

    {
        this.host = host;

    }

/// <summary>
/// Read through the host on each access rather than cached, so it always reflects the host's
/// current config.
/// </summary>
private AppConfig Config => RequireHost().Config;

[RelayCommand]

public Task ShowLogin()
    {
        // Off the UI thread the whole login flow is marshalled there, so the property change and
        // any dialog happen on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())

            return Dispatcher.UIThread.InvokeAsync(ShowLoginCoreAsync);



        return ShowLoginCoreAsync();

    }

private async Task ShowLoginCoreAsync()
    {
        AvaloniaLogExt.Info($"{Strings.ApplicationCommandsViewModelShowLoginPrefix}{Config.IsLoggedIn}");



        // With no local login this path only flags offline mode and does not prompt.
        // TryVerifySessionAsync opens the login dialog in the same case.
        if (Config.IsLoggedIn)

        {
            var probe = ValidateSessionOnStartupAsync();

            // If the delay finishes first the probe keeps running, but its result is ignored and
            // its own token cancels it.
            var completed = await Task.WhenAny(probe, Task.Delay(LoginProbeTimeout));

            if (!ReferenceEquals(completed, probe))

            {
                MarkSessionUnverified(

                    $"登录态校验超过 {LoginProbeTimeout.TotalSeconds:F0} 秒未完成，已切换为离线注入");

                return;

            }



            var result = await probe;

            switch (result)

            {
                case SessionResult.Verified:

                    IsSessionUnverified = false;

                    AvaloniaLogExt.Info($"{Strings.LicenseProbeSessionVerified}");

                    break;



                // The flag is cleared because the server did answer. The login dialog's bool
                // result is not used here.
                case SessionResult.Unauthorized:
                    IsSessionUnverified = false;
                    AvaloniaLogExt.Info($"{Strings.LicenseProbeServerReportedInvalid}");
                    await ShowLoginDialogAsync(Strings.LicenseProbeServerReportedReason);
                    break;



                // Failed and any unexpected value both fall back to offline mode.
                case SessionResult.Failed:

                default:

                    MarkSessionUnverified("登录态校验失败（网络/VM/空响应等），已切换为离线注入");

                    break;

            }

        }

        else

        {
            MarkSessionUnverified(Strings.LicenseProbeNoLoginState);
        }
    }

/// <summary>
    /// 校验本地会话是否仍然有效。返回 true 表示已通过；返回 false 表示对话框已触发后续处理（重新登录或校验失败）。
    /// 被业务敏感操作（init/rewrite/config）在执行前调用。
    /// </summary>
    public async Task<bool> TryVerifySessionAsync()
    {
        // Returns true only when the probe reports Verified; every other path returns false after
        // prompting or flagging offline mode.
        if (!Config.IsLoggedIn)

        {
            await ShowLoginDialogAsync(Strings.LicenseProbeNoLoginState);

            return false;

        }



        var probe = ValidateSessionOnStartupAsync();

        var completed = await Task.WhenAny(probe, Task.Delay(LoginProbeTimeout));

        if (!ReferenceEquals(completed, probe))

        {
            MarkSessionUnverified(

                $"登录态校验超过 {LoginProbeTimeout.TotalSeconds:F0} 秒未完成，已切换为离线注入");

            return false;

        }



        switch (await probe)

        {
            case SessionResult.Verified:

                IsSessionUnverified = false;

                return true;

            case SessionResult.Unauthorized:

                AvaloniaLogExt.Info($"{Strings.LicenseProbeServerReportedInvalid} → 弹出登录对话框");

                IsSessionUnverified = false;

                await ShowLoginDialogAsync(Strings.LicenseProbeServerReportedReason);

                return false;
            case SessionResult.Failed:

            default:

                MarkSessionUnverified(Strings.LicenseProbeVerificationFailed + "，已切换为离线注入");

                return false;

        }

    }

/// <summary>
/// Each call sets the flag, logs and shows a toast again, so two failed checks produce two
/// warnings.
/// </summary>
private void MarkSessionUnverified(string reason)
    {
        IsSessionUnverified = true;

        AvaloniaLogExt.Warn($"未能校验登录态（原因: {reason}），{Strings.LicenseProbeOfflineModeActivate}");

        toastService.ShowWarning(Strings.LicenseProbeOfflineNotification);

    }

private async Task ShowLoginDialogAsync(string reason)
    {
        AvaloniaLogExt.Info($"ApplicationCommandsViewModel.ShowLoginDialogAsync: 原因={reason}");
        // On the UI thread the dialog is awaited directly; otherwise it is shown through the
        // dispatcher. In both cases the dialog's result is discarded.
        if (Dispatcher.UIThread.CheckAccess())
        {
            await dialogs.ShowDialogAsync<LoginViewModel, bool>();
            AvaloniaLogExt.Info($"ApplicationCommandsViewModel.ShowLoginDialogAsync: 登录对话框已关闭");

            return;

        }



        await Dispatcher.UIThread.InvokeAsync(() => dialogs.ShowDialogAsync<LoginViewModel, bool>());

        AvaloniaLogExt.Info($"ApplicationCommandsViewModel.ShowLoginDialogAsync: 登录对话框已关闭");

    }

/// <summary>
/// Only whether the user config can be fetched matters; the returned config is thrown away.
/// </summary>
private async Task<SessionResult> ValidateSessionOnStartupAsync()
    {
        using var cts = new CancellationTokenSource(LoginProbeTimeout);

        try

        {
            // The exception type decides the outcome: UnauthorizedAccessException maps to
            // Unauthorized, and anything else maps to Failed, including cancellation when the
            // token's eight-second timer fires.
            await configService.GetUserConfigAsync(cts.Token);

            return SessionResult.Verified;

        }

        catch (UnauthorizedAccessException ex)

        {
            AvaloniaLogExt.Warn($"{Strings.LicenseProbeFailureReasonPrefix}: {Describe(ex)}{Strings.LicenseProbeFallbackOfflineMode}");

            return SessionResult.Unauthorized;

        }

        catch (Exception ex)

        {
            AvaloniaLogExt.Warn($"{Strings.LicenseProbeFailureReasonPrefix}: {Describe(ex)}");

            return SessionResult.Failed;

        }

    }

private enum SessionResult

{
        /// <summary>
        /// The user config was fetched without an exception.
        /// </summary>
        Verified,



        /// <summary>服务器正常返回且确认登录态失效 → 弹出登录对话框。</summary>
        Unauthorized,



        /// <summary>
        /// Any other exception, such as a network error or a timeout cancellation.
        /// </summary>
        Failed

    }

/// <summary>
    /// 把 AggregateException/InnerException 链路展开为单行字符串，便于 WARN 日志直接呈现底层根因。
    /// </summary>
    private static string Describe(Exception ex)
    {
        // Only the immediate InnerException is appended. For example, a wrapper exception around a
        // socket error yields the wrapper's type and message, then the inner delimiter, then the
        // socket error's type and message.
        var root = ex.GetType().Name + Strings.LicenseProbeExceptionDetailDelimiter + ex.Message;

        var inner = ex.InnerException;

        if (inner != null)

            root += Strings.LicenseProbeExceptionInnerDelimiter + inner.GetType().Name + Strings.LicenseProbeExceptionDetailDelimiter + inner.Message;

        return root;

    }

[RelayCommand]

private void ShowTaskDetail()
    {
        // Opens the background-task view non-modally, unlike the other commands, which await a
        // modal dialog.
        dialogs.Show<BackTaskView>();

    }

[RelayCommand]

private async Task OpenSettings(Window? window)
    {
        await dialogs.ShowDialogAsync<SettingsViewModel, bool>();

    }

[RelayCommand]

private async Task CheckUpdate()
    {
        try

        {
            // Clearing the skipped version first lets a manual check report a version the user had
            // chosen to skip. ConfigureAwait(true) keeps the later toasts and dialog on the
            // captured UI context.
            await updateService.ClearSkippedVersionAsync().ConfigureAwait(true);
            var result = await updateService.CheckAsync(true).ConfigureAwait(true);

            // A reported failure reason ends the check with a warning; thrown exceptions are
            // handled by the catch below.
            if (result.CheckFailureReason != null)

            {
                toastService.ShowWarning(result.CheckFailureReason);

                return;

            }



            // Nothing newer and nothing ready to apply: the info toast gets the latest version
            // appended only when it is not blank.
            if (!result.HasUpdate && !result.ReadyToApply)

            {
                toastService.ShowInfo(string.IsNullOrWhiteSpace(result.LatestVersion)

                    ? Strings.NotifyAlreadyLatestVersionBare

                    : Strings.NotifyAlreadyLatestVersionPrefix + result.LatestVersion);



                return;

            }

            // A fresh view model is resolved and loaded with the check result, and that same
            // instance is passed to the dialog.
            var dialog = serviceProvider.GetRequiredService<UpdateViewModel>();

            dialog.Load(result);

            await dialogs.ShowDialogAsync<UpdateViewModel, bool>(dialog).ConfigureAwait(true);

        }

        catch (Exception ex)

        {
            AvaloniaLogExt.Error(ex);

            toastService.ShowError(Strings.NotifyCheckUpdateFailedPrefix + ex.Message);

        }

    }

[RelayCommand]

private void WaitForProcess(Window? window)
    {
        // The About text is shown as an info box with a single OK button.
        MessageBox.ShowInfoAsync(Strings.MenuAbout, Strings.LicenseAboutBody, Controls.MessageBox.MessageBoxButton.OK);

    }

[RelayCommand]

public async Task Buy()
    {
        await dialogs.ShowDialogAsync<BuyDialogViewModel, bool>();

    }

/// <summary>
/// Non-concurrent execution keeps the command unavailable while a run is in progress, so repeated
/// clicks cannot stack dialogs.
/// </summary>
[RelayCommand(AllowConcurrentExecutions = false)]

private async Task ShowUserInfo()
    {
        var config = Config;

        var userInfo = serviceProvider.GetRequiredService<UserInfoDialogViewModel>();

        // Only the user name is copied from the config into the dialog's view model.
        userInfo.UserName = config.UserName;

        await dialogs.ShowDialogAsync<UserInfoDialogViewModel, bool>(userInfo);

    }

[RelayCommand(AllowConcurrentExecutions = false)]

private async Task SplitProject(Window window)
    {
        var splitter = serviceProvider.GetRequiredService<ProjectSplitViewModel>();

        // The split view model is resolved fresh and wired to the host's split handler before
        // opening, which needs an attached host.
        splitter.AttachHost(RequireHost().ProjectSplit);



        await splitter.OpenSplitDialogAsync(window);

    }

[RelayCommand(AllowConcurrentExecutions = false)]

private async Task MergeProject(Window window)
    {
        var merger = serviceProvider.GetRequiredService<ProjectMergeViewModel>();

        // As with splitting, the merge view model is attached to the host's merge handler before
        // its dialog opens.
        merger.AttachHost(RequireHost().ProjectMerge);



        await merger.OpenMergeDialogAsync(window);

    }

}
