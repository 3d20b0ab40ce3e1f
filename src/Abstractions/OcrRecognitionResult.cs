namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// OCR 识别结果。
/// </summary>
/// <param name="IsSuccess">解析是否成功。</param>
/// <param name="IsBreak">是否需要立即终止整个 OCR 流程。</param>
/// <param name="Error">失败时的错误描述。</param>
/// <param name="EncryptedPayload">加密后的载荷。</param>
public sealed record OcrRecognitionResult(
    bool IsSuccess,
    bool IsBreak = false,
    string? Error = null,
    string? EncryptedPayload = null
);
