namespace Peltebex.ProofMate.Storage.Models;

/// <summary>
/// Full Images row including the nullable image, thumbnail and original BLOBs. Id is the
/// autoincrement key, while ImageBizId is the unique identifier that the other tables reference.
/// CreatedAt defaults to the construction time.
/// </summary>
public sealed class ProjectImageRecord
{
    public int Id { get; set; }
    public long ImageBizId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? LocalFilePath { get; set; }
    public int PageIndex { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public byte[]? ImageData { get; set; }
    public byte[]? ThumbData { get; set; }
    public byte[]? OriginalImageData { get; set; }
    public bool IsLock { get; set; }
    public bool IsDeleted { get; set; }
    public string CreatedAt { get; set; } = DateTime.UtcNow.ToString("O");
}
