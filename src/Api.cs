/*
 * Service URLs: fixed paths on one host endpoint, plus a separately looked-up proof-assist URL.
 */
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate;

public static class Api
{
    /// <summary>
    /// Read once at type initialisation; ProofAssistApi instead queries its endpoint on every
    /// access.
    /// </summary>
    private static readonly string BaseApi = ProofMateEndPoint.GetHostEndpoint();

    public static string ProofAssistApi => ProofMateEndPoint.GetProofAssistEndpoint();
    public static string LoginCaptchaApi => BaseApi + "/api/App/GenerateLoginCaptcha";
    public static string LoginApi => BaseApi + "/api/App/Login";
    public static string UserApi => BaseApi + "/api/User";
    public static string UserConfigApi => BaseApi + "/api/UserConfig";
    public static string OcrApi => BaseApi + "/api/Ocr/Ocr";
}
