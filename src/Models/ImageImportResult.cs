/*
 * Immutable result objects for image import and project opening. Progress reports carry the
 * position and the file name, an import result pairs the imported count with the skipped files and
 * their reasons, and an open result adds the project path.
 */
namespace Peltebex.ProofMate.Models;

/// <summary>导入图片的进度（第几个 / 共几个 / 当前文件名）。</summary>
public sealed class ImageImportProgress
{
    public int Current { get; init; }
    public int Total { get; init; }
    public string FileName { get; init; } = string.Empty;
}

/// <summary>一次文件夹导入的结果。</summary>
public sealed class ImageImportResult
{
    public int ImportedCount { get; init; }
    public IReadOnlyList<ImageImportSkip> SkippedFiles { get; init; } = [];
    /// <summary>
    /// True only when at least one file was skipped; a result built without SkippedFiles starts
    /// with an empty list, not null.
    /// </summary>
    public bool HasSkippedFiles => SkippedFiles.Count > 0;
}

/// <summary>被跳过的文件及原因。</summary>
public sealed class ImageImportSkip
{
    public required string FilePath { get; init; }
    public string FileName => Path.GetFileName(FilePath);
    public string Reason { get; init; } = string.Empty;
}

/// <summary>打开项目的结果；只有新建项目并导入了图片时 ImportResult 才有值。</summary>
public sealed class ProjectOpenResult
{
    public required string PrfPath { get; init; }
    public ImageImportResult? ImportResult { get; init; }
}
