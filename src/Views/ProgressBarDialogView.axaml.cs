/*
 * Code-behind for a progress window that creates its own ProgressBarViewModel and exposes methods
 * for a caller to report progress, hide it, show it again and finally close it. The constructor
 * cancels every close attempt, so the window closes only after Complete removes that handler.
 * Close, Hide and Show are posted to the UI thread, and their exceptions are logged through Error.
 * GetToken and Rest reach the view model's cancellation source.
 */
using System;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Views;

public partial class ProgressBarDialogView : Window
{
    public ProgressBarDialogView(bool showCancelButton = false)
    {
        InitializeComponent();
        var vm = new ProgressBarViewModel(showCancelButton);
        DataContext = vm;

        // 添加窗口关闭事件处理
        _windowClosingHandler = (s, args) => args.Cancel = true;
        // Until Complete detaches this handler, any close request, including the user's, is
        // cancelled.
        Closing += _windowClosingHandler;
    }

    // 添加更新进度的方法
    public void UpdateProgress(int current, int max, string title = null)
    {
        if (this.DataContext is ProgressBarViewModel vm)
        {
            vm.CurrentValue = current;
            vm.MaxValue = max;
            // ProgressText shows the raw pair: current 3 and max 10 give "3 / 10", and no
            // percentage is computed here.
            vm.ProgressText = $"{current} / {max}";

            if (!string.IsNullOrEmpty(title))
            {
                vm.Title = title;
            }
        }
    }

    public void Complete()
    {
        // 取消可能存在的窗口关闭取消事件
        if (_windowClosingHandler != null)
        {
            Closing -= _windowClosingHandler;
            // Clearing the field makes a second Complete call skip the unsubscribe.
            _windowClosingHandler = null;
        }

        // 延迟关闭窗口，确保UI有时间更新
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                ex.Error();
            }
        });
    }

    public void HideWindow()
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                Hide();
            }
            catch (Exception ex)
            {
                ex.Error();
            }
        });
    }

    public void ShowWindow()
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                Show(); // Restores window after hide
                Topmost = true; // Brings it to the front of the Z-order
                Topmost = false; // Allow it to be eclipsed by another window later if needed
            }
            catch (Exception ex)
            {
                ex.Error();
            }
        });
    }

    // 保存事件处理委托，以便在需要时可以取消订阅
    private EventHandler<WindowClosingEventArgs> _windowClosingHandler;

    public CancellationToken GetToken()
    {
        // Without a cancellation source the caller gets CancellationToken.None, which never
        // signals cancellation.
        if (DataContext is ProgressBarViewModel vm && vm.Cancellation != null)
        {
            return vm.Cancellation.Token;
        }

        return CancellationToken.None;
    }

    public void Rest()
    {
        if (DataContext is ProgressBarViewModel vm && vm.Cancellation != null)
        {
            // RestCancellationTokenSourceCommand runs only when a cancellation source exists;
            // otherwise this call does nothing.
            vm.RestCancellationTokenSourceCommand.Execute(null);
        }
    }
}
