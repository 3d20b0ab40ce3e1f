/*
 * Each endpoint URL joins a fixed path to a host read from ProofMateEndPoint on every call, so a
 * changed host is used by the next URL built. The spell-check URL uses Api.ProofAssistApi as its
 * base instead of that host.
 */
using Peltebex.ProofMate;
using Peltebex.ProofMate.Services;

namespace Bindings;

/// <summary>
/// 各接口地址，每次读取时由 ProofMateEndPoint 的服务器地址拼出。
/// </summary>
public static class ApiEndpoints
{
    private static string Host => ProofMateEndPoint.GetHostEndpoint();

    public static string GetAideSseStreamUrl() => Host + "/api/Aide/Sse/Stream";
    public static string GetAideSseCaptchaUrl() => Host + "/api/Aide/Sse/Captcha";
    public static string GetAideSseCaptchaImageUrl() => Host + "/api/Aide/Sse/CaptchaImage";
    public static string GetAideSseLoginUrl() => Host + "/api/Aide/Sse/Login";
    public static string GetAideSseSmsCaptchaUrl() => Host + "/api/Aide/Sse/SmsCaptcha";
    public static string GetAideSseUserInfoUrl() => Host + "/api/Aide/Sse/UserInfo";
    public static string WapUserWalletGetAvailable() => Host + "/api/Wap/UserWallet/GetAvailable";
    public static string WapUserPointsLogGet() => Host + "/api/Wap/UserPointsLog/Get";
    public static string WapPointsPromotions() => Host + "/api/Wap/Points/Promotions";
    /// <summary>
    /// These two are properties rather than methods, but they are still recomputed on every read.
    /// </summary>
    public static string OrderPaymentQrCode => Host + "/api/Order/Payment/QrCode";
    public static string OrderPaymentQueryStatus => Host + "/api/Order/Payment/QueryStatus";
    public static string SpellChecker() => Api.ProofAssistApi + "/api/Spell/Check";
}
