/*
 * Plain data holders for a points promotion: a promotion carries optional identity, date range,
 * usage limits and discount settings, plus a list of rule entries that each pair origin and
 * destination points with discount, bonus, display order and date fields. Neither class has any
 * logic.
 */
namespace Peltebex.ProofMate.Models;

public class PointsRuleDto
{
    public int? OriginPoints { get; set; }

    public int? DestPoints { get; set; }

    public decimal? Discount { get; set; }

    public bool? Fr { get; set; }

    public int? Bonus { get; set; }

    public decimal? DiscountAmount { get; set; }

    public string Code { get; set; }

    /// <summary>
    /// Unlike the other numeric members, Amount is not nullable, so a rule whose amount was never
    /// set reads 0 rather than null.
    /// </summary>
    public decimal Amount { get; set; }

    public int? Sort { get; set; }

    public bool? Highlight { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public int? DaysUntilEnd { get; set; }

    public int? DaysUntilStart { get; set; }

    public bool? IsPrivate { get; set; }

    public DateTime? UserExpire { get; set; }

    public int? Expire { get; set; }

    public int? BonusDate { get; set; }

    public string PromoSlogan { get; set; }

    public string Summary { get; set; }

    public string Remark { get; set; }
}
public class PointsPromotionsDto
{
    public string? Code { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public DateTime? StartDate { get; set; }

    public DateTime? EndDate { get; set; }

    public int? MaxUsageCount { get; set; }

    public int? UsageCount { get; set; }

    public int? DiscountType { get; set; }

    public decimal? DiscountValue { get; set; }

    public DateTime? UserExpire { get; set; }

    /// <summary>
    /// Nothing initialises this list, so Rule stays null until one is assigned and readers need a
    /// null check before iterating.
    /// </summary>
    public List<PointsRuleDto> Rule { get; set; }
}
