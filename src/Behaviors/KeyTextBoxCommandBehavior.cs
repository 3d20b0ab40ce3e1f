/*
 * Binds a TextBox's keys, pointer presses and caret moves to bindable commands. Once attached, a
 * tunnelling key handler passes Enter, Up and Down to their commands at any caret position, and
 * Backspace, Left and Right only at a text edge. It marks the key handled when a command runs, so
 * the TextBox skips its own handling. A pointer handler runs the click command with the
 * DataContext, and a caret observable runs the caret command with the new index. A static flag,
 * set by Up and Down and cleared by a posted dispatcher callback, keeps caret changes made during
 * those keys from reaching the caret command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using Peltebex.ProofMate.Services;
using System;
using System.Reactive.Linq;
using System.Windows.Input;

namespace Peltebex.ProofMate.Behaviors;
public class KeyTextBoxCommandBehavior : Behavior<TextBox>
{
    /// <summary>
    /// Each property holds an optional command; the key handlers pass the TextBox itself as the
    /// command parameter.
    /// </summary>
    public static readonly StyledProperty<ICommand?> EnterCommandProperty =
        AvaloniaProperty.Register<KeyTextBoxCommandBehavior, ICommand?>(nameof(EnterCommand));

    public static readonly StyledProperty<ICommand?> BackspaceCommandProperty =
        AvaloniaProperty.Register<KeyTextBoxCommandBehavior, ICommand?>(nameof(BackspaceCommand));

    public static readonly StyledProperty<ICommand?> UpCommandProperty =
        AvaloniaProperty.Register<KeyTextBoxCommandBehavior, ICommand?>(nameof(UpCommand));

    public static readonly StyledProperty<ICommand?> DownCommandProperty =
        AvaloniaProperty.Register<KeyTextBoxCommandBehavior, ICommand?>(nameof(DownCommand));

    public static readonly StyledProperty<ICommand?> LeftCommandProperty =
        AvaloniaProperty.Register<KeyTextBoxCommandBehavior, ICommand?>(nameof(LeftCommand));

    public static readonly StyledProperty<ICommand?> RightCommandProperty =
        AvaloniaProperty.Register<KeyTextBoxCommandBehavior, ICommand?>(nameof(RightCommand));

    public static readonly StyledProperty<ICommand?> CaretMovedCommandProperty =
        AvaloniaProperty.Register<KeyTextBoxCommandBehavior, ICommand?>(nameof(CaretMovedCommand));

    public static readonly StyledProperty<ICommand?> ClickCommandProperty =
        AvaloniaProperty.Register<KeyTextBoxCommandBehavior, ICommand?>(nameof(ClickCommand));

    /// <summary>
    /// Static, so every instance of the behavior in the process shares one value. It is true from
    /// an Up or Down key press until the posted callback clears it, and caret changes are ignored
    /// while it is true.
    /// </summary>
    static bool click = false;

    public ICommand? EnterCommand
    {
        get => GetValue(EnterCommandProperty);
        set => SetValue(EnterCommandProperty, value);
    }

    public ICommand? BackspaceCommand
    {
        get => GetValue(BackspaceCommandProperty);
        set => SetValue(BackspaceCommandProperty, value);
    }

    public ICommand? UpCommand
    {
        get => GetValue(UpCommandProperty);
        set => SetValue(UpCommandProperty, value);
    }

    public ICommand? DownCommand
    {
        get => GetValue(DownCommandProperty);
        set => SetValue(DownCommandProperty, value);
    }

    public ICommand? LeftCommand
    {
        get => GetValue(LeftCommandProperty);
        set => SetValue(LeftCommandProperty, value);
    }

    public ICommand? RightCommand
    {
        get => GetValue(RightCommandProperty);
        set => SetValue(RightCommandProperty, value);
    }

    public ICommand? CaretMovedCommand
    {
        get => GetValue(CaretMovedCommandProperty);
        set => SetValue(CaretMovedCommandProperty, value);
    }

    public ICommand? ClickCommand
    {
        get => GetValue(ClickCommandProperty);
        set => SetValue(ClickCommandProperty, value);
    }

    /// <summary>
    /// _eventsAttached stops handlers from being added twice; _caretSubscription keeps the caret
    /// observable subscription so DetachEvents can dispose it.
    /// </summary>
    bool _eventsAttached;
    IDisposable? _caretSubscription;

    protected override void OnAttached()
    {
        base.OnAttached();
        TryAttachEvents();
    }

    /// <summary>
    /// DetachEvents removes handlers from AssociatedObject, so it needs that reference to still be
    /// set.
    /// </summary>
    protected override void OnDetaching()
    {
        base.OnDetaching();
        DetachEvents();
    }

    void TryAttachEvents()
    {
        // Does nothing when there is no TextBox yet or when the handlers are already in place.
        if (AssociatedObject is null || _eventsAttached)
            return;

        // Avoid double-attach (for example when a view re-attaches the same behavior instance).
        DetachEvents();

        // Tunnel routing lets this handler see keys before the TextBox processes them, so setting
        // Handled stops the TextBox's own caret move, newline or deletion. handledEventsToo true
        // on the pointer handler keeps it running even when the press has already been marked
        // handled.
        AssociatedObject.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        AssociatedObject.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);

        // Avalonia of AssociatedObject doesn’t expose CaretIndexChanged.
        // Use an observable on the styled property instead.
        _caretSubscription = AssociatedObject
            .GetObservable(TextBox.CaretIndexProperty)
            .Subscribe(OnCaretIndexOrTextChanged);

        _eventsAttached = true;
    }

    void DetachEvents()
    {
        // Only unhooks what TryAttachEvents hooked, so a call before attaching or a second call
        // does nothing.
        if (AssociatedObject is null || !_eventsAttached)
            return;

        AssociatedObject.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        AssociatedObject.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);

        _caretSubscription?.Dispose();
        _caretSubscription = null;

        _eventsAttached = false;
    }

    void OnCaretIndexOrTextChanged(int position)
    {
        try
        {
            // The caret position is the command parameter; for example, 5 after the caret moves to
            // index 5.
            if (CaretMovedCommand is null) return;
            // Skips caret changes made while an Up or Down key press is in progress, so those keys
            // reach only UpCommand or DownCommand.
            if (click)
                return;
            if (CaretMovedCommand.CanExecute(position))
            {
                CaretMovedCommand.Execute(position);
                click = false;
            }
        }
        catch (Exception ex)
        {
#pragma warning disable CA1416 // 验证平台兼容性
            // Exceptions from the command are logged rather than passed back into the observable.
            AvaloniaLogExt.Error("Error: KeyTextBoxCommandBehavior OnCaretIndexChanged" + ex.Message);
#pragma warning restore CA1416 // 验证平台兼容性
        }
    }

    void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // ClickCount == 2 means a double-click; it is marked as handled and not passed on.
        if (e.ClickCount == 2)
        {
            e.Handled = true;
            return;
        }
        // A ClickCount of 1 or 3 falls through, so single and triple clicks both run ClickCommand
        // with the TextBox's DataContext.
        try
        {
            if (ClickCommand is null) return;
            if (ClickCommand.CanExecute(AssociatedObject?.DataContext))
            {
                ClickCommand.Execute(AssociatedObject?.DataContext);
                click = false;
            }
        }
        catch (Exception ex)
        {
#pragma warning disable CA1416 // 验证平台兼容性
            AvaloniaLogExt.Error("Error: KeyTextBoxCommandBehavior OnClick" + ex.Message);
#pragma warning restore CA1416 // 验证平台兼容性
        }
    }

    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        try
        {
            // The flag is set before any command runs, so caret changes caused while the Up or
            // Down command runs are ignored.
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                click = true;
            }
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // If no EnterCommand is bound, this call throws. The catch below logs the
                // exception, and the key is left unhandled.
                if (EnterCommand!.CanExecute(AssociatedObject))
                {
                    EnterCommand.Execute(AssociatedObject);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Back)
            {
                // Backspace goes to the command only at caret index 0; anywhere else the key is
                // left to the TextBox for normal deletion.
                if (AssociatedObject?.CaretIndex != 0)
                    return;
                if (BackspaceCommand!.CanExecute(AssociatedObject))
                {
                    BackspaceCommand.Execute(AssociatedObject);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Up)
            {
                if (UpCommand!.CanExecute(AssociatedObject))
                {
                    UpCommand.Execute(AssociatedObject);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Down)
            {
                if (DownCommand!.CanExecute(AssociatedObject))
                {
                    DownCommand.Execute(AssociatedObject);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Left)
            {
                // Left reaches LeftCommand only when the caret is already at the start, where the
                // TextBox cannot move it further left.
                if (AssociatedObject?.CaretIndex == 0)
                {
                    if (LeftCommand!.CanExecute(AssociatedObject))
                    {
                        LeftCommand.Execute(AssociatedObject);
                        e.Handled = true;
                    }
                }
            }
            else if (e.Key == Key.Right)
            {
                // Right reaches RightCommand only at the end of the text; for text "abc" that is
                // caret index 3. With null Text, Length is null and the comparison fails, so the
                // command does not run.
                if (AssociatedObject?.CaretIndex == AssociatedObject?.Text?.Length)
                {
                    if (RightCommand!.CanExecute(AssociatedObject))
                    {
                        RightCommand.Execute(AssociatedObject);
                        e.Handled = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error("Error: KeyTextBoxCommandBehavior OnKeyDown" + ex.Message);
        }
        finally
        {
            // This runs in finally, so the flag is cleared even if a command throws. Posting
            // instead of clearing at once keeps the flag set until the dispatcher runs the
            // callback, after this handler has returned.
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Dispatcher.UIThread.Post(() => click = false);
            }
        }
    }
}
