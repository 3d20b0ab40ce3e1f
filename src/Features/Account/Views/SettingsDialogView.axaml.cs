/*
 * Code-behind for the settings window. Once loaded, it gives its SettingsViewModel a toast manager
 * tied to the window's top level. On close, it detaches the Loaded handler and uninstalls that
 * manager. Unlike the login window, it sets no close callback and does not call Uninstall on the
 * view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace Peltebex.ProofMate.Features.Account.Views
{
    public partial class SettingsDialogView : Window
    {
        public SettingsDialogView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not SettingsViewModel viewModel)
                return;

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel != null)
            {
                viewModel.ToastManager = new Peltebex.ProofMate.Controls.Toast.WindowToastManager(topLevel) { MaxItems = 3 };
            }
            else
            {
                Console.WriteLine("WindowToastManager 绑定失败");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            Loaded -= OnLoaded;

            if (DataContext is SettingsViewModel vm)
            {
                // The null-conditional call covers a load where the top level was not found.
                vm.ToastManager?.Uninstall();
            }

            base.OnClosed(e);
        }

        private void CloseWindow(object? sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
