using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Services;


namespace Peltebex.ProofMate;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _vm;
    private readonly IMainWindowUiBootstrapper _bootstrapper;
    private readonly IMacDockMenuService _dock;

    /// <summary>
    /// Design-time and reflection constructor; the program creates the window through the container.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _vm = null!;
        _bootstrapper = null!;
        _dock = null!;
    }

    public MainWindow(MainWindowViewModel vm, IMainWindowUiBootstrapper bootstrapper, IMacDockMenuService dock)
    {
        InitializeComponent();

        _vm = vm;
        _bootstrapper = bootstrapper;
        _dock = dock;
        DataContext = _vm;

        // The editor host creates the editor session (accessor, margins, marker service) and hands
        // it to the view model, so it must run before anything uses vm.EditorSession.
        new MainWindowEditorHost().Attach(TextEditor, _vm);

        if (OperatingSystem.IsMacOS())
            PropertyChanged += Window_PropertyChanged;

        _dock.Attach(this);
        Loaded += MainWdowOnLoaded;
    }

    private async void MainWdowOnLoaded(object? sender, RoutedEventArgs e)
    {
        await _bootstrapper.OnWindowLoadedAsync(this, _vm);
    }

    protected override void OnClosed(EventArgs e)
    {
        Loaded -= MainWdowOnLoaded;

        _bootstrapper?.OnWindowClosed();

        base.OnClosed(e);
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Source is AccessText)
            return;

        // Dragging starts only on unnamed borders or text blocks, so named title bar controls and
        // access-key text keep their own clicks.
        if (e.Source is Border { Name: null } or TextBlock { Name: null })
        {
            var p = e.GetCurrentPoint(this);
            if (p.Properties.IsLeftButtonPressed) BeginMoveDrag(e);
        }
    }

    private void OnTitleBarPointerDoubleTapped(object? sender, TappedEventArgs e)
    {
        switch (WindowState)
        {
            case WindowState.FullScreen:
                WindowState = WindowState.Normal;
                break;
            case WindowState.Maximized:
                WindowState = WindowState.Normal;
                break;
            case WindowState.Normal:

                // On macOS double-clicking the title bar toggles full screen instead of maximize.
                if (OperatingSystem.IsMacOS())
                    WindowState = WindowState.FullScreen;
                else
                    WindowState = WindowState.Maximized;

                break;
            case WindowState.Minimized:
                break;
            default:
                break;
        }
    }

    private void Window_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // MacOs窗口全屏后，点了叉号不会退出全屏
        if (e.Property == WindowStateProperty) _vm.Shell.WindowStateChangedCommand.Execute(this);
    }
}
