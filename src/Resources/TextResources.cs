/*
 * Groups the constant texts of several features into small static classes. These cover purchase
 * dialog labels and number and date formats, file panel messages with a Translate helper for
 * placeholders, timing stage names, export and split messages, proofreading tips, icon kind names,
 * edit history summaries and file status tags. Most values are fragments meant to sit beside
 * numbers or names, which is why many start or end with a space, a colon or a full-width bracket.
 * Translate is the only logic; everything else is a compile-time constant.
 */
namespace Peltebex.ProofMate.Resources;

/// <summary>
/// 购买对话框文本。
/// </summary>
public static class R
{
    /// <summary>
    /// Purchase dialog labels; the leading and trailing spaces in several values keep them apart
    /// from the numbers placed next to them.
    /// </summary>
    public const string Buy_Plan_Expired = "已过期";
    public const string Buy_LoadingPlans = "正在加载套餐…";
    public const string Buy_PleaseLogin = "请先登录";
    public const string Buy_TopUpRemark_1 = "当前积分比例：";
    public const string Buy_Plans_LoadingFailed = "套餐加载失败";
    /// <summary>
    /// This value and the next bracket a plan count, so 3 gives "已找到 3 个可购买的套餐".
    /// </summary>
    public const string Buy_PlansLoadComplete = "已找到 ";
    public const string Buy_PlansAvailableForPurchase = " 个可购买的套餐";
    public const string Buy_LoadPlansFailedCheckInternet = "套餐加载失败，请检查网络";
    public const string Buy_Points = " 积分";
    public const string Buy_Gift = "赠送积分 ";
    public const string Buy_ExpiredIn = "到期时间 ";
    public const string Buy_Days = " 日";
    public const string Buy_ValidTill = "会员到期时间 ";
    public const string Buy_Deal = "特惠";
    public const string Buy_Discount = " 折";
    /// <summary>
    /// The two halves open and close a full-width bracket around an amount saved.
    /// </summary>
    public const string Buy_Discount_SaveMoney_1 = "【立省";
    public const string Buy_Discount_SaveMoney_2 = "元】";
    public const string Buy_RegularPackage = "积分套餐";
    public const string Common_Currency = "¥";
    public const string Buy_TopUpNow = "立即充值";
    public const string Buy_PayNow = " 立即支付";
    public const string Buy_Button_SaveMoney_1 = "立省 ";
    public const string Buy_Button_SaveMoney_2 = " 元";
    public const string Buy_Dialop_SelectRechargePackagPrompt = "请选择充值套餐";
    public const string Common_Hint = "信息";
}

/// <summary>
/// 购买对话框的格式与片段文本。
/// </summary>
public static class Format
{
    /// <summary>
    /// Format strings and fragments for plan countdowns and prices; DaysLeftPrefix and
    /// CountdownPrefix hold the same text, and Buy_TopUpNow repeats R.Buy_TopUpNow.
    /// </summary>
    public const string Buy_PlanItem_DaysLeftPrefix = "到期倒计时 ";
    public const string Common_Day = " 天 ";
    public const string Buy_PlanItem_CountdownPrefix = "到期倒计时 ";
    public const string Buy_PlanItem_CountdownSuffix = " ";
    /// <summary>
    /// Custom numeric format that pads to at least two digits: 5 gives "05", and 12 stays "12".
    /// </summary>
    public const string Number_D2 = "00";
    /// <summary>
    /// Always two decimals: 3.5 gives "3.50", and 12 gives "12.00".
    /// </summary>
    public const string Number_P2 = "0.00";
    /// <summary>
    /// Four-digit year, two-digit month and day, and hours and minutes on a 24-hour clock, with no
    /// seconds.
    /// </summary>
    public const string Common_YMD_HHmm = "yyyy-MM-dd HH:mm";
    public const string Buy_TopUpNow = "立即充值";
    public const string Buy_TopUpRemark_2 = "（1 元兑换的积分）";
    public const string Buy_PlanItem_ProductGiftSuffix = " 积分";
    public const string Common_LeftParentheses = "（";
    public const string Common_RightParentheses = "）";
}

