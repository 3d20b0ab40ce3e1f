namespace Peltebex.ProofMate.Features.Ocr;

/// <summary>
/// 一步 OCR/导入的结果：成功、需中断（积分不足或取消）、消息，以及是否因积分不足而停止
/// </summary>
public sealed record OcrStepResult(bool IsSuccess, bool IsBreak, string? Message, bool IsPointsShortage);
