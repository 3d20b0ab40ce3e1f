/*
 * Window that shows the background task manager and can be dragged by pressing the left mouse
 * button anywhere on it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Peltebex.ProofMate.Abstractions;

namespace Peltebex.ProofMate.Features.BackgroundTasks.Views;

public partial class BackTaskView : Window
{
    public BackTaskView()
    {
        InitializeComponent();
    }

    public BackTaskView(IBackgroundTaskManager backgroundTasks)
    {
        // DataContext is set before InitializeComponent so the markup's bindings first resolve
        // against the manager.
        DataContext = backgroundTasks;
        InitializeComponent();
    }

    // 窗口拖动逻辑
    private void On_Window_DoubleClick(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
