/*
 * Constant texts the main window uses while starting up, checking the login session, switching to
 * offline mode and offering updates, plus a few names and format strings that are not messages.
 */
namespace Peltebex.ProofMate.Resources;

/// <summary>
/// 界面与日志文本（主窗口启动、登录校验、更新）。
/// </summary>
public static class Strings
{
    /// <summary>
    /// One message for the start of loading and one for each of seven numbered startup stages, with
    /// a failure text after them.
    /// </summary>
    public const string MainWindowLoadedStart = "主窗口已加载，开始初始化";
    public const string MainWindowStage1Done = "初始化阶段1完成";
    public const string MainWindowStage2Done = "初始化阶段2完成";
    public const string MainWindowStage3Done = "初始化阶段3完成";
    public const string MainWindowStage4Done = "初始化阶段4完成";
    public const string MainWindowStage5Done = "初始化阶段5完成";
    public const string MainWindowStage6Done = "初始化阶段6完成";
    public const string MainWindowStage7Done = "初始化阶段7完成";
    public const string MainWindowBootstrapError = "主窗口初始化失败";
    // Passed to ImageViewerViewModel.LoadDefaultImageCommand: the sample image's path.
    public const string LoadDefaultImageDone = "Assets/hedgehog.png";
    // x:Name of the SearchPaneView and of its TreeDataGrid in the main window.
    public const string SearchPaterViewName = "SearchPaneView";
    public const string MyTreeGridName = "MyTreeGrid";
    /// <summary>
    /// Values ending in a colon are prefixes that detail text follows.
    /// </summary>
    public const string AutoCheckUpdateFailed = "自动检查更新失败：";
    public const string AutoVerifySessionExhausted = "登录态校验重试次数已用完";
    public const string AutoVerifySessionError = "登录态校验出错";
    public const string ApplicationCommandsHostNotAttached = "应用命令宿主未附加";
    public const string ApplicationCommandsViewModelShowLoginPrefix = "显示登录窗口，当前登录状态：";
    public const string LicenseProbeSessionVerified = "登录态校验通过";
    public const string LicenseProbeServerReportedInvalid = "服务器返回登录已失效";
    public const string LicenseProbeServerReportedReason = "登录已失效，请重新登录";
    public const string LicenseProbeNoLoginState = "未登录，请先登录";
    public const string LicenseProbeVerificationFailed = "登录态校验失败";
    public const string LicenseProbeOfflineModeActivate = "已切换为离线模式";
    public const string LicenseProbeOfflineNotification = "无法连接服务器，已进入离线模式";
    public const string LicenseProbeFailureReasonPrefix = "登录态校验失败原因";
    /// <summary>
    /// Starts with a full-width comma, so it reads as a continuation of a failure reason.
    /// </summary>
    public const string LicenseProbeFallbackOfflineMode = "，转为离线模式";
    /// <summary>
    /// These two are separators, not messages; the spaces around them are part of the value.
    /// </summary>
    public const string LicenseProbeExceptionDetailDelimiter = ": ";
    public const string LicenseProbeExceptionInnerDelimiter = " --> ";
    /// <summary>
    /// A bare form and a form ending in a colon, the latter for a version string to follow.
    /// </summary>
    public const string NotifyAlreadyLatestVersionBare = "当前已是最新版本";
    public const string NotifyAlreadyLatestVersionPrefix = "当前已是最新版本：";
    public const string NotifyCheckUpdateFailedPrefix = "检查更新失败：";
    public const string MenuAbout = "关于";
    public const string LicenseAboutBody = "ProofMate 校对助手";
    public const string Shell_Dialog_Update_PrimaryDownload = "下载更新";
    public const string Shell_Dialog_Update_PrimaryApply = "立即安装";
    public const string Shell_Dialog_Update_StatusNew = "发现新版本";
    public const string Shell_Dialog_Update_StatusReady = "更新已下载，可以安装";
    /// <summary>
    /// Ends with a colon, so a progress value can follow.
    /// </summary>
    public const string Shell_Dialog_Update_StatusDownloading = "正在下载：";
    public const string Shell_Dialog_Update_StatusApplying = "正在安装更新…";
    public const string Shell_Dialog_Update_StatusFailed = "更新失败：";
    /// <summary>
    /// "F1" is a standard numeric format string giving one decimal place, so 42.37 becomes "42.4";
    /// the percent sign is a literal suffix, not the P format.
    /// </summary>
    public const string Common_Number_F1 = "F1";
    public const string Common_Number_Percent = "%";
}
