/*
 * Backs a user-info dialog by holding the name, role, points, ad points, expiry texts and rate
 * text as observable properties, and by deriving usage counts at two points per use. The
 * FetchPointsAsync command fills everything. It reads the token from the config service, asks
 * UserPointsService for the available points, and maps a null, failed or empty reply onto
 * LoadingText. On success it copies the data, raises change notices for the derived properties and
 * picks the nearest points-expiry entry, after which the point rate is read from the user config.
 * A parameterless constructor wires in inner design-time stubs and sample values for previewers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;
using TibetanTranslate.Localization.Helpers;

namespace Peltebex.ProofMate.Features.Account;

/// <summary>
/// 用户信息对话框的视图模型
/// 展示用户名、积分余额、会员有效期等信息
/// </summary>
public partial class UserInfoDialogViewModel : ViewModelBase
{
    private readonly IConfigService _configService;
    private readonly IDialogService _dialogs;
    private readonly UserPointsService _userPoints;
    
    [ObservableProperty]
    private string _userName;
    
    [ObservableProperty]
    private string? _vipExpireText;

    [ObservableProperty]
    private string _loadingText;

    /// <summary>
    /// 角色类型
    /// </summary>
    [ObservableProperty]
    private string _roleType;

    /// <summary>
    /// 积分费率文本
    /// </summary>
    [ObservableProperty]
    private string _pointRateText;

    /// <summary>
    /// 积分余额
    /// </summary>
    [ObservableProperty]
    private int _points;

    /// <summary>
    /// 广告获取积分
    /// </summary>
    [ObservableProperty]
    private int _adPoints;

    /// <summary>
    /// 最近积分到期文本
    /// </summary>
    [ObservableProperty]
    private string? _recentExpireText;
    
    public UserInfoDialogViewModel(
        IConfigService configService,
        IDialogService dialogs,
        UserPointsService userPoints)
    {
        _configService = configService;
        _dialogs = dialogs;
        _userPoints = userPoints;
       
        // Backing fields are set directly so the non-nullable strings start empty without raising
        // change notifications during construction.
        _userName = string.Empty;
        _loadingText = string.Empty;
        _roleType = string.Empty;
        _pointRateText = string.Empty;
    }

    /// <summary>
    /// Display form of RoleType: when RoleType equals the Client resource text, the ClientDebug
    /// text is shown instead, otherwise RoleType itself. Because it is computed, FetchPointsAsync
    /// raises its change notice by hand after setting RoleType.
    /// </summary>
    public string RoleTypeText
    {
        get
        {
            if (RoleType == UserInfoDialogRes.Client())
            {
                return UserInfoDialogRes.ClientDebug();
            }
            return RoleType;
        }
    }

    /// <summary>
    /// 充值获取次数（每2积分=1次）
    /// </summary>
    public int RechargeTimes => Points / 2;

    /// <summary>
    /// 广告获取次数（每2积分=1次）
    /// </summary>
    public int GiftTimes => AdPoints / 2;

    /// <summary>
    /// 总可用次数
    /// </summary>
    public int TotalTimes => RechargeTimes + GiftTimes;

    /// <summary>
    /// 带默认值的构造函数，用于设计时预览
    /// </summary>
    public UserInfoDialogViewModel() : this(
        DesignServices.ConfigService,
        DesignServices.DialogService,
        new UserPointsService(DesignServices.HttpApiClient))
    {
        // Sample values for previewers; with 100 points and 20 ad points the derived counts read
        // 50 recharge uses, 10 gift uses and 60 in total.
        UserName = UserInfoDialogRes.DesignUserName();
        VipExpireText = UserInfoDialogRes.DesignVipExpire();
        RoleType = UserInfoDialogRes.Client();
        Points = 100;
        AdPoints = 20;
        RecentExpireText = UserInfoDialogRes.DesignRecentExpire();
        PointRateText = UserInfoDialogRes.DefaultPointRate();
    }

    /// <summary>
    /// 设计时预览实例
    /// </summary>
    public static UserInfoDialogViewModel CreateDesignInstance() => new();

    /// <summary>
    /// 设计时专用服务，提供模拟数据
    /// </summary>
    private static class DesignServices
    {
        /// <summary>
        /// Shared static stubs, so every design-time instance reuses the same config, dialog and
        /// HTTP objects.
        /// </summary>
        public static readonly IConfigService ConfigService = new DesignConfigService();
        public static readonly IDialogService DialogService = new DesignDialogService();
        public static readonly IHttpApiClient HttpApiClient = new DesignHttpApiClient();
    }
        
    private sealed class DesignConfigService : IConfigService
    {
        private readonly Models.AppConfig _config = new();
        
        public Models.AppConfig Config => _config;
        public Models.UserConfig? UserConfig => null;
        public bool CanDeleteActivityLog => false;
        public string ConfigFilePath => string.Empty;
        
        public void LoadConfig() { }
        public void SaveConfig() { }
        public Task SaveConfigAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        /// <summary>
        /// Returns a fixed user config with a point rate of 1.5 so the rate text has a value to
        /// format in previews.
        /// </summary>
        public Task<Models.UserConfig?> GetUserConfigAsync(CancellationToken cancellationToken = default) 
            => Task.FromResult<Models.UserConfig?>(new Models.UserConfig { PointRate = 1.5M });
        public Task SwitchUserAsync(string userId, string userName, string token, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task ClearSessionAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public void AddRecentFolder(string folderPath) { }
        public void RemoveRecentFolder(string folderPath) { }
        public void ClearRecentFolders() { }
    }
    
    private sealed class DesignDialogService : IDialogService
    {
        public void Close<TViewModel>(object? result = null) where TViewModel : class { }
        public void CloseByWindow<T>() where T : Avalonia.Controls.Window { }
        public Task<T?> ShowDialogAsync<TViewModel, T>(TViewModel? viewModel = null, bool showOnMain = true) where TViewModel : class 
            => Task.FromResult<T?>(default);
        public void Show<T>() where T : Avalonia.Controls.Window { }
        public void ShowIndependent<T>() where T : Avalonia.Controls.Window { }
    }

    /// <summary>
    /// 设计时专用 HTTP API 客户端
    /// </summary>
    private sealed class DesignHttpApiClient : IHttpApiClient
    {
        /// <summary>
        /// Every request returns default, null, an empty string, Stream.Null or a new empty
        /// response message, so nothing is sent over the network at design time.
        /// </summary>
        public Task<T?> GetWithTokenAsync<T>(string url, string token, CancellationToken cancellationToken = default) => Task.FromResult<T?>(default);
        public Task<T?> GetAsync<T>(string url, IReadOnlyDictionary<string, string>? queryParameters = null, CancellationToken cancellationToken = default) => Task.FromResult<T?>(default);
        public Task<Stream> GetStreamAsync(string url, IReadOnlyDictionary<string, string> queryParameters, CancellationToken cancellationToken = default) => Task.FromResult<Stream>(Stream.Null);
        public Task<TResponse?> PostAsync<TRequest, TResponse>(string url, TRequest data, CancellationToken cancellationToken = default) => Task.FromResult<TResponse?>(default);
        public Task<Models.ApiResponse<TResponse?>?> PostWithHeaderAsync<TRequest, TResponse>(string url, TRequest data, CancellationToken cancellationToken = default) => Task.FromResult<Models.ApiResponse<TResponse?>?>(null);
        public Task<Models.ApiResponse<Stream>?> PostStreamWithHeaderAsync<TRequest>(string url, TRequest data, string token, CancellationToken cancellationToken = default) => Task.FromResult<Models.ApiResponse<Stream>?>(null);
        public Task<Models.ApiResponse<TResponse?>?> PostFileWithHeaderAsync<TResponse>(string url, Stream fileStream, string fileName, string language, string token, string encryptedType = "2", CancellationToken cancellationToken = default) => Task.FromResult<Models.ApiResponse<TResponse?>?>(null);
        public Task<string> GetStringAsync(string url, CancellationToken cancellationToken = default) => Task.FromResult(string.Empty);
        public Task<System.Net.Http.HttpResponseMessage> PostRawAsync(string url, System.Net.Http.HttpContent content, CancellationToken cancellationToken = default) => Task.FromResult(new System.Net.Http.HttpResponseMessage());
    }

    /// <summary>
    /// 关闭对话框
    /// </summary>
    [RelayCommand]
    private void Close()
    {
        // Closes through the dialog service keyed by this view model type, with the default null
        // result.
        _dialogs.Close<UserInfoDialogViewModel>();
    }
    
    [RelayCommand]
    private async Task FetchPointsAsync()
    {
        try
        {
            // Shown while the request runs; each failure branch below overwrites it with an error
            // text, and the data path clears it.
            LoadingText = UserInfoDialogRes.LoadPoints();

            var token = _configService.Config.Token;
            var result = await _userPoints.GetAvailableAsync(token);
            // Three failure shapes are told apart: no reply at all, a reply whose IsSuccess is
            // false (its Msg becomes the message), and a successful reply with no Data.
            if (result == null)
            {
                LoadingText = UserInfoDialogRes.PointsRequestFailed();
            }
            else if (!result.IsSuccess())
            {
                LoadingText = result.Msg;
            }
            else if (result.Data != null)
            {
                Points = result.Data.Points;
                AdPoints = result.Data.AdPoints;

                // RechargeTimes, GiftTimes and TotalTimes are computed from Points and AdPoints
                // and have no notifications of their own, so bound views would keep stale counts
                // without these calls; for example 7 points and 3 ad points give 3 + 1 = 4 uses,
                // since each count drops the odd point.
                OnPropertyChanged(nameof(RechargeTimes));
                OnPropertyChanged(nameof(GiftTimes));
                OnPropertyChanged(nameof(TotalTimes));

                // A missing VIP date falls back to the unknown-expiry text; a present one is
                // formatted as year-month-day.
                VipExpireText = result.Data.VipExpireDate?.ToString("yyyy-MM-dd") ?? UserInfoDialogRes.ExpireUnknown();
                RoleType = result.Data.RoleType;
                OnPropertyChanged(nameof(RoleTypeText));

                // Reset first so an empty map, unparsable keys or a target with fewer than two
                // points all leave the unknown text rather than an earlier value.
                RecentExpireText = UserInfoDialogRes.ExpireUnknown();
                var expireMap = result.Data.PointsExpireDay;
                if (expireMap is not null && expireMap.Count > 0)
                {
                    // Two minima are tracked in one pass: fallback is the smallest day of any
                    // sign, nearest the smallest non-negative day; nearest wins whenever any
                    // non-negative day exists.
                    int? nearestDays = null;
                    int nearestPoints = 0;
                    int? fallbackDays = null;
                    int fallbackPoints = 0;

                    foreach (var pair in expireMap)
                    {
                        // Keys that are not whole numbers are skipped and count toward neither
                        // minimum.
                        if (!int.TryParse(pair.Key, out var day))
                        {
                            continue;
                        }

                        var pts = pair.Value;
                        // Strict less-than keeps the first entry met when two keys parse to the
                        // same day, such as "7" and "07".
                        if (!fallbackDays.HasValue || day < fallbackDays.Value)
                        {
                            fallbackDays = day;
                            fallbackPoints = pts;
                        }

                        // Negative days only take part in the fallback.
                        if (day < 0)
                        {
                            continue;
                        }

                        if (!nearestDays.HasValue || day < nearestDays.Value)
                        {
                            nearestDays = day;
                            nearestPoints = pts;
                        }
                    }

                    // Example: {"-3":4, "2":5, "9":8} gives fallback -3 and nearest 2, so the
                    // target is 2 days with 5 points; with only {"-3":4} the target becomes -3
                    // days with 4 points.
                    var targetDays = nearestDays ?? fallbackDays;
                    var targetPoints = nearestDays.HasValue ? nearestPoints : fallbackPoints;

                    // A zero or negative point count leaves the unknown text in place.
                    if (targetDays.HasValue && targetPoints > 0)
                    {
                        // Points become uses at two per use, so 5 points give 2 uses, while 1
                        // point gives 0 and shows the unknown text.
                        var recentCount = targetPoints / 2;
                        RecentExpireText = recentCount > 0
                            ? UserInfoDialogRes.RecentExpireFormat(recentCount, targetDays)
                            : UserInfoDialogRes.ExpireUnknown();
                    }
                }

                // Cleared only on the data path, hiding the loading message once the values are in
                // place.
                LoadingText = string.Empty;
            }
            else
            {
                LoadingText = UserInfoDialogRes.LoadPointsEmpty();
            }

            // Runs after every branch above, including the failures, so the rate text is refreshed
            // even when points could not be loaded; a null config passes a null rate to the
            // formatter.
            var userConfig = await _configService.GetUserConfigAsync();
            PointRateText = UserInfoDialogRes.PointRateText(userConfig?.PointRate);
        }
        catch (UnauthorizedAccessException)
        {
            // An unauthorized error shows the login prompt instead of its own message.
            LoadingText = UserInfoDialogRes.UnauthorizedLogin();
        }
        catch (Exception ex)
        {
            // Any other exception from either await puts its message into LoadingText; properties
            // set before the throw keep their new values.
            LoadingText = ex.Message;
        }
    }

    /// <summary>
    /// Opens the points log dialog with a null view model and showOnMain set to false, awaiting it
    /// and ignoring its bool result.
    /// </summary>
    [RelayCommand]
    private async Task OpenPointsLogAsync()
    {
        await _dialogs.ShowDialogAsync<PointsLogDialogViewModel, bool>(null, false);
    }
}
