namespace Peltebex.ProofMate.Features.Analytics;

/// <summary>
/// 比较行数筛选下拉项的操作符。
/// </summary>
public enum CompareFilterOperator
{
    /// <summary>None: 无。</summary>
    None,

    /// <summary>GreaterOrEqual: 大于等于。</summary>
    GreaterOrEqual,

    /// <summary>LessOrEqual: 小于等于。</summary>
    LessOrEqual,

    /// <summary>Equal: 相等。</summary>
    Equal,
}
