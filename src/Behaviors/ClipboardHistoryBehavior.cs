/*
 * Attaches to a TextBox to handle Ctrl+V or Meta+V pastes and to show a context menu of clipboard
 * history taken from ConfigService's config. On attach, it registers key-down and pointer-released
 * handlers, creates one ContextMenu and fills it, and the menu is rebuilt each time it opens. Both
 * paste paths build a PasteCommandParameter and run PasteCommand. If the command leaves Handled
 * false, they edit the TextBox text directly. The key handler, the menu builder and the item
 * handlers share _menuItems and _currentMenuItemIndex for keyboard navigation.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Models;


namespace Peltebex.ProofMate.Behaviors;

public class ClipboardHistoryBehavior : Behavior<TextBox>
{
    // Avalonia 风格的属性
    public static readonly StyledProperty<KeyModifiers> KeyModifiersProperty = 
        AvaloniaProperty.Register<ClipboardHistoryBehavior, KeyModifiers>(nameof(KeyModifiers), KeyModifiers.Control | KeyModifiers.Shift);
    
    /// <summary>
    /// With the default KeyModifiers of Ctrl+Shift, this default key makes Ctrl+Shift+H open the
    /// history menu. The same two values also build the menu's header text each time the menu is
    /// populated.
    /// </summary>
    public static readonly StyledProperty<Key> KeyProperty = 
        AvaloniaProperty.Register<ClipboardHistoryBehavior, Key>(nameof(Key), Key.H);
    
    /// <summary>
    /// The command receives a PasteCommandParameter and sets its Handled to true to stop this
    /// behavior from inserting the text itself.
    /// </summary>
    public static readonly StyledProperty<ICommand> PasteCommandProperty = 
        AvaloniaProperty.Register<ClipboardHistoryBehavior, ICommand>(nameof(PasteCommand));

    public KeyModifiers KeyModifiers
    {
        get => GetValue(KeyModifiersProperty);
        set => SetValue(KeyModifiersProperty, value);
    }

    public Key Key
    {
        get => GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public ICommand PasteCommand
    {
        get => GetValue(PasteCommandProperty);
        set => SetValue(PasteCommandProperty, value);
    }

    /// <summary>
    /// Population needs _contextMenu to exist, because every Items call in it is null-conditional
    /// and would silently add nothing before the menu is created.
    /// </summary>
    protected override void OnAttached()
    {
        base.OnAttached();
        
        // 先订阅输入事件
        AttachEventHandlers();
        
        // 再初始化菜单
        InitializeContextMenu();
        
        // 填充菜单项
        PopulateContextMenu();
    }

    /// <summary>
    /// Only subscriptions are removed here, while _contextMenu and the TextBox's ContextMenu
    /// assignment are left as they are.
    /// </summary>
    protected override void OnDetaching()
    {
        base.OnDetaching();
        
        DetachEventHandlers();
        
        // 取消菜单事件订阅
        if (_contextMenu != null)
        {
            _contextMenu.Opening -= Menu_Opening;
            _contextMenu.Closed -= OnContextMenuClosed;
        }
        
        // 取消菜单项事件订阅
        foreach (var item in _menuItems)
        {
            item.Click -= MenuItem_Click;
        }
    }

    /// <summary>
    /// The flag stops a second attach from registering the handlers twice.
    /// </summary>
    private void AttachEventHandlers()
    {
        if (AssociatedObject == null || _eventHandlersAttached)
            return;

        // 先解绑可能已存在的事件处理器
        DetachEventHandlers();
        
        // Key-down is taken in the tunnel phase so this handler sees Ctrl+V and arrow keys before
        // the TextBox's own bubbling handlers. The pointer handler is registered with
        // handledEventsToo, so right-button releases still arrive after the TextBox marks them
        // handled.
        AssociatedObject.AddHandler(InputElement.KeyDownEvent,
            AssociatedObject_KeyDown,RoutingStrategies.Tunnel);
        // 也订阅PointerReleased事件处理右键菜单
        AssociatedObject.AddHandler(InputElement.PointerReleasedEvent, AssociatedObject_PointerReleased, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
        _eventHandlersAttached = true;
    }

    private void DetachEventHandlers()
    {
        if (AssociatedObject != null && _eventHandlersAttached)
        {
            AssociatedObject.RemoveHandler(InputElement.KeyDownEvent,AssociatedObject_KeyDown);
            AssociatedObject.RemoveHandler(InputElement.PointerReleasedEvent , AssociatedObject_PointerReleased);
            _eventHandlersAttached = false;
        }
    }

   
    /// <summary>
    /// The checks run in a fixed order (Win key with Meta, paste shortcut, history hotkey, then
    /// menu navigation), and each match returns, so a key never reaches a later branch.
    /// </summary>
    private async void AssociatedObject_KeyDown(object sender, KeyEventArgs e)
    {
        Console.WriteLine($"Key: {e.Key}, PhysicalKey: {e.PhysicalKey}, KeyModifiers: {e.KeyModifiers}, KeyDeviceType: {e.KeyDeviceType}, KeySymbol: {e.KeySymbol}");
        // 检查是否是 Ctrl + V 或 Meta + V 粘贴剪贴板内容
        var isCtrlV = (e.Key == Key.V) && ((e.KeyModifiers & KeyModifiers.Control) == KeyModifiers.Control);
        // Ctrl is tested by mask, so Ctrl+Shift+V also counts as a paste. Meta+V covers the
        // Command key.
        var isMetaV = (e.Key == Key.V) && e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        if (e.Key == Key.LWin && e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            Console.WriteLine("全屏截图0");
            
            return;
        }
        else 
            if (isCtrlV || isMetaV)
        {
            await HandlePasteFromClipboard(e);
            return;
        }

        // 检查是否是右键菜单快捷键
        if ((e.KeyModifiers & KeyModifiers) == KeyModifiers && e.Key == Key)
        {
            // The hotkey test above is a subset check: with Ctrl+Shift set, Ctrl+Shift+Alt+H also
            // matches, because masking keeps only Ctrl|Shift.
            _contextMenu?.Open(AssociatedObject);
            e.Handled = true;
            return;
        }
        
        // 如果菜单打开且有历史记录
        if ((_contextMenu?.IsOpen ?? false) && _menuItems.Count > 0)
        {
            switch (e.Key)
            {
                case Key.Up:
                    // After each rebuild the index is -1, so the first Up selects the last item
                    // and the first Down selects item 0. Both directions wrap; with 3 items, Up
                    // from 0 gives 2 and Down from 2 gives 0.
                    _currentMenuItemIndex = _currentMenuItemIndex <= 0 ? 
                        _menuItems.Count - 1 : _currentMenuItemIndex - 1;
                    FocusMenuItemAt(_currentMenuItemIndex);
                    e.Handled = true;
                    break;
                
                case Key.Down:
                    _currentMenuItemIndex = _currentMenuItemIndex >= _menuItems.Count - 1 ? 
                        0 : _currentMenuItemIndex + 1;
                    FocusMenuItemAt(_currentMenuItemIndex);
                    e.Handled = true;
                    break;
                
                case Key.Return:
                    // With the index still at -1, Return pastes nothing but is still marked
                    // handled, because PasteMenuItemAt ignores out-of-range indices.
                    PasteMenuItemAt(_currentMenuItemIndex);
                    e.Handled = true;
                    break;
                
                case Key.Escape:
                    // The IsOpen test above is false when _contextMenu is null, which backs the
                    // null-forgiving operator.
                    _contextMenu!.Close();
                    e.Handled = true;
                    break;
            }
        }
    }

    /// <summary>
    /// 处理从剪贴板粘贴内容的逻辑
    /// </summary>
    private async Task HandlePasteFromClipboard(KeyEventArgs e)
    {
        // Without a hosting TopLevel, nothing is marked handled and the key continues to the
        // TextBox.
        var clipboard = TopLevel.GetTopLevel(AssociatedObject!)?.Clipboard;
        if (clipboard != null)
        {
            // Handled must be set before the first await, because the async void caller returns at
            // that await and routing continues. Setting it later would let the TextBox paste as
            // well.
            e.Handled = true;
            var clipboardText = await clipboard.GetTextAsync();
            // Non-text or empty clipboard content becomes an empty insertion rather than stopping
            // the paste.
            var textToInsert = clipboardText ?? string.Empty;
            
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (AssociatedObject != null)
                {
                    // Only TextBoxes bound to an OcrWord reach the paste logic. For any other
                    // DataContext the key is already handled, so nothing is inserted.
                    var word = AssociatedObject.DataContext as OcrWord;
                    if (word != null)
                    {
                        var pasteArgs = new PasteCommandParameter
                        {
                            TextToInsert = textToInsert,
                            Word = word,
                            CaretIndex = AssociatedObject.CaretIndex,
                            Handled = false
                        };
                        
                        PasteCommand?.Execute(pasteArgs);
                        
                        if (!pasteArgs.Handled)
                        {
                            // 如果命令没有处理粘贴，则直接插入文本
                            var originalText = AssociatedObject.Text ?? string.Empty;
                            // The text replaces the selection, or is inserted at the caret when
                            // nothing is selected, and the caret moves past it. "ab" with caret 1
                            // and "X" gives "aXb" with caret 2.
                            var selStart = Math.Min(AssociatedObject.SelectionStart, AssociatedObject.SelectionEnd);
                            var selEnd = Math.Max(AssociatedObject.SelectionStart, AssociatedObject.SelectionEnd);
                            var insertAt = selEnd > selStart ? selStart : AssociatedObject.CaretIndex;
                            var newText = originalText.Remove(insertAt, selEnd > selStart ? selEnd - selStart : 0).Insert(insertAt, textToInsert);
                            AssociatedObject.Text = newText;
                            // The selection is collapsed onto the new caret so the pasted text is
                            // not left selected.
                            AssociatedObject.CaretIndex = insertAt + textToInsert.Length;
                            AssociatedObject.SelectionStart = AssociatedObject.CaretIndex;
                            AssociatedObject.SelectionEnd = AssociatedObject.CaretIndex;
                        }
                        
                        // 确保焦点回到TextBox
                        AssociatedObject?.Focus();
                    }
                }
            });
        }
    }

    /// <summary>
    /// Rebuilding on open shows entries added since the last display and resets keyboard
    /// navigation.
    /// </summary>
    private void Menu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        PopulateContextMenu();
    }

    private bool _eventHandlersAttached = false;
    /// <summary>
    /// -1 means no item has keyboard focus yet.
    /// </summary>
    private int _currentMenuItemIndex = -1;
    /// <summary>
    /// Holds only the clickable history items, never the header, separator or empty-history entry,
    /// so its indices differ from the menu's Items indices.
    /// </summary>
    private readonly List<MenuItem> _menuItems = new();


    private void OnContextMenuClosed(object? sender, RoutedEventArgs e)
    {
        AssociatedObject?.Focus();
    }

    /// <summary>
    /// Opening on release of the right button is done by hand here, and marking the event handled
    /// stops further routing.
    /// </summary>
    private void AssociatedObject_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == MouseButton.Right) // 手动检测右键释放
        {
            _contextMenu?.Open(AssociatedObject); // 手动打开菜单
            e.Handled = true; // 避免事件冒泡
        }
    }

    private void FocusMenuItemAt(int index)
    {
        if (index >= 0 && index < _menuItems.Count)
        {
            _menuItems[index].Focus();
        }
    }

    private void PasteMenuItemAt(int index)
    {
        if (index >= 0 && index < _menuItems.Count)
        {
            // Tag holds the full entry, while the header may be shortened.
            var text = _menuItems[index].Tag as string;
            if (text != null)
            {
                PasteFromHistory(text);
                _contextMenu?.Close();
            }
        }
    }

    private void MenuItem_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is MenuItem menuItem && menuItem.Tag is string text)
        {
            PasteFromHistory(text);
            // 点击后将焦点返回 TextBox
            AssociatedObject?.Focus();
        }
    }

    /// <summary>
    /// Unlike the clipboard path, this inserts at the caret without replacing a selection. It acts
    /// only when PasteCommand exists and CanExecute(null) returns true, so with no command nothing
    /// is inserted. Word may be null here.
    /// </summary>
    private void PasteFromHistory(string text)
    {
        if (AssociatedObject is null)
        {
            return;
        }

        var caret = AssociatedObject.CaretIndex;
        var originalText = AssociatedObject.Text ?? string.Empty;

        if (PasteCommand?.CanExecute(null) == true)
        {
            var args = new PasteCommandParameter
            {
                Word = AssociatedObject.DataContext as OcrWord,
                CaretIndex = caret,
                OriginalText = originalText,
                TextToInsert = text
            };

            PasteCommand.Execute(args);

            if (args.Handled)
            {
                return;
            }

            // Example: text "hello" with caret 5 and entry " world" gives "hello world" with caret
            // 11.
            var newText = originalText.Insert(caret, text);
            AssociatedObject.Text = newText;
            AssociatedObject.CaretIndex = caret + text.Length;
            AssociatedObject.Focus();
        }
    }

    private void InitializeContextMenu()
    {
        // The menu is created once per behavior instance. Assigning it to the TextBox's
        // ContextMenu also lets the framework's own context-menu gesture open it.
        if (_contextMenu == null)
        {
            _contextMenu = new ContextMenu();
            
            // 添加菜单事件处理
            _contextMenu.Opening += Menu_Opening;
            _contextMenu.Closed += OnContextMenuClosed;

            // 如果 AssociatedObject 已存在，则将菜单附加到它
            if (AssociatedObject != null)
            {
                AssociatedObject.ContextMenu = _contextMenu;
            }
        }
    }

    /// <summary>
    /// Old items are unsubscribed before clearing so discarded MenuItems no longer reference this
    /// behavior's handler.
    /// </summary>
    private void PopulateContextMenu()
    {
        // 重置索引
        _currentMenuItemIndex = -1;
        
        // 安全地取消菜单项事件订阅
        foreach (var item in _menuItems)
        {
            item.Click -= MenuItem_Click;
        }
        
        // 清空菜单
        _contextMenu?.Items.Clear();
        _menuItems.Clear();

        // 获取全局剪贴板历史
        var clipboardHistory = ConfigService.Instance.Config.ClipboardHistory;
        
        // 添加快捷键信息作为标题
        var hotkeyDisplay = GetHotkeyDisplay(KeyModifiers, Key);
        // The header and separator are disabled or unselectable, and they stay out of _menuItems
        // so navigation skips them.
        _contextMenu?.Items.Add(new MenuItem 
        { 
            Header = $"Press {hotkeyDisplay} to access history", 
            IsEnabled = false 
        });
        _contextMenu?.Items.Add(new Separator());
        
        // 如果历史记录为空，添加一个禁用的菜单项
        if (clipboardHistory.Count == 0)
        {
            _contextMenu?.Items.Add(new MenuItem 
            { 
                Header = "No clipboard history",
                IsEnabled = false
            });
            return;
        }
        
        // 添加历史记录到菜单
        foreach (var item in clipboardHistory)
        {
            // Entries longer than 50 characters show their first 47 plus "...", so a 60-character
            // entry displays as 50 characters.
            var menuItem = new MenuItem
            {
                // 限制长度，避免菜单项过长
                Header = item.Length > 50 ? item.Substring(0, 47) + "..." : item,
                Tag = item
            };
            
            menuItem.Click += MenuItem_Click;
            _contextMenu?.Items.Add(menuItem);
            // Adding in history order keeps each _menuItems index aligned with its history entry.
            _menuItems.Add(menuItem);
        }
    }

    /// <summary>
    /// Only Ctrl, Shift and Alt are spelled out, joined by "+", and the defaults give
    /// "Ctrl+Shift+H".
    /// </summary>
    private string GetHotkeyDisplay(KeyModifiers modifiers, Key key)
    {
        var parts = new List<string>();
        
        if (modifiers.HasFlag(KeyModifiers.Control))
            parts.Add("Ctrl");
        if (modifiers.HasFlag(KeyModifiers.Shift))
            parts.Add("Shift");
        if (modifiers.HasFlag(KeyModifiers.Alt))
            parts.Add("Alt");
        
        parts.Add(key.ToString());
        
        return string.Join("+", parts);
    }

    private ContextMenu? _contextMenu;

    /// <summary>
    /// Mutable so the command can report back through Handled after Execute returns.
    /// </summary>
    public class PasteCommandParameter
    {
        public OcrWord? Word { get; set; }

        public int CaretIndex { get; set; }

        public string OriginalText { get; set; } = string.Empty;

        public string TextToInsert { get; set; } = string.Empty;

        /// <summary>
        /// Read by both paste paths right after Execute. When it is true, they leave the TextBox
        /// text untouched.
        /// </summary>
        public bool Handled { get; set; }
    }
}
