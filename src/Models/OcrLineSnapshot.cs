namespace Peltebex.ProofMate.Models;

/// <summary>
/// 结构变化（拆行、合行）之前一行的文字、定位状态和坐标。
/// </summary>
public sealed record OcrLineSnapshot(string Text, LocationStatusEnum Status, WordLocation? Location);
