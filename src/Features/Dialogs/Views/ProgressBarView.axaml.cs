/*
 * A progress window that creates its own view model and cancels every close request until Complete
 * or CompleteAsync removes that guard and closes it. Hide, show and close are marshalled onto the
 * Avalonia UI thread. GetToken lets the caller's work observe the cancel button, and Rest swaps in
 * a new token source for reuse.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Peltebex.ProofMate.Services;
using CancelEventArgs = System.ComponentModel.CancelEventArgs;

namespace Peltebex.ProofMate.Features.Dialogs.Views;

public partial class ProgressBarDialogView : Window
{
    private EventHandler<WindowClosingEventArgs>? _preventClose;
    public ProgressBarDialogView() : this(false){}

    public ProgressBarDialogView(bool showCancelButton = false)
    {
        InitializeComponent();
        
        // 创建专用的 ViewModel
        DataContext = new ProgressBarViewModel(showCancelButton);
        
        // The handler is kept in a field so the close paths can unsubscribe this exact delegate.
        // While it is attached, every close attempt is ignored.
        _preventClose = (_, a) => a.Cancel = true;
        Closing += _preventClose;
    }
    
    public void UpdateProgress(int current, int max, string? title = null)
    {
        if (DataContext is ProgressBarViewModel viewModel)
        {
            viewModel.CurrentValue = current;
            viewModel.MaxValue = max;
            // For example, current 3 and max 10 give "Progress: 3/10".
            viewModel.ProgressText = $"Progress: {current}/{max}";
            if (!string.IsNullOrEmpty(title))
            {
                viewModel.Title = title;
            }
        }
    }


    public async Task CompleteAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_preventClose != null)
            {
                // The guard must be removed before Close, or the handler would cancel the close.
                Closing -= _preventClose;
                _preventClose = null;
            }

            try
            {
                this.Close();
            }
            catch (Exception e)
            {
                e.Error();
            }
        });
    }
    
    public void Complete()
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            DoCompleteOnUI();
            return;
        }

        // Blocks the calling thread until the UI-thread close finishes, so callers can rely on the
        // window being closed when this returns.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            DoCompleteOnUI();
        }).GetAwaiter().GetResult(); // 关键：等待 UI 操作完成
    }
    
    private void DoCompleteOnUI()
    {
        if (_preventClose != null)
        {
            Closing -= _preventClose;
            _preventClose = null;
        }

        try
        {
            Close();
        }
        catch (Exception e)
        {
            e.Error();
        }
    }

    public void HideWindow()
    {
        Dispatcher.UIThread.Post(DoHideOnUI);
    }
    
    private void DoHideOnUI()
    {

        try
        {
            Hide();
        }
        catch (Exception e)
        {
            e.Error();
        }
    }

    public void ShowWindow()
    {
        Dispatcher.UIThread.Post(DoShowOnUI);
    }
    
    private void DoShowOnUI()
    {

        try
        {
            Show();
            // Setting Topmost on and then off brings the window to the front without leaving it
            // pinned above other windows.
            Topmost = true;
            Topmost = false;
        }
        catch (Exception e)
        {
            e.Error();
        }
    }
    
    public CancellationToken GetToken()
    {
        // A missing view model or a null source yields CancellationToken.None, which never signals
        // cancellation.
        return DataContext is ProgressBarViewModel viewModel 
            ? viewModel.Cancellation?.Token ?? CancellationToken.None 
            : CancellationToken.None;
    }

    public void Rest()
    {
        if (DataContext is ProgressBarViewModel viewModel 
            && viewModel.Cancellation != null)
        {
            viewModel.RestCancellationTokenSourceCommand.Execute(null);
        }
    }
}
