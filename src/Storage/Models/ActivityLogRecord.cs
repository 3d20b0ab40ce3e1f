/*
 * Row shape of the ActivityLog table. The required members must be set in every object
 * initializer. Times are kept as text, ProcessingDurationMs and CloseTime stay null until filled
 * in, and IsDeleted is a soft-delete flag.
 */
namespace Peltebex.ProofMate.Storage.Models;

public sealed class ActivityLogRecord
{
    public long Id { get; set; }
    public long? ImageBizId { get; set; }
    public required string LogMode { get; set; }
    public required string FileName { get; set; }
    public string? MachineGuid { get; set; }
    public string? UserName { get; set; }
    public required string Action { get; set; }
    public required string CreateTime { get; set; }
    public string? CloseTime { get; set; }
    public long? ProcessingDurationMs { get; set; }
    public string? NextFileName { get; set; }
    public bool IsDeleted { get; set; }
}
