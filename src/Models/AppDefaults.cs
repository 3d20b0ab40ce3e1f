/*
 * Holds two compile-time string constants: the update source root and a customer service address.
 */
namespace Peltebex.ProofMate.Models;

/// <summary>
/// 应用级默认常量（更新源 / 客服链接 等）
/// </summary>
public static class AppDefaults
{
    public const string UpdateSourceRoot = "https://update.ocr.example/software/update/proofmate/";
    public const string CustomerServiceUrl = "https://work.weixin.qq.com/kfid/YOUR_KF_ID";
}
