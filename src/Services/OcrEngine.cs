using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 把单页图片上传到 OCR 接口；成功时返回服务器加密后的 OcrResult（用 IdStr 解密）。
/// </summary>
public sealed class OcrEngine : IOcrEngine
{
    private readonly IHttpApiClient _httpApiClient;
    private readonly string _language;

    /// <param name="language">识别语言，取 LanguageTypeEnum 的描述值，默认藏文 bo-cn。</param>
    public OcrEngine(IHttpApiClient httpApiClient, string language = "bo-cn")
    {
        _httpApiClient = httpApiClient ?? throw new ArgumentNullException(nameof(httpApiClient));
        _language = language;
    }

    public async Task<OcrRecognitionResult?> RecognizeFileAsync(Stream fileStream, string fileName, string token, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(token))
            return new OcrRecognitionResult(false, true, "未登录，请先登录");

        var response = await _httpApiClient.PostFileWithHeaderAsync<TibetanTongApiResponse<string>>(
            Api.OcrApi, fileStream, fileName, _language, token, "2", cancellationToken);
        if (response?.Data == null)
            return new OcrRecognitionResult(false, false, $"识别失败，状态码: {(int?)response?.StatusCode}");

        if (response.IsSuccess())
            return new OcrRecognitionResult(true, EncryptedPayload: response.Data.Data);

        // IsBreak 为真（积分不足）时整个 OCR 流程停止。
        return new OcrRecognitionResult(false, response.IsBreak(), response.Error);
    }
}
