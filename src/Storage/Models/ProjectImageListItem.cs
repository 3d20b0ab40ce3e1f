namespace Peltebex.ProofMate.Storage.Models;

/// <summary>
/// Image row for lists without the BLOB columns: HasThumbnail stands in for the thumbnail bytes,
/// and Workflow starts as an empty record rather than null.
/// </summary>
public sealed class ProjectImageListItem
{
    public int Id { get; set; }
    public long ImageBizId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? LocalFilePath { get; set; }
    public int PageIndex { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsLock { get; set; }
    public bool HasThumbnail { get; set; }
    public ImageWorkflowRecord Workflow { get; set; } = new();
}
