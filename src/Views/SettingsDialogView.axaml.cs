/*
 * Code-behind for a settings window that builds its own SettingsViewModel. Once loaded, it
 * attaches a toast manager to the window's top level, and it uninstalls that manager when the
 * window closes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Views;

public partial class SettingsDialogView : Window
{
    public SettingsDialogView()
    {
        InitializeComponent();

        _settingsViewModel = new SettingsViewModel();
        DataContext = _settingsViewModel;
        Loaded += OnLoaded;
    }


    private readonly SettingsViewModel _settingsViewModel;

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        TopLevel tl = GetTopLevel(this);

        if (tl != null)
        {
            this._settingsViewModel.ToastManager = new WindowToastManager(tl)
            {
                MaxItems = 3
            };
        }
        else Console.WriteLine(nameof(OnLoaded));
    }

    protected override void OnClosed(EventArgs e)
    {
        Loaded -= OnLoaded;

        // The null-conditional call covers a load where no top level was found and no manager was
        // created.
        _settingsViewModel.ToastManager?.Uninstall();

        base.OnClosed(e);
    }

    /// <summary>
    /// This overload serves as an event handler for a close control and forwards to the
    /// parameterless Window.Close.
    /// </summary>
    private void Close(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
