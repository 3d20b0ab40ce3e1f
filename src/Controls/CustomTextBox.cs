using System;
using Avalonia.Input;

namespace Peltebex.ProofMate.Controls;

public class CustomTextBox : Avalonia.Controls.TextBox
{
    public event EventHandler<KeyEventArgs>? OnEntered;
    public event EventHandler<KeyEventArgs>? BackspaceAtStart;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The caret index is read before the base TextBox handles the key, so the check below
        // uses the position the key was pressed at.
        var caretAtStart = CaretIndex == 0;
        base.OnKeyDown(e);

        // Enter（新建）
        if (e.Key == Key.Enter)
        {
            // Enter is marked handled and always returns here, so it never reaches the Backspace
            // check.
            e.Handled = true;
            OnEntered?.Invoke(this, e);
            return;
        }

        // Backspace（光标位于开头）
        if (e.Key == Key.Back
            && caretAtStart)
        {
            e.Handled = true;
            BackspaceAtStart?.Invoke(this, e);
        }
    }
}
