/*
 * Singleton project row; Id defaults to 1 to match the only row the initializer reads or inserts,
 * and IsReview stays an integer.
 */
namespace Peltebex.ProofMate.Storage.Models;

public sealed class ProjectInfoRecord
{
    public int Id { get; set; } = 1;
    public string Name { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = DateTime.UtcNow.ToString("O");
    public int IsReview { get; set; }
    public string? GroupId { get; set; }
    public long? LastOpenedImageBizId { get; set; }
}
