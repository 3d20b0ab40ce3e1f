/*
 * Wraps an MsBox view and view model in an IMsBox whose result is delivered through a
 * TaskCompletionSource. ShowAsync picks the presentation from the application lifetime: a separate
 * window on classic desktop, or an in-place DialogHost popup inside the main view on single-view
 * platforms. Every show method first hands the view to the view model via SetFullApi. It then
 * wires both the view's close action and the host's closing event to read GetButtonResult and
 * complete the task. TrySetResult lets the first completion win, so a second close event does not
 * throw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DialogHostAvalonia;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.ViewModels;
using MsBox.Avalonia.Windows;
using System;
using System.Linq;
using System.Threading.Tasks;
using ButtonHelper = MsBox.Avalonia.Helpers.ButtonHelper;

namespace Peltebex.ProofMate.Services;

public class CustomerMsBox<TV, TVm, T>(TV view, TVm viewModel) : IMsBox<T>
    where TV : UserControl, IFullApi<T>, ISetCloseAction
    where TVm : ISetFullApi<T>, IInput
{
    private TV _view = view;
    private readonly TVm _viewModel = viewModel;
    /// <summary>
    /// The DialogHost reports this value when it is closed by clicking away; it is the library's
    /// close-button string.
    /// </summary>
    private readonly string _dialogHostCloseParameter = ButtonHelper.GetCloseButtonString();

    /// <summary>
    /// Read straight from the view model, so it reflects the input at the moment of access.
    /// </summary>
    public string InputValue => _viewModel.InputValue;

    public Task<T> ShowAsync()
    {
        if (Application.Current is not null &&
            Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
        {
            return ShowWindowAsync();
        }

        if (Application.Current is not null && Application.Current.ApplicationLifetime
            is ISingleViewApplicationLifetime baseSingle)
        {
            // Popup mode swaps out MainView's Content, so the main view must be a ContentControl.
            if (baseSingle.MainView is not ContentControl owner)
            {
                throw new NotSupportedException(
                    $"ISingleViewApplicationLifetime.MainView must be assignable to ContentControl, but got {baseSingle.GetType()}");
            }

            return ShowAsPopupAsync(owner);
        }

        // Any other lifetime, or no running Application, is rejected.
        throw new NotSupportedException("Current platform is not supported");
    }

    public Task<T> ShowWindowAsync()
    {
        _viewModel.SetFullApi(_view);

        var window = new MsBoxWindow
        {
            Content = _view,
            DataContext = _viewModel
        };

        var tcs = new TaskCompletionSource<T>();
        // Closing from the title bar also completes the task with the view's current result; if
        // the close action already set one, TrySetResult ignores this.
        window.Closed += (_, _) =>
        {
            tcs.TrySetResult(_view.GetButtonResult());
            window.Close();
        };

        // Button clicks in the view run this action. It sets the result before closing, so the
        // Closed event that follows finds the task already completed.
        _view.SetCloseAction(() =>
        {
            tcs.TrySetResult(_view.GetButtonResult());
            window.Close();
        });

        // Show is non-modal, so callers await the returned task rather than the call.
        window.Show();
        return tcs.Task;
    }

    public Task<T> ShowWindowDialogAsync(Window owner)
    {
        _viewModel.SetFullApi(_view);

        var window = new MsBoxWindow { Content = _view, DataContext = _viewModel };
        var tcs = new TaskCompletionSource<T>();
        window.Closed += (_, _) =>
        {
            tcs.TrySetResult(_view.GetButtonResult());
            window.Close();
        };

        _view.SetCloseAction(() =>
        {
            tcs.TrySetResult(_view.GetButtonResult());
            window.Close();
        });

        // ShowDialog makes the window modal to owner; its own task is ignored and the result comes
        // from tcs.
        window.ShowDialog(owner);
        return tcs.Task;
    }

    public Task<T> ShowAsPopupAsync(ContentControl owner)
    {
        _viewModel.SetFullApi(_view);

        // Set only when this call adds the styles, so the closing handler removes only what it
        // added.
        DialogHostStyles? dialogHostStyle = null;
        if (!owner.Styles.OfType<DialogHostStyles>().Any())
        {
            dialogHostStyle = new DialogHostStyles();
            owner.Styles.Add(dialogHostStyle);
        }

        // The owner's current content is moved inside the DialogHost so that the popup overlays
        // it. Content is cleared first because a control can have only one parent.
        var content = owner.Content;
        // A unique identifier per popup lets Show and Close address this host even when several
        // exist.
        var dialogHost = new DialogHost { Identifier = "RootDialogHost_" + Guid.NewGuid() };

        owner.Content = null;
        dialogHost.Content = content;

        // Click-away closing stays off unless the view model is an AbstractMsBoxViewModel that
        // enables it.
        dialogHost.CloseOnClickAway = false;
        if (_viewModel is AbstractMsBoxViewModel baseBoxViewModel)
        {
            dialogHost.CloseOnClickAway = baseBoxViewModel.CloseOnClickAway;
        }

        dialogHost.CloseOnClickAwayParameter = _dialogHostCloseParameter;
        var tcs = new TaskCompletionSource<T>();
        // DialogClosing and the close action both run OnDialogHostOnClosing; the session check
        // inside keeps an already ending session from being closed again.
        dialogHost.DialogClosing += (_, _) => OnDialogHostOnClosing();
        owner.Content = dialogHost;

        _view.SetCloseAction(OnDialogHostOnClosing);

        DialogHost.Show(_view, dialogHost.Identifier!);
        // Queued at background priority so it runs after the popup is laid out; it focuses the Ok
        // button only if that button is marked default.
        Dispatcher.UIThread.Post(
            () => _view.GetVisualDescendants()
                .OfType<Button>()
                .Where(a => a.Name == ButtonHelper.OkName)
                .FirstOrDefault(a => a.IsDefault)?.Focus(),
            DispatcherPriority.Background);

        return tcs.Task;

        // Restores the owner. The result is read before teardown, then the session is closed if
        // still open, the original content is moved back and any added styles are removed.
        void OnDialogHostOnClosing()
        {
            var result = _view.GetButtonResult();

            var currentSession = dialogHost.CurrentSession;
            if (currentSession is not null && !currentSession.IsEnded)
            {
                DialogHost.Close(dialogHost.Identifier);
            }

            // Both Contents are cleared before reassigning, so content has no parent when it goes
            // back to owner.
            owner.Content = null;
            dialogHost.Content = null;

            owner.Content = content;

            if (dialogHostStyle != null)
            {
                owner.Styles.Remove(dialogHostStyle);
            }

            tcs.TrySetResult(result);
        }
    }

    /// <summary>
    /// A Window is a ContentControl, so it takes the same popup path over the window's content.
    /// </summary>
    public Task<T> ShowAsPopupAsync(Window owner)
    {
        return ShowAsPopupAsync(owner as ContentControl);
    }
}
