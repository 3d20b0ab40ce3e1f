/*
 * Shows a short toast message in a window tinted by ToastType. The constructor sets Message and
 * BackgroundBrush, makes the window its own DataContext and attaches it to an owner. The window
 * closes itself after a delay that starts once it has loaded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Threading.Tasks;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Features.Dialogs.Views;

public partial class ToastWindowView : Window
{
    #region Properties
    /// <summary>
    /// Registered as Avalonia styled properties so the window's markup can bind to Message and
    /// BackgroundBrush.
    /// </summary>
    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<ToastWindowView, string>(nameof(Message));

    public string Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    // 背景颜色属性
    public static readonly StyledProperty<IBrush> BackgroundBrushProperty =
        AvaloniaProperty.Register<ToastWindowView, IBrush>(nameof(BackgroundBrush));

    public IBrush BackgroundBrush
    {
        get => GetValue(BackgroundBrushProperty);
        set => SetValue(BackgroundBrushProperty, value);
    }

    #endregion
    public ToastWindowView()
    {
        InitializeComponent();
    }
    
    public ToastWindowView(Window owner, string message, ToastType type, int durationMs = 3000)
    {
        InitializeComponent();
        
        // 关键：禁止激活窗口，不抢夺主窗口焦点
        ShowActivated = false;
        // 设置消息
        Message = message;
        
        BackgroundBrush = GetBackgroundBrush(type);
        
        
        // With the window as its own DataContext, bindings in its markup resolve against its own
        // styled properties.
        DataContext = this;
        
        Owner = owner; 
        
        // 指定时长后自动关闭
        Loaded += async (_, _) =>
        {
            // The delay is counted from Loaded rather than from construction. A value of 0 closes
            // the window right after it loads, and -1 waits forever.
            await Task.Delay(durationMs);
            Close();
        };
    }
    /// <summary>
    /// 根据类型获取颜色
    /// </summary>
    private IBrush GetBackgroundBrush(ToastType type)
    {
        // Any ToastType value not listed falls through to the light primary color.
        var colorHex = type switch
        {
            ToastType.Info => SvgIcons.InfoPrimaryColor,
            ToastType.Success => SvgIcons.SuccessPrimaryColor,
            ToastType.Warning => SvgIcons.WarningPrimaryColor,
            ToastType.Error => SvgIcons.DangerPrimaryColor,
            _ => SvgIcons.PrimaryColorLight
        };

        // Color.Parse throws if the stored color string cannot be parsed.
        return new SolidColorBrush(Color.Parse(colorHex), opacity: 1.0); 
    }
    
}
