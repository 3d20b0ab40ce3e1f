/*
 * Display texts for the user info dialog, each returned by a static method. Two of them build a
 * sentence from values the caller passes in.
 */
namespace TibetanTranslate.Localization.Helpers;

/// <summary>
/// 用户信息对话框文本。
/// </summary>
public static class UserInfoDialogRes
{
    // Role type the server sends for an ordinary client account.
    public static string Client() => "icesnow";
    public static string ClientDebug() => "普通用户";
    public static string DesignUserName() => "用户";
    public static string DesignVipExpire() => "2025-12-31";
    public static string DesignRecentExpire() => "100 次将于 7 天后到期";
    public static string DefaultPointRate() => "1.5";
    public static string LoadPoints() => "正在加载积分…";
    public static string PointsRequestFailed() => "积分加载失败";
    public static string ExpireUnknown() => "未知";
    /// <summary>
    /// Count and days are inserted as given through their ToString, so the caller decides their
    /// format; with 100 and 7 the result reads like DesignRecentExpire.
    /// </summary>
    public static string RecentExpireFormat(object count, object days) => $"{count} 次将于 {days} 天后到期";
    public static string LoadPointsEmpty() => "暂无积分信息";
    /// <summary>
    /// A null rate interpolates as an empty string, so the sentence prints with a gap rather than
    /// throwing.
    /// </summary>
    public static string PointRateText(decimal? rate) => $"1 元兑换 {rate} 积分";
    public static string UnauthorizedLogin() => "登录已失效，请重新登录";
}
