/*
 * Code-behind for a borderless search-and-replace window driven by a SearchViewModel. Each
 * activation moves the search box caret after any existing text, a left-button press drags the
 * window, and closing resets the view model's result and global-search flags.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Search.Views;

public partial class SearchReplaceDialogView : Window
{
    public SearchReplaceDialogView()
    {
        InitializeComponent();
        ExtendClientAreaToDecorationsHint = true;
        // With the client area extended and no system chrome, the window can only be moved through
        // OnPointerPressed.
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        Activated += OnActivated;
    }

    private void OnActivated(object? sender, EventArgs e)
    {
        if (DataContext is SearchViewModel vm)
        {
            SearchTextBox.CaretIndex = vm.SearchText.Length;
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);


        if (DataContext is SearchViewModel vm)
        {
            vm.ShowSearchReplaceResult = false;
            vm.GlobalSearch = false;
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
