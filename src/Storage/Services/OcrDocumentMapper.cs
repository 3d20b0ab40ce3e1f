using System.Text.Json;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Models;

namespace Peltebex.ProofMate.Storage.Services;

/// <summary>
/// OcrDocument / OcrResult 与 .prf 文本字段（JSON 加密后存储）之间、FileDataInfo 与 ImageWorkflow 之间的转换。
/// </summary>
public static class OcrDocumentMapper
{
    public static string SerializeEditedDocument(OcrDocument document, IDatabaseEncryptionService encryption, string? userId)
    {
        // Uses default serializer options, where names are as declared and matching is
        // case-sensitive, so the Deserialize methods here must keep default options too.
        return encryption.EncryptForStorage(JsonSerializer.Serialize(document), userId);
    }

    /// <summary>字段为空时返回 null。</summary>
    public static OcrDocument? DeserializeEditedDocument(string? editedText, IDatabaseEncryptionService encryption, string? userId)
    {
        // Whitespace-only text counts as empty; this is how the empty EditedJson from
        // MapFromLegacyResult reads back as null.
        if (string.IsNullOrWhiteSpace(editedText))
            return null;

        // A decryption or JSON failure throws; a stored JSON null also gives null.
        return JsonSerializer.Deserialize<OcrDocument>(encryption.DecryptForStorage(editedText, userId));
    }

    public static string SerializeRawOcrResult(OcrResult result, IDatabaseEncryptionService encryption, string? userId)
    {
        return encryption.EncryptForStorage(JsonSerializer.Serialize(result), userId);
    }

    /// <summary>字段为空时返回 null。</summary>
    public static OcrResult? DeserializeRawOcrResult(string? rawText, IDatabaseEncryptionService encryption, string? userId)
    {
        if (string.IsNullOrWhiteSpace(rawText))
            return null;

        return JsonSerializer.Deserialize<OcrResult>(encryption.DecryptForStorage(rawText, userId));
    }

    public static string ExtractRawText(OcrDocument? document) => document?.GetDocument() ?? string.Empty;

    /// <summary>
    /// 旧版 .data 文件中的结果：第一项为原始结果（存入 RawText），第二项为编辑文本（存入 EditedText）。
    /// </summary>
    public static (string RawJson, string EditedJson) MapFromLegacyResult(OcrResult legacyResult, IDatabaseEncryptionService encryption, string? userId)
    {
        return (SerializeRawOcrResult(legacyResult, encryption, userId),
            legacyResult.Data is null ? string.Empty : SerializeEditedDocument(legacyResult.Data, encryption, userId));
    }

    public static ImageWorkflowRecord CreateWorkflowFromFileDataInfo(FileDataInfo file)
    {
        return new ImageWorkflowRecord
        {
            ImageBizId = file.ImageBizId,
            IsOcr = file.IsOcr,
            IsProcessDone = file.IsProcessDone,
            IsReviewDone = file.IsReviewDone,
            HasUnsavedEdits = file.HasUnsavedEdits,
            LastEditTime = file.LastEditTime?.ToString("O"),
            LastReviewTime = file.LastReviewTime?.ToString("O"),
            LastViewTime = file.LastViewTime?.ToString("O"),
            LastReviewViewTime = file.LastReViewViewTime?.ToString("O"),
            ElapsedProcessTime = file.ElapsedProcessTime,
            ElapsedReviewProcessTime = file.ElapsedReviewProcessTime,
        };
    }

    public static void ApplyWorkflowToFileDataInfo(ImageWorkflowRecord workflow, FileDataInfo file)
    {
        // ImageBizId is not copied back; the file keeps its own.
        file.IsOcr = workflow.IsOcr;
        file.IsProcessDone = workflow.IsProcessDone;
        file.IsReviewDone = workflow.IsReviewDone;
        file.HasUnsavedEdits = workflow.HasUnsavedEdits;
        file.LastEditTime = ParseTime(workflow.LastEditTime);
        file.LastReviewTime = ParseTime(workflow.LastReviewTime);
        file.LastViewTime = ParseTime(workflow.LastViewTime);
        file.LastReViewViewTime = ParseTime(workflow.LastReviewViewTime);
        file.ElapsedProcessTime = workflow.ElapsedProcessTime;
        file.ElapsedReviewProcessTime = workflow.ElapsedReviewProcessTime;
    }

    private static DateTime? ParseTime(string? value)
    {
        // Null or unparsable text gives null instead of throwing.
        return DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var time) ? time : null;
    }
}
