/*
 * Opens a message box owned by a shown window, presses its "否" button by raising a click event,
 * and checks that the returned task completes with No and that the dialog is then hidden.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Peltebex.ProofMate.Controls.MessageBox;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public partial class ConfigAndMessageBoxTests
{
    [AvaloniaFact]
    public async Task MessageBox_ReturnsTheButtonTheUserClicked()
    {
        var owner = new Window();
        owner.Show();

        // ShowAsync is not awaited, and the dialog is already among the owner's owned windows on
        // the next line, so Single can find it before any answer is given.
        var answer = MessageBox.ShowAsync(owner, "确定要关闭项目吗？", "关闭项目", MessageBoxIcon.Question, MessageBoxButton.YesNo);
        var dialog = Assert.Single(owner.OwnedWindows);
        var no = dialog.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "否");
        no.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Draining the dispatcher queue runs the work queued by the click before the asserts, so
        // the task must already be complete here.
        Dispatcher.UIThread.RunJobs();

        Assert.True(answer.IsCompleted);
        Assert.Equal(MessageBoxResult.No, await answer);
        Assert.False(dialog.IsVisible);
    }
}
