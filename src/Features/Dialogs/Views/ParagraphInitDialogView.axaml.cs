/*
 * Code-behind for the paragraph dialog window. Once loaded, it gives its view model a toast
 * manager tied to the window's top level and capped at three toasts. On close, it uninstalls that
 * manager and detaches the load handler. A left-button press lets the user drag the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Controls.OverlayShared;

namespace Peltebex.ProofMate.Features.Dialogs.Views;

public partial class ParagraphInitDialogView : Window
{
    public ParagraphInitDialogView()
    {
        InitializeComponent();
        
        Loaded += ParagraphInitDialogView_Loaded;
    }

    private void ParagraphInitDialogView_Loaded(object? sender, RoutedEventArgs e)
    {
        var topLevel = GetTopLevel(this);
        if (topLevel is not null && DataContext is ParagraphInitDialogViewModel viewModel)
        {
            // 初始化 toast 管理器
            viewModel.ToastManager = new WindowToastManager(topLevel){
                MaxItems = 3
            };
        }
        else{
            // Reached when there is no top level or the data context is another type. The view
            // model then keeps a null toast manager and shows no warnings.
            Console.WriteLine(EditHistoryStrings.TextTable.oex());
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        Loaded -= ParagraphInitDialogView_Loaded;
        
        // 清理资源
        if (DataContext is ParagraphInitDialogViewModel viewModel)
        {
            viewModel.ToastManager?.Uninstall();
        }
        
        base.OnClosed(e);
    }
    
    // Allow dragging
    private void ParagraphInitDialogView_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
