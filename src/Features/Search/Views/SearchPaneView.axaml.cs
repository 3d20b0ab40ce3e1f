/*
 * Code-behind for the search results tree grid, which forwards user gestures to the
 * SearchViewModel found in DataContext. A double tap opens a file only when the selected node is a
 * file header, by awaiting the view model's open-file command with that node. Up and Down key
 * presses and tap releases both call TreeGidRowSelectChanging, so the view model hears about each
 * selection change the user starts.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Search.Views
{
    public partial class SearchPaneView : UserControl
    {
        public SearchPaneView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Exposes the grid named in the XAML so code outside the view can reach it.
        /// </summary>
        public TreeDataGrid MyTreeGridControl => MyTreeGrid;

        /// <summary>
        /// async void because it is an event handler, so any exception from the command is caught
        /// and passed to Error rather than escaping onto the UI thread. An empty selection, a
        /// selection model not typed on Node, or a row that is not a file header does nothing.
        /// </summary>
        async void TreeGridRow_DoubleTapped(object sender, TappedEventArgs e)
        {
            try
            {
                if (sender is TreeDataGrid treeDataGrid)
                {
                    if (treeDataGrid.RowSelection is TreeDataGridRowSelectionModel<Node> selection)
                    {
                        if (selection.SelectedItem != null && selection.SelectedItem.HeaderType == SearchHeaderTypeEnum.FileHeader)
                        {
                            if (this.DataContext is SearchViewModel vm)
                            {
                                await vm.OpenFileOnSearchTreeCommand.ExecuteAsync(selection.SelectedItem);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Error();
            }
        }

        void TreeGridRow_KeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is SearchViewModel vm)
            {
                // Only the arrow keys that move the row selection notify the view model; every
                // other key is ignored here.
                if (e.Key == Key.Down || e.Key == Key.Up)
                {
                    vm.TreeGidRowSelectChanging();
                }
            }
        }

        private void TreeGridRow_TapReleased(object? sender, TappedEventArgs e)
        {
            if (DataContext is SearchViewModel vm)
            {
                vm.TreeGidRowSelectChanging();
            }
        }
    }
}
