/*
 * Code-behind for a user info dialog. Each time Loaded fires, it runs the
 * UserInfoDialogViewModel's FetchPointsCommand if present, and it detaches that handler before the
 * base close logic runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Views;

public partial class UserInfoDialogView : Window
{
    public UserInfoDialogView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is UserInfoDialogViewModel vm)
        {
            // trigger asynchronous refresh
            vm.FetchPointsCommand?.Execute(null);
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        Loaded -= OnLoaded;
        base.OnClosed(e);
    }
}
