/*
 * Code-behind for a payment dialog whose only logic runs the PaymentDialogViewModel's
 * InitializeCommand once the window has opened, if that view model is the DataContext.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Views;

public partial class PaymentDialogView : Window
{
    public PaymentDialogView()
    {
        InitializeComponent();
        this.Opened += OnOpened;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        if (this.DataContext is PaymentDialogViewModel vm)
        {
            vm.InitializeCommand.Execute(null);
        }
    }
}
