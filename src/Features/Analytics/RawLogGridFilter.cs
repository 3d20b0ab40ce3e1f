/*
 * Filter state for the raw activity log grid: file, user and action text, plus a duration operator
 * with a value in minutes, each change raising FilterChanged.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EditHistoryStrings;

namespace Peltebex.ProofMate.Features.Analytics;

public partial class RawLogGridFilter : AnalyticsGridFilterBase
{
    [ObservableProperty]
    private string? _fileName;

    [ObservableProperty]
    private string? _userName;

    [ObservableProperty]
    private string? _action;

    [ObservableProperty]
    private string _durationOperator = TextTable.ogp();

    /// <summary>
    /// Null leaves durations unfiltered, whatever the operator holds.
    /// </summary>
    [ObservableProperty]
    private decimal? _durationMinutes;

    partial void OnFileNameChanged(string? value) => NotifyFilterChanged();

    partial void OnUserNameChanged(string? value) => NotifyFilterChanged();

    partial void OnActionChanged(string? value) => NotifyFilterChanged();

    partial void OnDurationOperatorChanged(string value) => NotifyFilterChanged();

    partial void OnDurationMinutesChanged(decimal? value) => NotifyFilterChanged();
}
