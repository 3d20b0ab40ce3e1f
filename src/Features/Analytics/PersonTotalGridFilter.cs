/*
 * Holds the criteria for a per-person totals grid: scope text, user name, and operator-and-value
 * pairs for session count and total duration in minutes, with no date field. Each field becomes a
 * generated observable property whose change hook calls NotifyFilterChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EditHistoryStrings;

namespace Peltebex.ProofMate.Features.Analytics;

public partial class PersonTotalGridFilter : AnalyticsGridFilterBase
{
    [ObservableProperty]
    private string? _scopeText;

    [ObservableProperty]
    private string? _userName;

    [ObservableProperty]
    private string _sessionCountOperator = TextTable.ogp();

    [ObservableProperty]
    private decimal? _sessionCountValue;

    /// <summary>
    /// Like the session-count operator, this defaults to TextTable.ogp() while its minutes value
    /// starts as null.
    /// </summary>
    [ObservableProperty]
    private string _totalDurationOperator = TextTable.ogp();

    [ObservableProperty]
    private decimal? _totalDurationMinutes;

    partial void OnScopeTextChanged(string? value) => NotifyFilterChanged();

    partial void OnUserNameChanged(string? value) => NotifyFilterChanged();

    partial void OnSessionCountOperatorChanged(string value) => NotifyFilterChanged();

    partial void OnSessionCountValueChanged(decimal? value) => NotifyFilterChanged();

    partial void OnTotalDurationOperatorChanged(string value) => NotifyFilterChanged();

    partial void OnTotalDurationMinutesChanged(decimal? value) => NotifyFilterChanged();
}
