/*
 * A dialog window that runs its view model's initialize command each time it opens, but only if
 * the data context is a BuyDialogViewModel.
 */
using System;
using Avalonia.Controls;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Views;

public partial class BuyDialogView : Window
{
    public BuyDialogView()
    {
        InitializeComponent();
        Opened += OnBuyDialogViewOpened;
    }

    private void OnBuyDialogViewOpened(object? sender, EventArgs e)
    {
        if (DataContext is BuyDialogViewModel vm)
            vm.InitializeCommand.Execute(null);
    }
}
