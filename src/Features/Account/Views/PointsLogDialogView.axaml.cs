/*
 * Code-behind for the points log window. It asks its view model to load more entries whenever a
 * scroll leaves the list within 12 pixels of its end.
 */
using Avalonia.Controls;

namespace Peltebex.ProofMate.Features.Account.Views
{
    public partial class PointsLogDialogView : Window
    {
        public PointsLogDialogView()
        {
            InitializeComponent();
        }

        private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            // Uses the ScrollViewer from the event source first, then the sender, then the one
            // named PART_ScrollViewer.
            var viewer = e.Source as ScrollViewer
                         ?? sender as ScrollViewer
                         ?? this.FindControl<ScrollViewer>("PART_ScrollViewer");

            if (viewer == null) return;

            var current = viewer.Offset.Y;
            // For example, offset 388 plus viewport 200 gives 588, which meets extent 600 minus
            // 12, so more entries load.
            var isNearBottom = current + viewer.Viewport.Height >= viewer.Extent.Height - 12; // 12px 容差

            if (!isNearBottom) return;
            if (DataContext is PointsLogDialogViewModel vm)
            {
                vm.LoadMoreCommand.Execute(null);
            }
        }
    }
}
