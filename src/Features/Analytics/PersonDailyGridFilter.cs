/*
 * Holds the editable criteria for a per-person, per-day analytics grid: scope text, user name, a
 * date, and two operator-and-value pairs for session count and work duration in minutes. The
 * toolkit's source generator turns each field into a property, and each change hook calls
 * NotifyFilterChanged.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using EditHistoryStrings;

namespace Peltebex.ProofMate.Features.Analytics;

public partial class PersonDailyGridFilter : AnalyticsGridFilterBase
{
    [ObservableProperty]
    private string? _scopeText;

    [ObservableProperty]
    private string? _userName;

    [ObservableProperty]
    private DateTime? _filterDate;

    /// <summary>
    /// Operators start from TextTable.ogp(), so they are non-null from construction, while their
    /// paired numeric values start as null.
    /// </summary>
    [ObservableProperty]
    private string _sessionCountOperator = TextTable.ogp();

    [ObservableProperty]
    private decimal? _sessionCountValue;

    [ObservableProperty]
    private string _workDurationOperator = TextTable.ogp();

    [ObservableProperty]
    private decimal? _workDurationMinutes;

    /// <summary>
    /// The generated setter runs these hooks only when the new value differs from the old one, so
    /// reassigning an equal value does not call NotifyFilterChanged.
    /// </summary>
    partial void OnScopeTextChanged(string? value) => NotifyFilterChanged();

    partial void OnUserNameChanged(string? value) => NotifyFilterChanged();

    partial void OnFilterDateChanged(DateTime? value) => NotifyFilterChanged();

    partial void OnSessionCountOperatorChanged(string value) => NotifyFilterChanged();

    partial void OnSessionCountValueChanged(decimal? value) => NotifyFilterChanged();

    partial void OnWorkDurationOperatorChanged(string value) => NotifyFilterChanged();

    partial void OnWorkDurationMinutesChanged(decimal? value) => NotifyFilterChanged();
}
