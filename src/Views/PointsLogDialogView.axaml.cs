/*
 * Code-behind for a points-log dialog that asks its PointsLogDialogViewModel to load more entries
 * whenever the log scroll viewer nears its bottom.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Converter;

namespace Peltebex.ProofMate.Views;

public partial class PointsLogDialogView : Window
{
    public PointsLogDialogView()
    {
        InitializeComponent();
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        var scrollViewer = e.Source as ScrollViewer ?? sender as ScrollViewer ?? this.FindControl<ScrollViewer>("LogScrollViewer");
        if (scrollViewer == null) return;

        // 检查是否滚动到了底部
        if (scrollViewer.Offset.Y + scrollViewer.Viewport.Height >= scrollViewer.Extent.Height - 12)
        {
            // 滚动到底部，触发加载更多
            if (DataContext is PointsLogDialogViewModel vm)
            {
                // The bottom band is 12 units wide: offset 488 plus viewport 500 reaches extent
                // 1000 minus 12, so this runs, and it can run again on each further scroll event
                // there.
                vm.LoadMoreCommand.Execute(null);
            }
        }
    }
}
