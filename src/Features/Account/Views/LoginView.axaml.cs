/*
 * Code-behind for the login window that links it to its LoginViewModel once loaded. The view model
 * gets a close callback and a toast manager tied to the window's top level. On close, the window
 * unhooks the handler, uninstalls the toast manager and calls the view model's Uninstall. Nothing
 * is wired if DataContext is not a LoginViewModel when Loaded fires.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Peltebex.ProofMate.Controls.Toast;
using System;

namespace Peltebex.ProofMate.Features.Account.Views
{
    public partial class LoginView : Window
    {
        public LoginView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not LoginViewModel viewModel)
                return;

            viewModel.CloseAction = () => Close();

            var topLevel = Avalonia.Controls.TopLevel.GetTopLevel(this);
            if (topLevel != null)
            {
                viewModel.ToastManager = new WindowToastManager(topLevel) { MaxItems = 3 };
            }
            else
            {
                Console.WriteLine("WindowToastManager 绑定失败");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            Loaded -= OnLoaded;

            // The null-conditional call covers a load where no top level was found and so no
            // manager was set.
            if (DataContext is LoginViewModel vm)
            {
                vm.ToastManager?.Uninstall();
                vm.Uninstall();
            }

            base.OnClosed(e);
        }

        private void CloseWindow(object? sender, RoutedEventArgs e)
        {
            // Ends the whole process with exit code 0, unlike the Close handler below, which only
            // closes this window.
            System.Environment.Exit(0);
        }

        private void Close(object? sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
