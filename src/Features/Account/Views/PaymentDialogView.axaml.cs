/*
 * Runs the view model's InitializeCommand each time the payment window raises Opened. Nothing
 * happens if DataContext is not a PaymentDialogViewModel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Peltebex.ProofMate.Features.Account.Views
{
    public partial class PaymentDialogView : Window
    {
        public PaymentDialogView()
        {
            InitializeComponent();
            this.Opened += PaymentDialogView_Opened;
        }

        private void PaymentDialogView_Opened(object? sender, EventArgs e)
        {
            if (DataContext is PaymentDialogViewModel vm)
            {
                vm.InitializeCommand.Execute(null);
            }
        }
    }
}
