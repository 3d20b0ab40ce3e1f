/*
 * Tests the account features in a headless Avalonia runtime. AccountTests needs no server.
 * AccountServerTests shares one server fixture through the xunit collection and uses its test
 * endpoints to read captcha answers and SMS codes, confirm scan keys, credit points and complete
 * orders. AccountTestKit builds the pieces: a ConfigService over its own temp config file, a
 * LoginViewModel, or the program's full container with a dialog service that records view models
 * instead of opening windows. Tests that create a login view model call Uninstall on it when done,
 * and message boxes are answered by a window-opened handler that clicks a named button.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Account;
using Peltebex.ProofMate.Features.Project;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Xunit;

namespace Peltebex.ProofMate.Tests;

/// <summary>
/// Account jobs that need no server.
/// </summary>
public class AccountTests
{
    [AvaloniaFact]
    public void Login_MalformedPhoneIsRefusedBeforeAnyCall()
    {
        // A fresh temp config is enough here, because the number is refused before any request
        // reaches the server.
        var vm = AccountTestKit.NewLogin(AccountTestKit.NewConfig(AccountTestKit.TempConfigPath()));
        try
        {
            vm.PhoneNumber = "1380000000x";
            // Completes at once: the number is refused before any request is awaited.
            Assert.True(vm.RequestSmsCodeCommand.ExecuteAsync(null).IsCompleted);
            // The bad number only raises IsPhoneInvalid. CanRequestSms stays true, so a refused
            // number leaves sending open.
            Assert.True(vm.IsPhoneInvalid);
            Assert.True(vm.CanRequestSms);
        }
        finally
        {
            vm.Uninstall();
        }
    }

    [AvaloniaFact]
    public async Task Settings_SavedAndKeptAfterRestart_LongTriggerRefused()
    {
        var path = AccountTestKit.TempConfigPath();
        var config = AccountTestKit.NewConfig(path);
        // A user is signed in first so the settings have a user to be saved under.
        await config.SwitchUserAsync("u1", "张三", "token-1");
        config.AddRecentFolder("/tmp/a");
        config.AddRecentFolder("/tmp/b");
        // The second dependency is passed as null!, and nothing in this test runs against it.
        var vm = new SettingsViewModel(config, null!);

        vm.Config.FontSize = 24;
        vm.Config.TriggerChar = "ab";
        // A two-character trigger makes this save fail, so a new service on the same file still
        // has the old font size.
        await vm.SaveSettingsCommand.ExecuteAsync(null);
        Assert.NotEqual(24, AccountTestKit.NewConfig(path).Config.FontSize);

        vm.Config.TriggerChar = "@";
        vm.Config.ThemeMode = ThemeModeEnum.Dark;
        vm.Config.AutoOpenProject = !vm.Config.AutoOpenProject;
        vm.Config.AutoCheckUpdate = !vm.Config.AutoCheckUpdate;
        vm.SelectedRecentFolder = "/tmp/a";
        // Removing /tmp/a leaves only /tmp/b, which is checked after the reload.
        vm.RemoveSelectedFolderCommand.Execute(null);
        vm.NewQuickInputEntry.Trigger = "sig";
        vm.NewQuickInputEntry.Content = "hello world";
        vm.AddQuickInputCommand.Execute(null);
        await vm.SaveSettingsCommand.ExecuteAsync(null);

        // A new ConfigService on the same path reads only what reached the file, as after a
        // restart.
        var kept = AccountTestKit.NewConfig(path).Config;
        // The two flags are compared with the flipped values held by vm, so the check holds
        // whatever the defaults were.
        Assert.Equal((24, "@", ThemeModeEnum.Dark, vm.Config.AutoOpenProject, vm.Config.AutoCheckUpdate),
            (kept.FontSize, kept.TriggerChar, kept.ThemeMode, kept.AutoOpenProject, kept.AutoCheckUpdate));
        Assert.Equal(["/tmp/b"], kept.RecentFolders);
        Assert.Equal(("sig", "hello world"), (kept.QuickInputEntries.Single().Trigger, kept.QuickInputEntries.Single().Content));
    }
}

/// <summary>
/// Account jobs against the stand-in server, through the view models the container builds.
/// </summary>
[Collection(nameof(StandInServer))]
public class AccountServerTests(StandInServer server)
{
    [AvaloniaFact]
    public async Task Start_StaleSessionOpensSignIn_WrongPasswordRefused_RightOneSignsIn()
    {
        // Each NewApp call has its own config file and its own recording dialog service.
        var (main, config, dialogs) = AccountTestKit.NewApp();
        // The token is one the server does not accept, so showing the login dialog has to go
        // through sign-in again.
        await config.SwitchUserAsync("1001", "alice", "stale-token");

        await main.AppCommands.ShowLogin();
        // The recording dialog service keeps the LoginViewModel instead of opening a window, and
        // it must be the only thing shown.
        var vm = Assert.IsType<LoginViewModel>(Assert.Single(dialogs.Shown));
        try
        {
            // A captcha has to be fetched before CaptchaAnswer can read its id.
            await vm.RefreshCaptchaCommand.ExecuteAsync(null);
            vm.UserName = "alice";
            vm.Password = "wrong";
            vm.Captcha = await CaptchaAnswer(vm);
            await vm.LoginCommand.ExecuteAsync(null);
            // The refused attempt leaves the stored token as it was.
            Assert.Equal("stale-token", config.Config.Token);

            // The refused attempt fetched a new captcha image.
            vm.Password = "alice123";
            vm.Captcha = await CaptchaAnswer(vm);
            await vm.LoginCommand.ExecuteAsync(null);
            Assert.NotEqual("stale-token", config.Config.Token);
            // After a good sign-in the token is replaced, and the user config is fetched with it.
            Assert.True((await config.GetUserConfigAsync())!.PfmGlobalReplace);
        }
        finally
        {
            vm.Uninstall();
        }
    }

    [AvaloniaFact]
    public async Task Login_BySmsCode()
    {
        var config = AccountTestKit.NewConfig(AccountTestKit.TempConfigPath());
        var vm = AccountTestKit.NewLogin(config);
        try
        {
            vm.PhoneNumber = "13800000002";
            _ = vm.RequestSmsCodeCommand.ExecuteAsync(null); // runs on through its 60-second countdown
            // A failed request counts as "no code yet": the probe returns null and Eventually
            // waits and tries again.
            vm.SmsCode = await AccountTestKit.Eventually(async () => { try { return await server.Get("/test/sms?phone=13800000002"); } catch (HttpRequestException) { return null; } });
            await vm.PhoneLoginCommand.ExecuteAsync(null);
            Assert.Equal("bob", config.Config.UserName);
        }
        finally
        {
            vm.Uninstall();
        }
    }

    [AvaloniaFact]
    public async Task Login_ByScanKeyConfirmedElsewhere()
    {
        var config = AccountTestKit.NewConfig(AccountTestKit.TempConfigPath());
        var vm = AccountTestKit.NewLogin(config);
        try
        {
            // The view model fetches a scan key without being asked; this waits until KeyNumber is
            // filled.
            var key = await AccountTestKit.Eventually(() => Task.FromResult(string.IsNullOrEmpty(vm.KeyNumber) ? null : vm.KeyNumber));
            Assert.False(config.Config.IsLoggedIn);
            // Confirming the key on the server plays the part of a scan made on another device,
            // and sign-in must follow without any command.
            await server.Post($"/test/scan-confirm?key={key}&name=bob");
            await AccountTestKit.Eventually(() => Task.FromResult(config.Config.IsLoggedIn ? "" : null));
            Assert.Equal("bob", config.Config.UserName);
        }
        finally
        {
            vm.Uninstall();
        }
    }

    [AvaloniaFact]
    public async Task UserInfo_ShowsPointsVipAndRole_PointsLogPagesThrough()
    {
        var (_, config, dialogs) = AccountTestKit.NewApp();
        // A real token from the server makes the account calls below succeed.
        await config.SwitchUserAsync("1002", "bob", await server.Token("bob", "bob12345"));
        // Twelve credits of 2 points each give the 24 points checked below.
        for (var i = 1; i <= 12; i++) await server.Post("/test/credit", new { name = "bob", points = 2 });

        // Resolved from the container that NewApp stored in RecordingDialogs.Services.
        var info = dialogs.Services!.GetRequiredService<UserInfoDialogViewModel>();
        await info.FetchPointsCommand.ExecuteAsync(null);
        Assert.Equal((24, "2027-03-31", "Client"), (info.Points, info.VipExpireText, info.RoleType));

        var log = dialogs.Services!.GetRequiredService<PointsLogDialogViewModel>();
        // Log pages hold 10 rows: the first load gives 10 and the second adds the remaining 2, for
        // 12.
        await log.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(10, log.Items.Count);
        await log.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal(12, log.Items.Count);
        Assert.All(log.Items, item => Assert.True(item.IsAdd && item.ChangeCountText == "1"));
    }

    [AvaloniaFact]
    public async Task Buy_PlansLoad_PaymentShowsQrAndOrder_StaysUnpaidUntilCompleted()
    {
        var (_, config, dialogs) = AccountTestKit.NewApp();
        await config.SwitchUserAsync("1003", "carol", await server.Token("carol", "carol123"));
        var buy = dialogs.Services!.GetRequiredService<BuyDialogViewModel>();
        await buy.InitializeCommand.ExecuteAsync(null);
        buy.Selected = buy.Plans.First();
        // BuyNow shows a PaymentDialogViewModel through the dialog service, so it is the one
        // recorded entry.
        await buy.BuyNowCommand.ExecuteAsync(null);

        var payment = Assert.IsType<PaymentDialogViewModel>(Assert.Single(dialogs.Shown));
        await payment.InitializeCommand.ExecuteAsync(null);
        Assert.NotNull(payment.QrImage);
        Assert.NotEmpty(payment.OrderNo);

        // The refresh opens a message box. The handler records its text and clicks the 确定 button,
        // and the order has not been paid yet.
        using (AccountTestKit.AnswerMessageBox("确定", out var unpaid))
        {
            await payment.RefreshCommand.ExecuteAsync(null);
            Assert.Contains("未支付成功", unpaid());
        }

        // The server marks the order paid, so the next refresh reports success.
        await server.Post($"/test/complete-order?orderNo={payment.OrderNo}");
        using (AccountTestKit.AnswerMessageBox("确定", out var paid))
        {
            await payment.RefreshCommand.ExecuteAsync(null);
            Assert.Contains("支付成功", paid());
        }
    }

    [AvaloniaFact]
    public async Task SignOut_ClearsTheSessionAndOpensSignIn()
    {
        var (main, config, dialogs) = AccountTestKit.NewApp();
        await config.SwitchUserAsync("1001", "alice", await server.Token("alice", "alice123"));

        // Signing out asks for confirmation first, and the handler answers with 是.
        using (AccountTestKit.AnswerMessageBox("是", out _))
            await main.Shell.LoginOutCommand.ExecuteAsync(null);

        Assert.False(config.Config.IsLoggedIn);
        // After the session is cleared, a LoginViewModel is shown. It is uninstalled by hand
        // because no finally block covers it.
        Assert.IsType<LoginViewModel>(Assert.Single(dialogs.Shown));
        ((LoginViewModel)dialogs.Shown[0]).Uninstall();
    }

    /// <summary>
    /// The answer the server keeps for the captcha the view model last fetched (its id is private
    /// to the view model and only sent to the server).
    /// </summary>
    private Task<string> CaptchaAnswer(LoginViewModel vm)
    {
        // Reads the view model's private captcha id by reflection. If the field is renamed,
        // GetField returns null, and the ! makes the test fail with a NullReferenceException.
        var id = (string)typeof(LoginViewModel).GetField("sidGuid_", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vm)!;
        return server.Get($"/test/captcha?id={id}");
    }
}

internal static class AccountTestKit
{
    /// <summary>
    /// Each call creates a new temp directory, so no two tests share a config file.
    /// </summary>
    public static string TempConfigPath() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "proofmate_config.json");

    /// <summary>
    /// InlineDispatcher runs posted work at once on the calling thread, so config changes are
    /// visible right after each call.
    /// </summary>
    public static ConfigService NewConfig(string path) => new(new FileConfigStore(path), new UserConfigApi(new HttpApiClient()), new InlineDispatcher());

    /// <summary>
    /// No project is open: the session close after sign-in only logs that it has no host.
    /// </summary>
    public static LoginViewModel NewLogin(IConfigService config) =>
        new(config, (ProjectSessionViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ProjectSessionViewModel)), new NoToast());

    /// <summary>
    /// The program's container and main view model, with its own config file and a dialog service
    /// that records the view models it is asked to show (headless tests have no main window).
    /// </summary>
    public static (MainWindowViewModel Main, ConfigService Config, RecordingDialogs Dialogs) NewApp()
    {
        var services = new ServiceCollection();
        App.ConfigureServices(services);
        // This is registered after ConfigureServices. With
        // Microsoft.Extensions.DependencyInjection the last registration wins when one
        // IConfigStore is resolved, so the app's own store is replaced; the same holds for
        // IDialogService below.
        services.AddSingleton<IConfigStore>(new FileConfigStore(TempConfigPath()));
        var dialogs = new RecordingDialogs();
        services.AddSingleton<IDialogService>(dialogs);
        var provider = services.BuildServiceProvider();
        // Set only after the provider is built, because RecordingDialogs uses it to resolve view
        // models it was not handed.
        dialogs.Services = provider;
        var main = provider.GetRequiredService<MainWindowViewModel>();
        provider.GetRequiredService<IMainWindowComposition>().Wire(main);
        return (main, provider.GetRequiredService<ConfigService>(), dialogs);
    }

    /// <summary>
    /// Clicks the named button of the next message box and hands back its text.
    /// </summary>
    public static IDisposable AnswerMessageBox(string button, out Func<string> text)
    {
        var shown = new List<string>();
        text = () => string.Join("|", shown);
        // The class handler sees every window that opens until the returned IDisposable is
        // disposed, which is why callers wrap it in using.
        return Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            // Windows are matched by type name, so every other window is ignored.
            if (window.GetType().Name != "MessageBoxWindow") return;
            // All TextBlock texts of one box are joined with spaces. Each box adds one entry, and
            // text() joins the entries with "|".
            shown.Add(string.Join(" ", window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text)));
            // The click is posted so it runs after the open event is done. First throws if no
            // button's content equals the given label.
            Dispatcher.UIThread.Post(() => window.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == button)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
        });
    }

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about 10 seconds plus probe time), then throws
    /// TimeoutException. Null means "not yet", and any other value, even "", ends the wait.
    /// </summary>
    public static async Task<T> Eventually<T>(Func<Task<T?>> probe) where T : class
    {
        for (var i = 0; i < 100; i++)
        {
            if (await probe() is { } value) return value;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }

    internal sealed class RecordingDialogs : IDialogService
    {
        public IServiceProvider? Services;
        public List<object> Shown { get; } = [];

        /// <summary>
        /// Records the given view model, or one resolved from the container, and completes at once
        /// with default(T), so callers always see a null result.
        /// </summary>
        public Task<T?> ShowDialogAsync<TViewModel, T>(TViewModel? viewModel = null, bool showOnMain = true) where TViewModel : class
        {
            Shown.Add(viewModel ?? Services!.GetRequiredService<TViewModel>());
            return Task.FromResult(default(T));
        }

        /// <summary>
        /// Closing and plain window showing do nothing here.
        /// </summary>
        public void Close<TViewModel>(object? result = null) where TViewModel : class { }
        public void CloseByWindow<T>() where T : Window { }
        public void Show<T>() where T : Window { }
        public void ShowIndependent<T>() where T : Window { }
    }

    private sealed class InlineDispatcher : IUiDispatcher
    {
        /// <summary>
        /// Runs the action synchronously instead of queueing it on a UI thread.
        /// </summary>
        public void Post(Action action) => action();
        public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    }

    /// <summary>
    /// Discards every toast, so view models can run without a window.
    /// </summary>
    private sealed class NoToast : IToastService
    {
        public void Detach() { }
        public void ShowInfo(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true, Action? onClick = null, Action? onClose = null, string[]? classes = null) { }
        public void ShowSuccess(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true, Action? onClick = null, Action? onClose = null, string[]? classes = null) { }
        public void ShowWarning(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true, Action? onClick = null, Action? onClose = null, string[]? classes = null) { }
        public void ShowError(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true, Action? onClick = null, Action? onClose = null, string[]? classes = null) { }
    }
}
