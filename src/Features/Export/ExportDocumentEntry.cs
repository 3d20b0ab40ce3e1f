using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Features.Export;

/// <summary>
/// 待导出的一页：输出文件的基本名（不含扩展名）与其 OCR 文档
/// </summary>
public sealed record ExportDocumentEntry(string BaseName, OcrDocument Document);
