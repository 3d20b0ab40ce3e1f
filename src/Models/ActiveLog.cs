/*
 * Plain data record for one action logged against a named file; the file name and action must be
 * set at construction, the other fields are optional.
 */
namespace Peltebex.ProofMate.Models;

public class ActiveLog
{
    public required string FileName { get; set; }
    public long? ImageBizId { get; set; }
    public string? MachineGuid { get; set; }
    public string? UserName { get; set; }
    public required string Action { get; set; }
    public DateTime CreateTime { get; set; }
    public DateTime? CloseTime { get; set; }
    public long? ProcessingDuration { get; set; }
    public string? NextFileName { get; set; }
}
