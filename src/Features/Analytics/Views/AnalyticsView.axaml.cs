/*
 * Analytics window that asks its AnalyticsViewModel to load the statistics once it opens. Its
 * public constants hold the status texts, metric labels and date format strings for the analytics
 * display.
 */
using System;
using Avalonia.Controls;

namespace Peltebex.ProofMate.Features.Analytics.Views;

public partial class AnalyticsView : Window
{
    public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
    public const string NoFolderStatus = "未选择文件夹";
    public const string ProjectStatus = "未打开项目";
    public const string LoadingStatus = "正在加载统计数据…";
    public const string LoadedStatusPrefix = "已加载校对日志 ";
    public const string LoadedStatusMiddle = " 条，审稿日志 ";
    public const string LoadedStatusSuffix = " 条";
    public const string FailedLinesMiddle = "，无法解析 ";
    public const string FailedLinesSuffix = " 行";
    public const string MetricColumn = "文件夹";
    public const string AverageDurationPerFileMetric = "平均每文件耗时";
    public const string AverageReadersMetric = "平均阅读人数";
    public const string AverageReadersUnit = " 人";
    public const string LogCountMetric = "日志条数";
    public const string FileCountMetric = "文件数";
    public const string TotalDurationMetric = "总耗时";

    /// <summary>
    /// Leaves DataContext unset, so OnOpened loads nothing unless a view model is assigned before
    /// the window opens.
    /// </summary>
    public AnalyticsView()
    {
        InitializeComponent();
    }

    public AnalyticsView(AnalyticsViewModel viewModel)
    {
        // DataContext is set before InitializeComponent so bindings resolve against the view model
        // from the start.
        DataContext = viewModel;
        InitializeComponent();
    }

    protected override async void OnOpened(EventArgs e)
    {
        // Base handling runs first; loading starts after the window is already shown.
        base.OnOpened(e);
        // 打开窗口时加载当前项目的活动日志统计。
        if (DataContext is AnalyticsViewModel viewModel)
        {
            await viewModel.LoadAsync();
        }
    }
}
