/*
 * Moves keyboard focus into the attached TextBox whenever the bindable IsSelected flag becomes
 * true. Attaching subscribes to changes of that flag and focuses at once if it is already set.
 * Detaching disposes the subscription. Each focus request is queued on the UI dispatcher rather
 * than applied inline.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;

namespace Peltebex.ProofMate.Behaviors
{
    public class AutoFocusBehavior : Behavior<TextBox>
    {
        /// <summary>
        /// Stops a second subscription while attached, and is cleared on detach so a later attach
        /// subscribes again.
        /// </summary>
        private bool _isSubscribed;
        private IDisposable? _isSelectedSubscription;

        // 添加 IsSelected 属性以获取选中状态
        public static readonly StyledProperty<bool> IsSelectedProperty =
            AvaloniaProperty.Register<AutoFocusBehavior, bool>(nameof(IsSelected));

        public bool IsSelected
        {
            get => GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();
            SubscribeToEvents();
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            UnsubscribeFromEvents();
        }

        private void SubscribeToEvents()
        {
            // Does nothing when no TextBox is attached or when a subscription is already live.
            if (AssociatedObject != null && !_isSubscribed)
            {
                // 订阅 IsSelected 变更
                _isSelectedSubscription = this.GetObservable(IsSelectedProperty).Subscribe(OnIsSelectedChanged);
                _isSubscribed = true;

                // 如果初始已经是选中状态，立即设置焦点
                if (IsSelected)
                {
                    FocusTextBox();
                }
            }
        }

        private void UnsubscribeFromEvents()
        {
            // 取消订阅 IsSelected 变更
            _isSelectedSubscription?.Dispose();
            // Clearing both the handle and the flag leaves the behavior ready for another attach.
            _isSelectedSubscription = null;
            _isSubscribed = false;
        }

        private void OnIsSelectedChanged(bool b)
        {
            Console.WriteLine(new {b});
            // Only a change to true triggers focus, and becoming false leaves focus where it is.
            if (b)
            {
                FocusTextBox();
            }
        }

        private void FocusTextBox()
        {
            // 确保在UI线程上设置焦点
            if (AssociatedObject != null)
            {
                // Posting at Render priority runs the focus call later on the UI thread instead of
                // inside the property-change callback. The IsFocused check skips a redundant Focus
                // call.
                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        if (!AssociatedObject.IsFocused)
                        {
                            AssociatedObject.Focus(NavigationMethod.Unspecified);
                        }
                    }
                    catch (Exception)
                    {
                        // 忽略可能的焦点设置异常（例如当控件未加载时）
                    }
                }, DispatcherPriority.Render);
            }
        }
    }
}
