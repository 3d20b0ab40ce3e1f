// Stand-in for the unserved package Irihi.Ursa (DialogControlBase): only the members ProofMate
// calls (src/Controls/CustomDialogControl.cs).
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace Peltebex.ProofMate.Controls.Dialog;

public abstract class DialogControlBase : ContentControl
{
    public const string PART_CloseButton = "PART_CloseButton";

    protected Button? _closeButton;

    public static readonly StyledProperty<bool?> IsCloseButtonVisibleProperty =
        AvaloniaProperty.Register<DialogControlBase, bool?>(nameof(IsCloseButtonVisible));

    /// <summary>
    /// Null leaves the choice to the derived control.
    /// </summary>
    public bool? IsCloseButtonVisible
    {
        get => GetValue(IsCloseButtonVisibleProperty);
        set => SetValue(IsCloseButtonVisibleProperty, value);
    }

    /// <summary>
    /// Raised when the dialog closes; the argument is the result, possibly null.
    /// </summary>
    public event EventHandler<object?>? Closed;

    protected bool? GetCloseButtonVisibility() => IsCloseButtonVisible;

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        if (_closeButton is not null) _closeButton.Click -= OnCloseButtonClick;
        _closeButton = e.NameScope.Find<Button>(PART_CloseButton);
        if (_closeButton is not null) _closeButton.Click += OnCloseButtonClick;
    }

    private void OnCloseButtonClick(object? sender, RoutedEventArgs e) => Close();

    public virtual void Close() => OnElementClosing(this, null);

    protected void OnElementClosing(object sender, object? result)
    {
        Closed?.Invoke(sender, result);
    }
}
