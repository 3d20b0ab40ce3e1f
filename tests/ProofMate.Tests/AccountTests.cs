using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Headless.XUnit;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Account;
using Peltebex.ProofMate.Features.Project;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Xunit;

namespace Peltebex.ProofMate.Tests;

/// <summary>
/// Sign-in and settings, through the account view models.
/// </summary>
public class AccountTests
{
    [AvaloniaFact]
    public async Task Login_MalformedPhoneIsRefusedBeforeAnyCall_ValidOneAccepted()
    {
        var vm = AccountTestKit.NewLogin(AccountTestKit.NewConfig(AccountTestKit.TempConfigPath()));
        try
        {
            vm.PhoneNumber = "1380000000x";
            // Completes at once: the number is refused before any request is awaited.
            Assert.True(vm.RequestSmsCodeCommand.ExecuteAsync(null).IsCompleted);
            Assert.True(vm.IsPhoneInvalid);
            Assert.True(vm.CanRequestSms);

            vm.PhoneNumber = "13800000002";
            vm.CheckDataCommand.Execute(nameof(LoginViewModel.PhoneNumber));
            Assert.False(vm.IsPhoneInvalid);
        }
        finally
        {
            vm.Uninstall();
        }
    }

    [AvaloniaFact]
    public async Task Settings_SavedAndKeptAfterReload_LongTriggerRefused()
    {
        var path = AccountTestKit.TempConfigPath();
        var config = AccountTestKit.NewConfig(path);
        await config.SwitchUserAsync("u1", "张三", "token-1");
        var vm = new SettingsViewModel(config, null!);

        vm.Config.FontSize = 24;
        vm.Config.TriggerChar = "ab";
        await vm.SaveSettingsCommand.ExecuteAsync(null);
        Assert.NotEqual(24, AccountTestKit.NewConfig(path).Config.FontSize);

        vm.Config.TriggerChar = "@";
        vm.ErrorTypes[0].IsSelected = true;
        await vm.SaveSettingsCommand.ExecuteAsync(null);

        var reloaded = AccountTestKit.NewConfig(path).Config;
        Assert.Equal(24, reloaded.FontSize);
        Assert.Equal("@", reloaded.TriggerChar);
        Assert.Contains(vm.ErrorTypes[0].Key, reloaded.SpellCheckTypeList);
    }
}

/// <summary>
/// Password sign-in against the stand-in server.
/// </summary>
[Collection("StandInServer")] // one server at a time: each fixture sets the process-wide server URL
public class AccountServerTests(StandInServer server)
{
    private readonly HttpClient http = new();

    [AvaloniaFact]
    public async Task Login_WrongPasswordIsRefused_RightOneSignsIn()
    {
        var config = AccountTestKit.NewConfig(AccountTestKit.TempConfigPath());
        var vm = AccountTestKit.NewLogin(config);
        try
        {
            await vm.RefreshCaptchaCommand.ExecuteAsync(null);
            vm.UserName = "alice";
            vm.Password = "wrong";
            vm.Captcha = await CaptchaAnswer(vm);
            await vm.LoginCommand.ExecuteAsync(null);
            Assert.False(config.Config.IsLoggedIn);

            // The refused attempt fetched a new captcha image.
            vm.Password = "alice123";
            vm.Captcha = await CaptchaAnswer(vm);
            await vm.LoginCommand.ExecuteAsync(null);
            Assert.True(config.Config.IsLoggedIn);
            Assert.Equal("alice", config.Config.UserName);
        }
        finally
        {
            vm.Uninstall();
        }
    }

    /// <summary>
    /// The answer the server keeps for the captcha the view model last fetched (its id is private
    /// to the view model and only sent to the server).
    /// </summary>
    private Task<string> CaptchaAnswer(LoginViewModel vm)
    {
        var id = (string)typeof(LoginViewModel).GetField("sidGuid_", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vm)!;
        return http.GetStringAsync($"{server.Url}/test/captcha?id={id}");
    }
}

internal static class AccountTestKit
{
    public static string TempConfigPath() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "proofmate_config.json");

    public static ConfigService NewConfig(string path) => new(new FileConfigStore(path), new NoUserConfigApi(), new InlineDispatcher());

    /// <summary>
    /// No project is open: the session close after sign-in only logs that it has no host.
    /// </summary>
    public static LoginViewModel NewLogin(IConfigService config) =>
        new(config, (ProjectSessionViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ProjectSessionViewModel)), new NoToast());

    private sealed class NoUserConfigApi : IUserConfigApi
    {
        public Task<TibetanTongApiResponse<UserConfig>?> GetUserConfigAsync(string token, CancellationToken cancellationToken = default)
            => throw new InvalidOperationException();
    }

    private sealed class InlineDispatcher : IUiDispatcher
    {
        public void Post(Action action) => action();
        public Task InvokeAsync(Action action) { action(); return Task.CompletedTask; }
    }

    private sealed class NoToast : IToastService
    {
        public void Detach() { }
        public void ShowInfo(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true, Action? onClick = null, Action? onClose = null, string[]? classes = null) { }
        public void ShowSuccess(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true, Action? onClick = null, Action? onClose = null, string[]? classes = null) { }
        public void ShowWarning(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true, Action? onClick = null, Action? onClose = null, string[]? classes = null) { }
        public void ShowError(string content, TimeSpan? expiration = null, bool showIcon = true, bool showClose = true, Action? onClick = null, Action? onClose = null, string[]? classes = null) { }
    }
}
