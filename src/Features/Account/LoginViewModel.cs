/*
 * Drives a login window that offers three ways to sign in. In scan-code login, a server-sent event
 * stream delivers a session id. That id is used to fetch a key number, which a one-second timer
 * refreshes every 60 seconds, and a later Auth event logs in with the same id. Account login sends
 * user name, password and a captcha answer tied to a GUID fetched with the captcha image. Phone
 * login uses an SMS code. Every successful login ends in GainUserInfo, which reads the token from
 * the Authorization response header, fetches the user, closes the window, switches the configured
 * user and closes the project session. The timer and stream start in the constructor and run until
 * Uninstall is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Bindings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EditHistoryStrings;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Features.Project;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Account;

/// <summary>
/// 登录视图模型
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    /// <summary>
    /// Header name used both to send the stream session id or captcha GUID to the server and to
    /// read the login token back from the login response headers.
    /// </summary>
    private const string AuthorizationHeader = "Authorization";
    private readonly IConfigService _configService;
    private readonly ProjectSessionViewModel projectSession_;
    private readonly IToastService toastService_;

    /// <summary>
    /// Set by the window after construction; every use is null-conditional, so toasts and closing
    /// are silently skipped while these are unset.
    /// </summary>
    public WindowToastManager? ToastManager { get; set; }
    public Action? CloseAction { get; set; }

    [ObservableProperty]
    private string _userName = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _captcha = string.Empty;

    [ObservableProperty]
    private bool _isUsernameInvalid;

    [ObservableProperty]
    private bool _isPasswordInvalid;

    [ObservableProperty]
    private bool _isCaptchaInvalid;

    [ObservableProperty]
    private Bitmap? _captchaImage;

    /// <summary>
    /// GUID generated by each PullCaptcha call and sent again in the account-login request, so the
    /// server can match the captcha answer to the image; empty until the first image is fetched.
    /// </summary>
    private string sidGuid_ = string.Empty;

    [ObservableProperty]
    private string _keyNumber = string.Empty;

    [ObservableProperty]
    private string _countdownText = string.Empty;

    /// <summary>
    /// Seconds left before the key number is refreshed; each tick subtracts one and a refresh
    /// resets it to 60.
    /// </summary>
    private int countingTimes_ = 60;

    private DispatcherTimer? _wsHeartbeatTimer;

    /// <summary>
    /// Session id from the stream's Connected event; RefreshCaptchaAsync does nothing while it is
    /// empty, and AuthenticateAsync sends it as the whole login request.
    /// </summary>
    private string _wsSid = string.Empty;

    /// <summary>
    /// Shared by the stream read and AuthenticateAsync; its cancellation state is how CancelMyself
    /// tells a deliberate shutdown from a real failure.
    /// </summary>
    private CancellationTokenSource? _wsCts;
    private EventStreamClient? sseClient_;

    [ObservableProperty]
    private string _phoneNumber = string.Empty;

    [ObservableProperty]
    private string _smsCode = string.Empty;

    [ObservableProperty]
    private string _regPassword = string.Empty;

    [ObservableProperty]
    private string _regConfirmPassword = string.Empty;

    [ObservableProperty]
    private bool _isPhoneInvalid;

    [ObservableProperty]
    private bool _isSmsInvalid;

    [ObservableProperty]
    private bool _isRegPasswordInvalid;

    [ObservableProperty]
    private bool _isRegConfirmPasswordInvalid;

    [ObservableProperty]
    private string _smsButtonText = TextTable.RequestSmsCodeButtonText();

    [ObservableProperty]
    private bool _canRequestSms = true;

    /// <summary>
    /// Starts the timer and the stream at once, so the owner must call Uninstall to stop both.
    /// </summary>
    public LoginViewModel(IConfigService configService, ProjectSessionViewModel projectSession, IToastService toastService)
    {
        _configService = configService;
        projectSession_ = projectSession;
        InitializeWsTimer();
        toastService_ = toastService;
    }

    private void InitializeWsTimer()
    {
        // 初始化计时器，1秒间隔
        _wsHeartbeatTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromSeconds(1),
        };

        //  初始化WebSocket取消标记
        _wsCts = new CancellationTokenSource();
        // 绑定Tick事件（UI线程直接更新，无需Dispatcher）
        _wsHeartbeatTimer.Tick += WsHeartbeat_Tick;
        _wsHeartbeatTimer.Start();

        // Reading runs on the thread pool so the constructor does not wait for the connection; the
        // task is discarded, so failures surface only through HandleSSEEventException.
        sseClient_ = new EventStreamClient(null);
        _ = Task.Run(InitSseClient);
    }

    /// <summary>
    /// Cancels the stream and token first, so pending reads end with exceptions that CancelMyself
    /// recognises as self-inflicted. It then stops and detaches the timer and disposes everything.
    /// Disposal comes after Cancel because cancelling a disposed token source throws. All fields
    /// end up null, so a second call does nothing.
    /// </summary>
    public void Uninstall()
    {
        sseClient_?.Cancel2();
        _wsCts?.Cancel();
        _wsHeartbeatTimer?.Stop();
        if (_wsHeartbeatTimer != null)
        {
            _wsHeartbeatTimer.Tick -= WsHeartbeat_Tick;
        }

        _wsHeartbeatTimer = null;
        _wsCts?.Dispose();
        sseClient_?.Dispose();
        _wsCts = null;
        sseClient_ = null;
    }

    private bool CancelMyself(Exception ex)
    {
        // True only when our own token was cancelled and the exception is a cancellation or an
        // IOException wrapping a socket error. After Uninstall the field is null, the comparison
        // with true fails, and the result is false. An IOException with a socket error while the
        // token is not cancelled therefore still counts as a real error.
        return _wsCts?.IsCancellationRequested == true && (ex is OperationCanceledException || ex is IOException ioEx && ioEx.InnerException is System.Net.Sockets.SocketException);
    }


    /// <summary>
    /// Runs on the UI thread. Starting from 60, ticks show 59 down to 1; on the 60th tick the key
    /// is refreshed and the counter returns to 60. RefreshCaptchaAsync catches its own exceptions,
    /// so this async void handler does not throw.
    /// </summary>
    private async void WsHeartbeat_Tick(object? sender, EventArgs e)
    {
        countingTimes_--;
        if (countingTimes_ <= 0)
        {
            await RefreshCaptchaAsync();
            countingTimes_ = 60;
        }
        else
        {
            CountdownText = $"{countingTimes_}秒后自动刷新";
        }
    }

    private async Task InitSseClient()
    {
        // Passing the shared token lets Uninstall end this read.
        await sseClient_!.ReadEventsAsync(ApiEndpoints.GetAideSseStreamUrl(), SSEMessageEventCallback, HandleSSEEventException, _wsCts!.Token);
    }

    private Task HandleSSEEventException(Exception e)
    {
        // 兼容取消任务的场景
        if (CancelMyself(e))
        {
            return Task.CompletedTask;
        }

        // The error callback may arrive off the UI thread, so the toast is queued on the
        // dispatcher and not awaited.
        Dispatcher.UIThread.InvokeAsync(() => ToastManager?.ShowError(e.Message));
        AvaloniaLogExt.Error(e);
        return Task.CompletedTask;
    }

    private async Task SSEMessageEventCallback(string data)
    {
        // A Connected event stores the session id and fetches the key at once. An Auth event means
        // the server confirmed the code, so login proceeds with that id. Listed informational
        // types and a null message or type are ignored, while any other type value throws.
        var msg = JsonHelper.Deserialize<SseMessage>(data);

        switch (msg?.Type)
        {
            case SseMessageTypeEnum.Connected:
                _wsSid = msg.Msg ?? string.Empty;
                await RefreshCaptchaAsync();
                Console.WriteLine("接收消息：" + msg.Msg);
                break;
            case SseMessageTypeEnum.Auth:
                Console.WriteLine("透传Token验证成功");
                await AuthenticateAsync(_wsCts!.Token);
                break;
            default:
                throw new ArgumentOutOfRangeException();
            case SseMessageTypeEnum.Heartbeat:
                break;
            case SseMessageTypeEnum.Normal:
                break;
            case SseMessageTypeEnum.Notice:
                break;
            case SseMessageTypeEnum.BizPush:
                break;
            case null:
                break;
        }
    }

    private async Task RefreshCaptchaAsync()
    {
        // Without a session id there is nothing to request a key for, so the timer tick does
        // nothing until Connected has arrived.
        if (string.IsNullOrEmpty(_wsSid))
        {
            return;
        }

        try
        {
            var response = await ApiClient.PostAsync<TibetanTongApiResponse<string>>(ApiEndpoints.GetAideSseCaptchaUrl(), new Dictionary<string, string>()
            {
                { AuthorizationHeader, _wsSid },
            });
            // A null result means the body could not be parsed. A non-success response shows
            // nothing and leaves the previous key in place.
            if (response == null)
            {
                await Dispatcher.UIThread.InvokeAsync(() => ToastManager?.ShowError(TextTable.CaptchaResponseParseFailed()));
                return;
            }

            if (response.IsSuccess())
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // A null Data shows the invalid-code text instead of a blank key.
                    KeyNumber = response.Data ?? TextTable.InvalidCodeText();
                    CountdownText = $"{60}{TextTable.AutoRefreshCountdownSuffix()}";
                });
            }
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error(ex);
            await Dispatcher.UIThread.InvokeAsync(() => ToastManager?.ShowError(ex.Message));
        }
    }

    /// <summary>
    /// Replaces the captcha image; concurrent runs are disabled because each fetch overwrites
    /// sidGuid_, and overlapping fetches could leave the image and GUID mismatched.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RefreshCaptcha(Window? window)
    {
        CaptchaImage = await PullCaptcha();
    }

    /// <summary>
    /// Logs in with the stream session id alone. On rejection it shows the error and fetches a
    /// fresh captcha image on the UI thread. Any exception, cancellation included, ends in an error
    /// toast.
    /// </summary>
    private async Task AuthenticateAsync(CancellationToken token)
    {
        try
        {
            var response = await ApiClient.PostAsPerJsonAsync<LoginRequest, TibetanTongApiResponse<string>>(
                ApiEndpoints.GetAideSseLoginUrl(),
                new LoginRequest(_wsSid),
                token);

            if (!response.IsSuccess())
            {
                await Dispatcher.UIThread.InvokeAsync(() => ToastManager?.ShowError(response.Error));
                await Dispatcher.UIThread.InvokeAsync(async () => { CaptchaImage = await PullCaptcha(); });
                return;
            }

            await GainUserInfo(response);
        }
        catch (Exception ex)
        {
            await Dispatcher.UIThread.InvokeAsync(() => ToastManager?.ShowError(ex.Message));
        }
    }

    private async Task GainUserInfo(ApiResponse<TibetanTongApiResponse<string>> response)
    {
        // A response without the header, or user info with null data, returns quietly with no
        // message, and the window stays open.
        if (!response.Headers.TryGetValues(AuthorizationHeader, out var enumerable))
        {
            return;
        }
        var token = enumerable.First();
        var resp = await ApiClient.PostAsync<TibetanTongApiResponse<UserInfo>>(ApiEndpoints.GetAideSseUserInfoUrl(), token);
        var info = resp?.Data;
        if (info == null)
        {
            return;
        }

        // The window closes first; the user is then switched with the token, the open project
        // session is closed, and a greeting is shown.
        await Dispatcher.UIThread.InvokeAsync(() => CloseAction?.Invoke());

        await _configService.SwitchUserAsync(info.IdString, info.Name, token);
        await projectSession_.CloseProjectSessionAsync();

        await Dispatcher.UIThread.InvokeAsync(() => toastService_.ShowInfo(TextTable.GreetingPrefixText() + info.Name + TextTable.GreetingSuffixText()));
    }

    [RelayCommand]
    private void CheckData(string? propertyName)
    {
        // A null or blank name checks only the three account-login fields, which is how Login uses
        // it.
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            IsUsernameInvalid = string.IsNullOrWhiteSpace(UserName);
            IsPasswordInvalid = string.IsNullOrWhiteSpace(Password);
            IsCaptchaInvalid = string.IsNullOrWhiteSpace(Captcha);
            return;
        }

        // A named property re-checks just that field. A registration password of "abc12" has
        // length 5 and is flagged. The confirmation must match RegPassword exactly, ordinal and
        // case-sensitive. Unknown names change nothing.
        switch (propertyName)
        {
            case nameof(UserName):
                IsUsernameInvalid = string.IsNullOrWhiteSpace(UserName);
                break;
            case nameof(Password):
                IsPasswordInvalid = string.IsNullOrWhiteSpace(Password);
                break;
            case nameof(Captcha):
                IsCaptchaInvalid = string.IsNullOrWhiteSpace(Captcha);
                break;
            case nameof(PhoneNumber):
                IsPhoneInvalid = !IsValidPhone(PhoneNumber);
                break;
            case nameof(SmsCode):
                IsSmsInvalid = string.IsNullOrWhiteSpace(SmsCode);
                break;
            case nameof(RegPassword):
                IsRegPasswordInvalid = string.IsNullOrWhiteSpace(RegPassword) || RegPassword.Length < 6;
                break;
            case nameof(RegConfirmPassword):
                IsRegConfirmPasswordInvalid = string.IsNullOrWhiteSpace(RegConfirmPassword) ||
                                              !string.Equals(RegPassword, RegConfirmPassword, StringComparison.Ordinal);
                break;
        }
    }

    [RelayCommand]
    private void CheckFocus(string? propertyName)
    {
        // Clears the error flag of the field that gained focus, so the error reappears only on the
        // next check; unknown names change nothing.
        switch (propertyName)
        {
            case nameof(UserName):
                IsUsernameInvalid = false;
                break;
            case nameof(Password):
                IsPasswordInvalid = false;
                break;
            case nameof(Captcha):
                IsCaptchaInvalid = false;
                break;
            case nameof(PhoneNumber):
                IsPhoneInvalid = false;
                break;
            case nameof(SmsCode):
                IsSmsInvalid = false;
                break;
            case nameof(RegPassword):
                IsRegPasswordInvalid = false;
                break;
            case nameof(RegConfirmPassword):
                IsRegConfirmPasswordInvalid = false;
                break;
        }
    }

    /// <summary>
    /// 验证码 MD5
    /// </summary>
    /// <param name="number"></param>
    /// <returns></returns>
    internal static string ComputeSaltedHash(string number)
    {
        // Prefixes the number with a fixed text from TextTable before hashing; RequestSmsCode
        // sends the result with the phone number.
        return ComputeMd5Hash($@"{TextTable.CaptchaMd5RandomPrefix()}{number}");
    }

    internal static string ComputeMd5Hash(string input)
    {
        // Null or empty input returns an empty string without hashing.
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        using var md5 = MD5.Create();
        byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
        // Hashes the UTF-8 bytes into a 16-byte MD5 digest, then appends each byte formatted with
        // the TextTable format string.
        byte[] hashBytes = md5.ComputeHash(inputBytes);

        var sb = new System.Text.StringBuilder();
        foreach (byte b in hashBytes)
        {
            sb.Append(b.ToString(TextTable.CaptchaMd5HexFormat()));
        }

        return sb.ToString();
    }

    [RelayCommand]
    private void OpenCustomerService()
    {
        CustomerServiceLink.Open(_configService.Config.CustomerServiceUrl);
    }

    private async Task<Bitmap?> PullCaptcha()
    {
        try
        {
            sidGuid_ = Guid.NewGuid().ToString(TextTable.GetEntry369());
            await using var stream = await ApiClient.StreamPostAsync(
                ApiEndpoints.GetAideSseCaptchaImageUrl(),
                new Dictionary<string, string>()
                {
                    { AuthorizationHeader, sidGuid_ },
                });

            // The bitmap is decoded from the stream here, before the stream is disposed at the end
            // of the try block.
            return new Bitmap(stream);
        }
        catch (Exception e)
        {
            ToastManager?.ShowError(e.Message);
        }

        return null;
    }

    [RelayCommand]
    private async Task Login()
    {
        // Checks all three account fields and sends the request only when none is flagged.
        CheckData(null);

        if (!IsUsernameInvalid && !IsPasswordInvalid && !IsCaptchaInvalid)
        {
            await LoginInfo();
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task PhoneLogin()
    {
        // Sets the phone and SMS error flags for display, then submits.
        IsPhoneInvalid = !IsValidPhone(PhoneNumber);
        IsSmsInvalid = string.IsNullOrWhiteSpace(SmsCode);

        try
        {
            await SubmitPhoneLogin();

            // Runs after SubmitPhoneLogin returns, and that method catches its own errors, so the
            // fields are cleared whether or not the login succeeded.
            PhoneNumber = string.Empty;
            SmsCode = string.Empty;
            RegPassword = string.Empty;
            RegConfirmPassword = string.Empty;
        }
        catch (Exception ex)
        {
            ToastManager?.ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Logs in with phone number and SMS code; failures are shown as toasts and not rethrown.
    /// </summary>
    private async Task SubmitPhoneLogin()
    {
        try
        {
            var response = await ApiClient.PostAsPerJsonAsync<LoginRequest, TibetanTongApiResponse<string>>(
                ApiEndpoints.GetAideSseLoginUrl(),
                new LoginRequest(PhoneNumber, SmsCode));

            if (!response.IsSuccess())
            {
                ToastManager?.ShowError(response.Error);
                return;
            }

            await GainUserInfo(response);
        }
        catch (Exception ex)
        {
            ToastManager?.ShowError(ex.Message);
        }
    }

    private async Task LoginInfo()
    {
        try
        {
            // Sends sidGuid_ with the captcha answer. On rejection a new image is fetched, because
            // the old GUID's captcha is replaced.
            var response = await ApiClient.PostAsPerJsonAsync<LoginRequest, TibetanTongApiResponse<string>>(
                ApiEndpoints.GetAideSseLoginUrl(),
                new LoginRequest(UserName, Password, sidGuid_, Captcha));

            if (!(response?.IsSuccess() ?? false))
            {
                ToastManager?.ShowError(response.Error);
                CaptchaImage = await PullCaptcha();
                return;
            }

            await GainUserInfo(response);
        }
        catch (Exception ex)
        {
            ToastManager?.ShowError(ex.Message);
        }
    }

    private static bool IsValidPhone(string phone)
    {
        // Blank input is invalid; anything else must match the pattern from TextTable.
        if (string.IsNullOrWhiteSpace(phone))
        {
            return false;
        }

        // 基础手机号格式校验，根据项目实际规则可调整
        return Regex.IsMatch(phone, TextTable.PhoneValidationRegex());
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RequestSmsCode()
    {
        // An invalid number is flagged and reported without sending any request.
        if (!IsValidPhone(PhoneNumber))
        {
            IsPhoneInvalid = true;
            ToastManager?.ShowError(TextTable.PhoneInvalidFormat());
            return;
        }

        try
        {
            // The button stays disabled through the request and the whole countdown; the finally
            // block restores the text and enables it on every exit path.
            CanRequestSms = false;
            var response = await ApiClient.PostAsync<CaptchaDto, TibetanTongApiResponse<string>>(
                ApiEndpoints.GetAideSseSmsCaptchaUrl(),
                new CaptchaDto(PhoneNumber, ComputeSaltedHash(PhoneNumber)));

            if (response == null)
            {
                ToastManager?.ShowError(TextTable.SmsResponseParseFailed());
                return;
            }

            if (response.IsSuccess())
            {
                ToastManager?.ShowSuccess(TextTable.SmsCodeSent());
                // 初始化倒计时
                var smsCountdownSeconds = 60;
                // On success the button shows 60, 59, … 1, about one second apart. The command
                // keeps running for the whole countdown, so a second request cannot start.
                while (smsCountdownSeconds > 0)
                {
                    SmsButtonText = $"{smsCountdownSeconds}{TextTable.SecondsCounterSuffix()}";
                    // 等待1秒
                    await Task.Delay(1000);
                    smsCountdownSeconds--;
                }
            }
            else if (response.IsUserLimit())
            {
                ToastManager?.ShowWarning(TextTable.SmsDailyLimitExceeded());
            }
            else
            {
                ToastManager?.ShowError(response.Msg);
            }
        }
        catch (TaskCanceledException)
        {
            // 正常取消倒计时
        }
        catch (Exception ex)
        {
            ToastManager?.ShowError(ex.Message);
        }
        finally
        {
            // 重置按钮文本和可用状态
            SmsButtonText = TextTable.RequestSmsCodeButtonText();
            CanRequestSms = true;
        }
    }
}
