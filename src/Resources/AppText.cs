/*
 * Fixed Chinese messages for opening, recognizing, checking and saving documents, kept as
 * constants in one nested class so callers refer to them by name.
 */
namespace Peltebex.ProofMate.Language;

/// <summary>
/// 文档流程的界面与日志文本。
/// </summary>
public static class AppText
{
    public static class Document
    {
        public const string ImageLockedOperationBlockedMessage = "图片已锁定，无法执行此操作";
        public const string OcrRecognizingMessage = "正在识别，请稍候…";
        public const string ImageFileNotExist = "图片文件不存在";
        public const string OcrResultParsedMessage = "识别完成";
        /// <summary>
        /// Ends with a colon so an error text can follow; OcrFallbackErrorPrompt starts with a
        /// comma and reads as a trailing clause.
        /// </summary>
        public const string OcrRecognitionFailedPrefixPrompt = "识别失败：";
        public const string OcrFallbackErrorPrompt = "，请稍后重试";
        public const string ErrorHandlingPrefix = "处理出错：";
        /// <summary>
        /// The log prefixes end with a colon and the parts start with a comma, so each reads as a
        /// piece of one longer log line.
        /// </summary>
        public const string OpenFileLogPrefix = "打开文件：";
        public const string OpenFileReopenLogPart = "，重新打开：";
        public const string OpenFileMissingLogPrefix = "文件不存在：";
        public const string OpenFileImageEmptyLogPrefix = "图片为空：";
        public const string FileNotOcrMessage = "该文件尚未识别";
        public const string OcrEmpty = "识别结果为空";
        public const string OpenFileFailedLogPrefix = "打开文件失败：";
        public const string OpenFileErrorLogPart = "，错误：";
        public const string OpenFileFailedTitle = "打开文件失败";
        public const string OcrDataEmptyLogPrefix = "识别数据为空：";
        public const string OcrDataPathLogPart = "，路径：";
        public const string DefaultWordText = "请输入文字";
        public const string UnsavedChangesTitle = "未保存的修改";
        public const string UnsavedChangesMessage = "当前文件有未保存的修改，是否保存？";
        public const string ImageLockedSaveBlockedMessage = "图片已锁定，无法保存";
        public const string PleaseCheckParagraphCountMessage = "请检查段落数";
        public const string ProofreadTooShortMessage = "校对时间过短";
        public const string ProofreadTooShortAdviceTitle = "提示";
        public const string ProofreadTooShortBlockMessage = "校对时间过短，确定要保存吗？";
        public const string ReviewTooShortMessage = "复核时间过短";
        /// <summary>
        /// DoYouCheck and ProcessAnyRowMessage start with a space, so a row count can be placed
        /// directly in front of them.
        /// </summary>
        public const string DoYouCheck = " 行尚未查看，请检查";
        public const string ProcessAnyRowMessage = " 行尚未查看，确定要保存吗？";
        public const string SaveSuccessMessage = "保存成功";
    }
}
