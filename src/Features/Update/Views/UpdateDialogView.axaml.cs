/*
 * Code-behind for the update dialog window; it only loads its layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Peltebex.ProofMate.Features.Update.Views;

public partial class UpdateDialogView : Window
{
    public UpdateDialogView() { InitializeComponent(); }
}