/// <summary>
/// 文件面板文本；Translate 以 string.Format 填入参数。
/// </summary>
public static class I18nKeys
{
    /// <summary>
    /// File panel messages; only DeleteBody carries a placeholder, which Translate fills.
    /// </summary>
    public static class Files
    {
        public const string LockedToggleHideTip = "隐藏已锁定的文件";
        public const string LockedToggleShowTip = "显示已锁定的文件";
        public const string FileListModeToList = "切换为列表";
        public const string FileListModeToThumbnail = "切换为缩略图";
        public const string ErrorNotAttached = "文件面板宿主未附加";
        public const string SaveFirstToReplace = "请先保存再替换图片";
        public const string UnlockFirst = "请先解锁";
        public const string SaveFirstToViewHistory = "请先保存再查看编辑历史";
        public const string EditHistoryLinkMissing = "该文件没有编辑历史";
        public const string AlreadyFirst = "已经是第一个";
        public const string AlreadyLast = "已经是最后一个";
        public const string RenameAllTitle = "按顺序重命名";
        public const string RenameAllBody = "确定按当前顺序重命名全部图片吗？";
        public const string RenameDialogTitle = "重命名";
        public const string SaveFirstToDelete = "请先保存再删除";
        public const string DeleteTitle = "删除";
        /// <summary>
        /// DeleteBody.Translate("a.jpg") puts a.jpg in place of {0}.
        /// </summary>
        public const string DeleteBody = "确定删除 {0} 吗？";
        public const string ErrorRequireProject = "请先打开项目";
    }

    /// <summary>
    /// Titles and a file-type label for the image pickers; the extension patterns are in
    /// IOPath.Extension.
    /// </summary>
    public static class Picker
    {
        public const string SelectImageTitle = "选择图片";
        public const string ImageFileTypeName = "图片";
        public const string SelectReplacementImageTitle = "选择替换图片";
    }

    /// <summary>
    /// Toast prefixes ending in a colon, for a file name to follow; RenamedOrdered stands alone.
    /// </summary>
    public static class Toasts
    {
        public const string FileAddedPrefix = "已添加：";
        public const string ImageReplacedPrefix = "已替换：";
        public const string RenamedOrdered = "已按顺序重命名";
        public const string RenameSucceededPrefix = "已重命名：";
        public const string SoftDeletedPrefix = "已删除：";
    }
}

public static class I18nKeysExtensions
{
    /// <summary>
    /// With no arguments the text comes back unchanged, so literal braces survive. With arguments
    /// it goes through string.Format, which throws FormatException for unbalanced braces or a
    /// placeholder index beyond the arguments given. For example "共修改 {0} 行".Translate(3) gives
    /// "共修改 3 行".
    /// </summary>
    public static string Translate(this string text, params object[] args)
        => args.Length == 0 ? text : string.Format(text, args);
}

/// <summary>
/// 计时阶段名称。
/// </summary>
public static class TimerConstants
{
    /// <summary>
    /// Stage names for timing; those ending in a colon or a space expect a name or a count after
    /// them, and the others stand alone.
    /// </summary>
    public const string OpenFolder = "打开文件夹：";
    public const string OpenFolderReset = "重置状态";
    public const string OpenFolderReviewCheck = "复核检查";
    public const string OpenFolderLoadMetadata = "加载元数据";
    public const string OpenFolderResetAllStates = "重置全部状态";
    public const string ImportImages = "导入图片：";
    public const string OpenImagesCopyFiles = "复制图片 ";
    public const string ImportPdf = "导入PDF：";
    public const string ImportPdfOcr = "导入PDF并识别：";
    public const string ImportPdfExtractPages = "提取页面 ";
    public const string OcrRecognition = "识别";
    public const string OcrStorageCheckPdfProject = "检查PDF项目";
    public const string StartOcr = "开始识别：";
    public const string ContinueScanOcrQueue = "扫描识别队列";
    public const string ContinueOcrAllPrefix = "识别全部 ";
    public const string ContinueRebuildWorkflows = "重建流程";
    public const string OcrStorageCloseCurrentProject = "关闭当前项目";
    public const string OcrStorageOpenProject = "打开项目";
    public const string OcrStorageInitializeLog = "初始化日志";
    public const string OcrStorageAddRecentFolder = "加入最近目录";
    public const string OcrStorageSyncCurrentProject = "同步当前项目";
}

