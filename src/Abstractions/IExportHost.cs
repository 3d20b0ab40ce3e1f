/*
 * Gives export code the file pane, configuration, OCR data lookup by file path, directory opening,
 * and a setter for review mode.
 */
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Models;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 文本/Word/校对数据导出 ViewModel 所依赖的宿主能力。
/// </summary>
public interface IExportHost
{
    FilePaneViewModel Files { get; }

    AppConfig Config { get; }

    Task<OcrDocument?> GetOcrDataAsync(string filePath);

    void OpenDirectory(string path);

    void SetReviewMode(bool isReviewMode);
}
