/*
 * Code-behind for the user info window that, at run time, executes the view model's
 * FetchPointsCommand once the window has loaded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Peltebex.ProofMate.Features.Account.Views
{
    public partial class UserInfoDialogView : Window
    {
        public UserInfoDialogView()
        {
            // In the designer, a new UserInfoDialogViewModel is set before InitializeComponent so
            // bindings resolve, and OnLoaded then skips the fetch.
            if (Design.IsDesignMode)
            {
                DataContext = new UserInfoDialogViewModel();
            }

            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            if (Design.IsDesignMode)
                return;

            if (DataContext is UserInfoDialogViewModel vm)
            {
                // The null-conditional call means a view model without this command is simply
                // skipped.
                vm.FetchPointsCommand?.Execute(null);
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            Loaded -= OnLoaded;
            base.OnClosed(e);
        }
    }
}
