/*
 * Loads the activity logs of the open project for the current folder, computes proofreading and
 * review analytics over them, and exposes the results as grid collections with per-column filters.
 * LoadAsync gathers everything off the UI thread and then hands it to ApplyStateAsync.
 * ApplyStateAsync refills the private master lists on the UI thread, rebuilds the dropdown option
 * lists, and reruns every filter. Each visible collection is a filtered copy of its master list.
 * That copy is rebuilt by its filter's FilterChanged handler, so the master lists stay the single
 * source of full data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Bindings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EditHistoryStrings;
using Peltebex.ProofMate.Features.Analytics.Views;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Models;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;
using static Peltebex.ProofMate.Services.ActiveLogAnalytics;

namespace Peltebex.ProofMate.Features.Analytics;

public partial class AnalyticsViewModel : ViewModelBase
{
	/// <summary>
	/// Supplies CurrentFolderPath, which is read again on every LoadAsync call.
	/// </summary>
	private readonly FilePaneViewModel _files;
	private readonly ProjectStorageFacade _projectStorage;
	/// <summary>
	/// Master lists hold the full, unfiltered data for each grid; they are only changed inside
	/// ApplyStateAsync on the UI thread, and the filter methods read from them.
	/// </summary>
	private readonly List<ActiveLogItem> _proofreadingLogs = [];
	private readonly List<ActiveLogItem> _reviewLogs = [];
	private readonly List<PersonFileDurationItem> _personFileStats = [];
	private readonly List<PersonTotalDurationItem> _personTotalStats = [];
	private readonly List<PersonDailyDurationItem> _personDailyStats = [];
	/// <summary>
	/// Grid-bound views hold only what the matching filter lets through from the master list, so
	/// they are replaced wholesale whenever that filter or the data changes.
	/// </summary>
	private readonly ObservableCollection<ActiveLogItem> _proofreadingLogsView = [];
	private readonly ObservableCollection<ActiveLogItem> _reviewLogsView = [];
	private readonly ObservableCollection<OverviewTableRow> _overviewRowsView = [];
	private readonly ObservableCollection<PersonFileDurationItem> _personFileStatsView = [];
	private readonly ObservableCollection<PersonTotalDurationItem> _personTotalStatsView = [];
	private readonly ObservableCollection<PersonDailyDurationItem> _personDailyStatsView = [];
	/// <summary>
	/// Each filter raises FilterChanged, which the constructor routes to the Apply method for the
	/// same grid.
	/// </summary>
	private readonly RawLogGridFilter _proofreadingLogFilter = new();
	private readonly RawLogGridFilter _reviewLogFilter = new();
	private readonly PersonFileGridFilter _personFileFilter = new();
	private readonly PersonTotalGridFilter _personTotalFilter = new();
	private readonly PersonDailyGridFilter _personDailyFilter = new();
	/// <summary>
	/// Dropdown choices for the filters: distinct, sorted values taken from the master lists,
	/// recomputed on every state change.
	/// </summary>
	private readonly ObservableCollection<string> _proofreadingFileNameOptions = [];
	private readonly ObservableCollection<string> _proofreadingUserNameOptions = [];
	private readonly ObservableCollection<string> _reviewFileNameOptions = [];
	private readonly ObservableCollection<string> _reviewUserNameOptions = [];
	private readonly ObservableCollection<string> _personFileNameOptions = [];
	private readonly ObservableCollection<string> _personUserNameOptions = [];

	/// <summary>
	/// Exposes the filtered view, not the master list; anything added here directly is lost on the
	/// next filter run.
	/// </summary>
	public ObservableCollection<ActiveLogItem> ProofreadingLogs
	{
		get { return _proofreadingLogsView; }
	}

	public ObservableCollection<ActiveLogItem> ReviewLogs
	{
		get { return _reviewLogsView; }
	}

	public ObservableCollection<OverviewTableRow> OverviewRows
	{
		get { return _overviewRowsView; }
	}

	public ObservableCollection<PersonFileDurationItem> PersonFileStats
	{
		get { return _personFileStatsView; }
	}

	public ObservableCollection<PersonTotalDurationItem> PersonTotalStats
	{
		get { return _personTotalStatsView; }
	}

	public ObservableCollection<PersonDailyDurationItem> PersonDailyStats
	{
		get { return _personDailyStatsView; }
	}

	public RawLogGridFilter ProofreadingLogFilter
	{
		get { return _proofreadingLogFilter; }
	}

	public RawLogGridFilter ReviewLogFilter
	{
		get { return _reviewLogFilter; }
	}

	public PersonFileGridFilter PersonFileFilter
	{
		get { return _personFileFilter; }
	}

	public PersonTotalGridFilter PersonTotalFilter
	{
		get { return _personTotalFilter; }
	}

	public PersonDailyGridFilter PersonDailyFilter
	{
		get { return _personDailyFilter; }
	}

	public ObservableCollection<string> ProofreadingFileNameOptions
	{
		get { return _proofreadingFileNameOptions; }
	}

	public ObservableCollection<string> ProofreadingUserNameOptions
	{
		get { return _proofreadingUserNameOptions; }
	}

	public ObservableCollection<string> ReviewFileNameOptions
	{
		get { return _reviewFileNameOptions; }
	}

	public ObservableCollection<string> ReviewUserNameOptions
	{
		get { return _reviewUserNameOptions; }
	}

	public ObservableCollection<string> PersonFileNameOptions
	{
		get { return _personFileNameOptions; }
	}

	public ObservableCollection<string> PersonUserNameOptions
	{
		get { return _personUserNameOptions; }
	}

	/// <summary>
	/// The toolkit generates the bindable StatusText property from this field; it is only assigned
	/// on the UI thread.
	/// </summary>
	[ObservableProperty]
	private string _statusText = string.Empty;

	/// <summary>
	/// The filter subscriptions are made once and never removed; this instance creates the filters
	/// itself, so each filter lives exactly as long as the view model.
	/// </summary>
	public AnalyticsViewModel(FilePaneViewModel files, ProjectStorageFacade projectStorage)
	{
		_files = files;
		_projectStorage = projectStorage;
		_proofreadingLogFilter.FilterChanged += ApplyProofreadingLogFilter;
		_reviewLogFilter.FilterChanged += ApplyReviewLogFilter;
		_personFileFilter.FilterChanged += ApplyPersonFileFilter;
		_personTotalFilter.FilterChanged += ApplyPersonTotalFilter;
		_personDailyFilter.FilterChanged += ApplyPersonDailyFilter;
	}

	/// <summary>
	/// With no usable folder, or no open project, every master list is cleared and the overview is
	/// reduced to a single status row; otherwise the logs are read, the report is computed, and
	/// everything is applied together in one UI-thread pass.
	/// </summary>
	public async Task LoadAsync()
	{
		var folder = _files.CurrentFolderPath;
		if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
		{
			await ApplyStateAsync(
				AnalyticsView.NoFolderStatus,
				[new OverviewTableRow("状态", "请选择文件夹。", string.Empty, string.Empty)]);
			return;
		}

		if (!_projectStorage.IsPrfProjectOpen)
		{
			await ApplyStateAsync(
				AnalyticsView.ProjectStatus,
				[new OverviewTableRow("状态", "当前没有已打开的项目。", string.Empty, string.Empty)]);
			return;
		}

		// The loading status is shown before the slow work starts. Because of the
		// ConfigureAwait(false) calls below, the continuations may run off the UI thread, so UI
		// state changes from here on go through UiThread.
		await UiThread.RunOnUiThreadAsync(() => StatusText = AnalyticsView.LoadingStatus);
		// Migration runs before the reads, so legacy entries it converts are already included in
		// the logs fetched next.
		var migration = await _projectStorage.EnsureLegacyActivityLogsMigratedAsync(folder).ConfigureAwait(false);
		var proofreadingLogs = await _projectStorage.GetActivityLogsAsync(ActivityLogMode.Proofreading).ConfigureAwait(false);
		var reviewLogs = await _projectStorage.GetActivityLogsAsync(ActivityLogMode.Review).ConfigureAwait(false);
		// Migration failures are charged to proofreading only; review always reports 0 failed
		// lines.
		var proofreading = new ActiveLogReadResult(proofreadingLogs, migration.FailedLines);
		var review = new ActiveLogReadResult(reviewLogs, 0);
		var proofreadingItems = proofreading.Logs.Select(ActiveLogItem.From).ToList();
		var reviewItems = review.Logs.Select(ActiveLogItem.From).ToList();
		// The report is computed on the thread pool to keep the UI responsive for large logs.
		var report = await Task.Run(() => ActiveLogAnalytics.ComputeReport(proofreading.Logs, review.Logs)).ConfigureAwait(false);
		var overview = BuildOverviewRows(folder, report);
		var personFileStats = new List<PersonFileDurationItem>();
		var personTotalStats = new List<PersonTotalDurationItem>();
		var personDailyStats = new List<PersonDailyDurationItem>();

		// Combined, proofreading and review metrics are concatenated in that order into one list
		// per grid, so the same person can appear up to three times.
		foreach (var metrics in new[] { report.Combined, report.Proofreading, report.Review })
		{
			personFileStats.AddRange(metrics.PersonFileAverages);
			personTotalStats.AddRange(metrics.PersonTotals);
			personDailyStats.AddRange(metrics.PersonDaily);
		}

		var status = FormatLoadedStatus(proofreading, review);

		await ApplyStateAsync(
			status,
			overview,
			proofreadingItems,
			reviewItems,
			personFileStats,
			personTotalStats,
			personDailyStats);
	}

	/// <summary>
	/// A null list argument clears that grid, while the overview rows are always replaced. Inside
	/// the UI-thread callback the order matters: the master lists are filled first, then the option
	/// lists derived from them, then the filters that read them, and the status text last.
	/// </summary>
	private async Task ApplyStateAsync(
		string status,
		IReadOnlyList<OverviewTableRow> overview,
		IReadOnlyList<ActiveLogItem>? proofreadingItems = null,
		IReadOnlyList<ActiveLogItem>? reviewItems = null,
		IReadOnlyList<PersonFileDurationItem>? personFileStats = null,
		IReadOnlyList<PersonTotalDurationItem>? personTotalStats = null,
		IReadOnlyList<PersonDailyDurationItem>? personDailyStats = null)
	{
		await UiThread.RunOnUiThreadAsync(() =>
		{
			_proofreadingLogs.Clear();
			_reviewLogs.Clear();
			_personFileStats.Clear();
			_personTotalStats.Clear();
			_personDailyStats.Clear();
			if (proofreadingItems is not null)
			{
				_proofreadingLogs.AddRange(proofreadingItems);
			}

			if (reviewItems is not null)
			{
				_reviewLogs.AddRange(reviewItems);
			}

			if (personFileStats is not null)
			{
				_personFileStats.AddRange(personFileStats);
			}

			if (personTotalStats is not null)
			{
				_personTotalStats.AddRange(personTotalStats);
			}

			if (personDailyStats is not null)
			{
				_personDailyStats.AddRange(personDailyStats);
			}

			OverviewRows.Clear();
			foreach (var item in overview)
			{
				OverviewRows.Add(item);
			}

			UpdateRawLogFilterOptions();
			ApplyAllLogFilters();
			StatusText = status;
		}).ConfigureAwait(false);
	}

	/// <summary>
	/// Each option list comes only from the master data of its own grid. The person user options
	/// merge names from all three person tables, so a name that appears only in the daily stats can
	/// still be chosen.
	/// </summary>
	private void UpdateRawLogFilterOptions()
	{
		ReplaceItems(
			ProofreadingFileNameOptions,
			GridFilterMatcher.NormalizeDistinctSorted(_proofreadingLogs.Select(static x => x.FileName)));
		ReplaceItems(
			ProofreadingUserNameOptions,
			GridFilterMatcher.NormalizeDistinctSorted(_proofreadingLogs.Select(static x => x.UserName)));
		ReplaceItems(
			ReviewFileNameOptions,
			GridFilterMatcher.NormalizeDistinctSorted(_reviewLogs.Select(static x => x.FileName)));
		ReplaceItems(
			ReviewUserNameOptions,
			GridFilterMatcher.NormalizeDistinctSorted(_reviewLogs.Select(static x => x.UserName)));
		ReplaceItems(
			PersonFileNameOptions,
			GridFilterMatcher.NormalizeDistinctSorted(_personFileStats.Select(static x => x.FileName)));
		ReplaceItems(
			PersonUserNameOptions,
			GridFilterMatcher.NormalizeDistinctSorted(_personFileStats.Select(static x => x.UserName)
				.Concat(_personTotalStats.Select(static x => x.UserName))
				.Concat(_personDailyStats.Select(static x => x.UserName))));
	}

	/// <summary>
	/// Clears and re-adds one item at a time, so bound controls receive one notification per item.
	/// </summary>
	private static void ReplaceItems(ObservableCollection<string> target, IReadOnlyList<string> items)
	{
		target.Clear();
		foreach (var item in items)
		{
			target.Add(item);
		}
	}

	/// <summary>
	/// Runs every filter even if its criteria did not change, so each view matches freshly loaded
	/// master data.
	/// </summary>
	private void ApplyAllLogFilters()
	{
		ApplyProofreadingLogFilter();
		ApplyReviewLogFilter();
		ApplyPersonFileFilter();
		ApplyPersonTotalFilter();
		ApplyPersonDailyFilter();
	}

	/// <summary>
	/// Filters the full proofreading master list with the current criteria and replaces the bound
	/// view with the result.
	/// </summary>
	private void ApplyProofreadingLogFilter()
	{
		GridFilterMatcher.ReplaceAll(ProofreadingLogs, GridFilterMatcher.FilterRawLogItems(_proofreadingLogs, ProofreadingLogFilter));
	}

	private void ApplyReviewLogFilter()
	{
		GridFilterMatcher.ReplaceAll(ReviewLogs, GridFilterMatcher.FilterRawLogItems(_reviewLogs, ReviewLogFilter));
	}

	private void ApplyPersonFileFilter()
	{
		GridFilterMatcher.ReplaceAll(PersonFileStats, GridFilterMatcher.FilterPersonFileItems(_personFileStats, PersonFileFilter));
	}

	private void ApplyPersonTotalFilter()
	{
		GridFilterMatcher.ReplaceAll(PersonTotalStats, GridFilterMatcher.FilterPersonTotalItems(_personTotalStats, PersonTotalFilter));
	}

	private void ApplyPersonDailyFilter()
	{
		GridFilterMatcher.ReplaceAll(PersonDailyStats, GridFilterMatcher.FilterPersonDailyItems(_personDailyStats, PersonDailyFilter));
	}

	/// <summary>
	/// The failed-line suffix is added only when the sum is positive. For example, 120 proofreading
	/// logs, 30 review logs and 2 failed lines give prefix, 120, middle, 30, suffix, then the
	/// failed-lines middle, 2 and the failed-lines suffix; with 0 failed lines the text ends after
	/// the first suffix.
	/// </summary>
	private static string FormatLoadedStatus(ActiveLogReadResult proofreading, ActiveLogReadResult review)
	{
		var failedLines = proofreading.FailedLines + review.FailedLines;
		var summary =
			$"{AnalyticsView.LoadedStatusPrefix}{proofreading.Logs.Count}{AnalyticsView.LoadedStatusMiddle}{review.Logs.Count}{AnalyticsView.LoadedStatusSuffix}";
		if (failedLines <= 0)
		{
			return summary;
		}

		return $"{summary}{AnalyticsView.FailedLinesMiddle}{failedLines}{AnalyticsView.FailedLinesSuffix}";
	}

	private static List<OverviewTableRow> BuildOverviewRows(string folder, ActiveLogAnalytics.AnalyticsReport report)
	{
		// The first row puts the MetricColumn label in the metric column and the folder path in
		// the combined column, with both other columns empty.
		return
		[
			new OverviewTableRow(AnalyticsView.MetricColumn, folder, string.Empty, string.Empty),
			BuildOverviewRow(AnalyticsView.AverageDurationPerFileMetric, report, item => ActiveLogAnalytics.FormatDuration((long)item.AverageDurationPerFileMs)),
			BuildOverviewRow(AnalyticsView.AverageReadersMetric, report, item => ActiveLogAnalytics.FormatAverage(item.AverageReadersPerFile, AnalyticsView.AverageReadersUnit)),
			BuildOverviewRow(AnalyticsView.LogCountMetric, report, item => item.LogCount.ToString(CultureInfo.InvariantCulture)),
			BuildOverviewRow(AnalyticsView.FileCountMetric, report, item => item.FileCount.ToString(CultureInfo.InvariantCulture)),
			BuildOverviewRow(AnalyticsView.TotalDurationMetric, report, item => ActiveLogAnalytics.FormatDuration(item.TotalDurationMs)),
		];
	}

	/// <summary>
	/// Applies the same formatter to the combined, proofreading and review metrics, in that column
	/// order.
	/// </summary>
	private static OverviewTableRow BuildOverviewRow(
		string metric,
		ActiveLogAnalytics.AnalyticsReport report,
		Func<ActiveLogAnalytics.AnalyticsMetrics, string> formatter)
	{
		return new OverviewTableRow(
			metric,
			formatter(report.Combined),
			formatter(report.Proofreading),
			formatter(report.Review));
	}

	/// <summary>
	/// The toolkit generates CloseCommand from this method; a null window parameter does nothing.
	/// </summary>
	[RelayCommand]
	private static void Close(Window? window)
	{
		window?.Close();
	}

	public record OverviewTableRow(string Metric, string Combined, string Proofreading, string Review);

	public record ActiveLogItem(
		string FileName,
		string Action,
		string UserName,
		string CreateTimeText,
		string CloseTimeText,
		string DurationText,
		long? DurationMs)
	{
		/// <summary>
		/// A missing user name, a missing close time, or a duration that is null, zero or negative
		/// is shown as the TextTable.GetEntry354 text. DurationMs is null unless the duration is
		/// positive. For example, a duration of 0 gives that placeholder text and a null
		/// DurationMs, while 65000 gives the formatted duration and 65000.
		/// </summary>
		public static ActiveLogItem From(Models.ActiveLog log)
		{
			return new ActiveLogItem(
				log.FileName,
				log.Action,
				log.UserName ?? TextTable.GetEntry354(),
				log.CreateTime.ToString(AnalyticsView.DateTimeFormat, CultureInfo.InvariantCulture),
				log.CloseTime?.ToString(AnalyticsView.DateTimeFormat, CultureInfo.InvariantCulture) ?? TextTable.GetEntry354(),
				log.ProcessingDuration is > 0
					? ActiveLogAnalytics.FormatDuration(log.ProcessingDuration.Value)
					: TextTable.GetEntry354(),
				log.ProcessingDuration is > 0 ? log.ProcessingDuration : null);
		}
	}
}