public static class UiResources
{
    /// <summary>
    /// Export and split messages; SplitResult takes the archive count through {0}, while
    /// ExistOutboundProjectCount and Projects surround a count with spaces.
    /// </summary>
    public const string UnnamedProject = "未命名项目";
    public const string PleaseOpenPrfProjectFirst = "请先打开 .prf 项目";
    public const string ExistEmptyOutboundPR = "存在没有文件的子项目";
    public const string ConfirmExport = "确认导出";
    public const string ExistOutboundProjectCount = "共 ";
    public const string Projects = " 个子项目";
    public const string ConfirmationTips = "确认";
    public const string SplitResult = "拆分完成，共生成 {0} 个压缩包";
    public const string ExharpenSubProjectSplit = "正在拆分子项目…";
    public const string SplitProjectProgress = "拆分进度";
    public const string SelectExportParentDirectory = "选择导出目录";
}

public static class LocSystem
{
    /// <summary>
    /// Status words for background tasks.
    /// </summary>
    public const string BackgroundTask_Paused = "已暂停";
    public const string BackgroundTask_Cancelled = "已取消";
}

public static class Res
{
    /// <summary>
    /// Proofreading tips and dialog texts; PagePrefixSuffix is a bare full-width colon.
    /// </summary>
    public const string CurrentFilePassed = "当前页校对通过";
    public const string Tip = "提示";
    public const string SelectSpellErrorText = "还有未处理的拼写错误，是否继续？";
    public const string BlockingErrorText = "存在必须修改的错误";
    public const string ClosePassPageTip = "是否关闭已通过的页面？";
    public const string PassedErrorTip = "错误已忽略";
    public const string ErrorQuestionText = "拼写检查出错：";
    public const string SuccessText = "成功";
    public const string ProofAssistStage1EnabledTip = "已开启校对辅助";
    public const string ProofAssistStage1SkippedTip = "已跳过校对辅助";
    // ProofAssistViewModel compares a document's only word with it; the same text as AppText.Document.DefaultWordText.
    public const string DefaultWordPlaceholder = "请输入文字";
    public const string PagePrefixSuffix = "：";
}

public static class ProofMateTasks
{
    public const string InsufficientPointsTitle = "积分不足";
    /// <summary>
    /// {0} is the number of points still missing.
    /// </summary>
    public const string InsufficientPointsMessage = "积分不足，还差 {0} 积分，是否购买？";
}

public static class Constant
{
    // MaterialIconKind names (MenuBarView parses them).
    public const string open = "FolderOpen";
    /// <summary>
    /// The values are enum member names, so their spelling must match MaterialIconKind exactly; the
    /// field names only label them.
    /// </summary>
    public const string folder = "Folder";
    public const string image = "Image";
    public const string pdf = "FilePdfBox";
    public const string zip = "ZipBox";
    public const string close = "Close";
    public const string copy = "ContentCopy";
    public const string serverTransfer = "ServerNetwork";
    public const string clock = "Clock";
    public const string user = "Account";
    public const string logout = "Logout";
    public const string hisData = "History";
    // Log folder under the application data folder.
    public const string lilyData = "ProofMate";
    public const string log = "Logs";
    public const string officialWebsite = "https://proofmate.example/";
    public const string contactUs = "https://proofmate.example/contact";
    public const string otherProducts = "https://proofmate.example/products";
}

public static class ErrorMessageConstants
{
    /// <summary>
    /// Error texts; OcrDataReadError ends with a colon so detail can follow.
    /// </summary>
    public const string ImageBytesNotFound = "未找到图片数据";
    public const string OcrDataReadError = "读取识别数据出错：";
}

