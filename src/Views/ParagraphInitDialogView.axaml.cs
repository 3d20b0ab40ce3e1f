/*
 * Code-behind for a paragraph-initialisation dialog. Once loaded, it gives its
 * ParagraphInitDialogViewModel a toast manager attached to the window's top level, showing at most
 * 3 items. It uninstalls that manager on close and moves the window on a left-button drag.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Peltebex.ProofMate.Controls.OverlayShared;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Views;

public partial class ParagraphInitDialogView : Window
{
    public ParagraphInitDialogView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        TopLevel tl = GetTopLevel(this);

        if (tl != null)
        {
            if (DataContext is ParagraphInitDialogViewModel vm)
            {
                vm.ToastManager = new WindowToastManager(tl)
                {
                    MaxItems = 3
                };
                // Returning here skips the console trace below, which marks that no toast manager
                // was created.
                return;
            }
        }

        Console.WriteLine(nameof(OnLoaded));
    }


    protected override void OnClosed(EventArgs e)
    {
        Loaded -= OnLoaded;

        if (DataContext is ParagraphInitDialogViewModel vm)
        {
            // The null-conditional call covers a load where no manager was created, and
            // uninstalling happens before base.OnClosed runs.
            vm.ToastManager?.Uninstall();
        }

        base.OnClosed(e);
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
