using Peltebex.ProofMate.Models;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// OCR 识别引擎接口（单张图片上传并解析 TibetanTong 任务结果）。
/// </summary>
public interface IOcrEngine
{
    /// <summary>
    /// 上传单张图片/PDF 至 OCR 服务，并解析返回的识别文本与坐标 JSON
    /// </summary>
    Task<OcrRecognitionResult?> RecognizeFileAsync(
        Stream fileStream, string fileName, string token,
        CancellationToken cancellationToken = default);
}
