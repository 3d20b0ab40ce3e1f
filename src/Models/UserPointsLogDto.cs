/*
 * Carries one points change record: its change type and value, the related item, a remark and its
 * creation time.
 */
using System;

namespace Peltebex.ProofMate.Models;

public class UserPointsLogDto
{
    public int ChangeType { get; set; }

    public int ChangeValue { get; set; }

    public int RelatedType { get; set; }

    public long RelatedId { get; set; }

    public long PointId { get; set; }

    public string Remark { get; set; }

    public DateTime CreateTime { get; set; }
}
