/*
 * A login window that creates its own view model and gives it Close as its close action. It
 * attaches a toast manager after the window loads, and removes both the toast manager and the view
 * model when the window closes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Views;

public partial class LoginView : Window
{
    private readonly LoginViewModel _vm;

    public LoginView()
    {
        InitializeComponent();

        _vm = new LoginViewModel
        {
            CloseAction = Close
        };

        DataContext = _vm;

        Loaded += LoginView_Loaded;
    }

    private void LoginView_Loaded(object? sender, RoutedEventArgs e)
    {
        // This runs on Loaded because it needs the window's top level; if there is none, the view
        // model gets no toast manager and no toasts appear.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel != null)
            _vm.ToastManager = new WindowToastManager(topLevel) { MaxItems = 3 };
        else
            Console.WriteLine("无法获取 TopLevel，Toast 不会显示！");
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unhooks Loaded, then lets the toast manager and the view model release their own
        // resources before the base close logic runs.
        Loaded -= LoginView_Loaded;
        _vm.ToastManager?.Uninstall();
        _vm.Uninstall();
        base.OnClosed(e);
    }

    private void BtnExitWindow_OnClick(object? sender, RoutedEventArgs e)
    {
        // Ends the whole process, not just this window.
        Environment.Exit(0);
    }

    private void BtnMinimized_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
