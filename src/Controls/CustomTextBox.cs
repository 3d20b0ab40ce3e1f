using System;
using Avalonia.Input;

namespace Peltebex.ProofMate.Controls;

public class CustomTextBox : Avalonia.Controls.TextBox
{
    public event EventHandler<KeyEventArgs>? OnEntered;
    public event EventHandler<KeyEventArgs>? BackspaceAtStart;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The base TextBox handles the key first, so the caret index checked below is the one
        // after its handling.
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
            && CaretIndex == 0)
        {
            e.Handled = true;
            BackspaceAtStart?.Invoke(this, e);
        }
    }
}
