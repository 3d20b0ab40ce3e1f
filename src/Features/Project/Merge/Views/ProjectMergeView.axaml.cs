/*
 * Merge window code-behind. It starts the view model's merge once the window opens. It also
 * intercepts closing while the view model reports unfinished work, and closes only after the user
 * confirms.
 */
using Avalonia.Controls;
using Peltebex.ProofMate.Controls.MessageBox;

namespace Peltebex.ProofMate.Features.Project.Merge.Views;

/// <summary>
/// 合并窗口。打开后立即开始合并；合并未完成或冲突未确认时，关闭前先询问。
/// </summary>
public partial class ProjectMergeView : Window
{
    public ProjectMergeView()
    {
        InitializeComponent();
        Opened += OnOpened;
        Closing += OnClosing;
    }

    /// <summary>
    /// async void is required by the event signature. The merge runs on after the window is shown.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        // DataContext 在窗口创建之后才设置，所以在 Opened 里读取
        if (DataContext is ProjectMergeViewModel viewModel)
        {
            await viewModel.InitializeAndMergeAsync();
        }
    }

    /// <summary>
    /// Without confirmation required, the close goes ahead normally.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (DataContext is not ProjectMergeViewModel { RequiresCloseConfirmation: true } viewModel)
        {
            return;
        }

        // Cancel must be set before the first await, because the close decision is read when the
        // handler returns. A "Yes" closes through the view model instead.
        e.Cancel = true;
        var confirm = await MessageBox.ShowAsync(this, "合并尚未完成，已写入的页面不会撤回。确定关闭吗？", "确认关闭",
            MessageBoxIcon.Question, MessageBoxButton.YesNo);
        if (confirm == MessageBoxResult.Yes)
        {
            await viewModel.RequestForceCloseAsync();
        }
    }
}
