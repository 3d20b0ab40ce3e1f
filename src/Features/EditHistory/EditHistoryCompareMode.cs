namespace Peltebex.ProofMate.Features.EditHistory;

/// <summary>
/// Baseline used for history comparison.
/// </summary>
public enum EditHistoryCompareMode
{
    /// <summary>
    /// 与OCR原始对比。
    /// </summary>
    OcrOriginal = 0,

    /// <summary>
    /// 与上一次保存对比。
    /// </summary>
    PreviousSave = 1,
}
