namespace Peltebex.ProofMate.Models;

/// <summary>
/// 任务类型枚举
/// </summary>
public enum BackgroundTaskType
{
    /// <summary>
    /// PDF OCR 识别 或 批量图片 OCR 识别
    /// </summary>
    PdfOcr,
    /// <summary>
    /// 单张当前图片 OCR 识别
    /// </summary>
    ImageOcr
}
