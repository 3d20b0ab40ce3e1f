/*
 * Code-behind for the buy dialog window that runs its view model's initialize command when the
 * window opens.
 */
using Avalonia.Controls;

namespace Peltebex.ProofMate.Features.Account.Views;

public partial class BuyDialogView : Window
{
    public BuyDialogView()
    {
        InitializeComponent();
        this.Opened += (_, _) => (DataContext as BuyDialogViewModel)?.InitializeCommand.Execute(null);
    }
}
