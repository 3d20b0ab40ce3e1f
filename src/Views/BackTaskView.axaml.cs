/*
 * A window bound to the shared background task manager, which is set before its XAML loads.
 */
using Avalonia.Controls;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Views;

public partial class BackTaskView : Window
{
    public BackTaskView()
    {
        DataContext = Singleton<BackgroundTaskManager>.Instance;
        InitializeComponent();
    }
}
