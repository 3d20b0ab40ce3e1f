/*
 * Settable data object for a wallet's point totals, VIP expiry and role, plus points grouped by
 * days left before they expire; that grouping may be null.
 */
using System;
using System.Collections.Generic;

namespace Peltebex.ProofMate.Models;

/// <summary>
/// 钱包可用积分汇总
/// </summary>
public class PointAggregationDto
{
    public int Points { get; set; }

    public int AdPoints { get; set; }

    public DateTime? VipExpireDate { get; set; }

    public string RoleType { get; set; } = string.Empty;

    /// <summary>
    /// 键为剩余天数，值为该天到期的积分
    /// </summary>
    public Dictionary<string, int>? PointsExpireDay { get; set; }
}
