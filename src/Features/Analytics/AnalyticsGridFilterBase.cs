/*
 * Base for analytics grid filters: subclasses call NotifyFilterChanged from their property change
 * hooks to raise FilterChanged.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Peltebex.ProofMate.Features.Analytics;

/// <summary>
/// 统计表格筛选条件的基类：任一条件变化时通知表格重新筛选。
/// </summary>
public abstract class AnalyticsGridFilterBase : ObservableObject
{
    public event Action? FilterChanged;

    protected void NotifyFilterChanged() => FilterChanged?.Invoke();
}