public static class MessageConstants
{
    /// <summary>
    /// Short status messages for import and for the recognition queue.
    /// </summary>
    public const string ImportCanceled = "导入已取消";
    public const string ContinueNoPendingCards = "没有待识别的图片";
    public const string TaskCancelled = "任务已取消";
    // Contained in TaskMsg.ContinueErrorMsg, so a points shortfall message is shown as it is.
    public const string AccountSubscriptionRequiredSentinel = "积分不足";
}

public static class Errors
{
    /// <summary>
    /// Ends with a colon so the failure detail can follow.
    /// </summary>
    public const string editHistoryLoadFailed = "加载编辑历史失败：";
}

/// <summary>
/// Holds a property name, not display text, so it must equal that property's actual name for the
/// change notification to match.
/// </summary>
public static class MetadataFields
{
    // SetProperty's property name in EditHistoryWindowViewModel.SummaryText.
    public const string editHistorySummary = "SummaryText";
}

public static class Windows
{
    /// <summary>
    /// Edit history title part and summary formats; the title part ends with " - " for a name to
    /// follow. editHistoryTitleSavedOcr equals editHistorySummaryPreviousSaveNoChanges, and each of
    /// the SelectedOnly and SelectedPlusCurrent formats appears twice with the same value.
    /// </summary>
    public const string editHistoryWindow = "编辑历史 - ";
    public const string editHistoryTitleSavedOcr = "与上次保存相比无修改";
    public const string editHistorySummaryNoEmbeddedBaseline = "没有修改";
    public const string editHistorySummaryChangedOverviewFormat = "共修改 {0} 行";
    public const string editHistorySummarySavedBaselineFormat = "与上次保存相比，未保存修改 {0} 行";
    /// <summary>
    /// With 2 and 5, "第 {0}/{1} 次保存" gives "第 2/5 次保存"; the PlusCurrent variants take a third
    /// argument, the count of unsaved lines.
    /// </summary>
    public const string editHistorySummaryPreviousSaveSelectedOnlyFormat = "第 {0}/{1} 次保存";
    public const string editHistorySummaryPreviousSaveSelectedPlusCurrentFormat = "第 {0}/{1} 次保存，未保存修改 {2} 行";
    public const string editHistorySummaryPreviousSaveNoChanges = "与上次保存相比无修改";
    public const string editHistorySummaryPreviousSaveChangedFormat = "与上次保存相比修改 {0} 行";
    public const string editHistorySummarySelectedOnlyFormat = "第 {0}/{1} 次保存";
    public const string editHistorySummarySelectedPlusCurrentFormat = "第 {0}/{1} 次保存，未保存修改 {2} 行";
    /// <summary>
    /// The WithCount variant takes the save count as {0} and the count of unsaved lines as {1}.
    /// </summary>
    public const string editHistorySummaryAllSavesPlusCurrentFormat = "共 {0} 次保存";
    public const string editHistorySummaryAllSavesPlusCurrentWithCountFormat = "共 {0} 次保存，未保存修改 {1} 行";
}

public static class Lang
{
    /// <summary>
    /// Status tags in full-width parentheses, for adding after a name; the last three are unit
    /// words for hours, minutes and seconds.
    /// </summary>
    public const string Generated = "（已识别）";
    public const string Not_Generated = "（未识别）";
    public const string Proofreading_Done = "（已校对）";
    public const string Unsaved_Changes = "（未保存）";
    public const string Not_Processed = "（未校对）";
    public const string Review_Done = "（已复核）";
    public const string Not_Reviewed = "（未复核）";
    public const string h = "小时";
    public const string min = "分";
    public const string s = "秒";
}

public static class MacDockLocalization
{
    /// <summary>
    /// Texts for the recent-folders menu, its clear confirmation, and its failure messages.
    /// </summary>
    public const string RecentEmpty = "没有最近打开的目录";
    public const string ClearRecent = "清除最近目录";
    public const string ConfirmClear = "确定清除最近打开的目录吗？";
    public const string OpenFailed = "打开最近目录失败";
    public const string ClearFailed = "清除最近目录失败";
}
