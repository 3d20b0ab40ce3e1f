/*
 * Dialog control that decides after templating whether its close button can be clicked and is
 * visible, and routes closing through the data context when it is a dialog context.
 */
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Peltebex.ProofMate.Controls.Dialog;

namespace Peltebex.ProofMate.Controls;

public class CustomDialogControl : DialogControlBase
{
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // An explicit close-button setting wins; only when it is null does the presence of an
        // IDialogContext data context decide.
        var isHitTestVisible = GetCloseButtonVisibility() ?? DataContext is IDialogContext;
        InputElement.IsHitTestVisibleProperty.SetValue(isHitTestVisible, _closeButton);

        // A button that cannot be hit is also hidden by setting its opacity to zero.
        if (!isHitTestVisible)
            OpacityProperty.SetValue(0d, _closeButton);
    }

    public override void Close()
    {
        // Without a dialog context, the control raises its own closing handler with null
        // arguments.
        if (DataContext is IDialogContext context)
            context.Close();
        else
            OnElementClosing(this, null);
    }
}
