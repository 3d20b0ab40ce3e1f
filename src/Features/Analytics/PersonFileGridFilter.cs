/*
 * Filter state for the per-person, per-file duration grid: text conditions for scope, user and
 * file, plus operator and value pairs for session count and average duration in minutes. Every
 * property's change hook raises FilterChanged, so the grid refilters on each edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EditHistoryStrings;

namespace Peltebex.ProofMate.Features.Analytics;

public partial class PersonFileGridFilter : AnalyticsGridFilterBase
{
    [ObservableProperty]
    private string? _scopeText;

    [ObservableProperty]
    private string? _userName;

    [ObservableProperty]
    private string? _fileName;

    /// <summary>
    /// The starting operator comes from TextTable.ogp(); GridFilterMatcher only compares when it
    /// trims to "&gt;=", "&lt;=" or "=", and otherwise ignores the value.
    /// </summary>
    [ObservableProperty]
    private string _sessionCountOperator = TextTable.ogp();

    [ObservableProperty]
    private decimal? _sessionCountValue;

    [ObservableProperty]
    private string _averageDurationOperator = TextTable.ogp();

    /// <summary>
    /// Entered in minutes; average durations in milliseconds are converted before being compared
    /// with this.
    /// </summary>
    [ObservableProperty]
    private decimal? _averageDurationMinutes;

    partial void OnScopeTextChanged(string? value) => NotifyFilterChanged();

    partial void OnUserNameChanged(string? value) => NotifyFilterChanged();

    partial void OnFileNameChanged(string? value) => NotifyFilterChanged();

    partial void OnSessionCountOperatorChanged(string value) => NotifyFilterChanged();

    partial void OnSessionCountValueChanged(decimal? value) => NotifyFilterChanged();

    partial void OnAverageDurationOperatorChanged(string value) => NotifyFilterChanged();

    partial void OnAverageDurationMinutesChanged(decimal? value) => NotifyFilterChanged();
}
