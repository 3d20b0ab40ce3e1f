/*
 * Builds MsBox.Avalonia message boxes that are shown through CustomerMsBox instead of the
 * library's own box type. Each factory builds the view model from its parameters, binds a new view
 * to it and wraps the pair. The string-based overload only packs its arguments into
 * MessageBoxStandardParams and delegates to the params overload.
 */
using Avalonia.Controls;
using MsBox.Avalonia;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Controls;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia.ViewModels;

namespace Peltebex.ProofMate.Services;

public static class CustomerMessageBoxManager
{
    /// <summary>
    /// The returned box completes with the string that MsBoxCustomView's GetButtonResult reports
    /// when it closes.
    /// </summary>
    public static IMsBox<string> GetMessageBoxCustom(MessageBoxCustomParams @params)
    {
        var viewModel = new MsBoxCustomViewModel(@params);
        var view = new MsBoxCustomView { DataContext = viewModel };

        return new CustomerMsBox<MsBoxCustomView, MsBoxCustomViewModel, string>(view, viewModel);
    }

    public static IMsBox<ButtonResult> GetMessageBoxStandard(MessageBoxStandardParams @params)
    {
        var viewModel = new MsBoxStandardViewModel(@params);
        var view = new MsBoxStandardView { DataContext = viewModel };

        return new CustomerMsBox<MsBoxStandardView, MsBoxStandardViewModel, ButtonResult>(view, viewModel);
    }

    /// <summary>
    /// Defaults give a single Ok button, no icon and a screen-centred start location.
    /// </summary>
    public static IMsBox<ButtonResult> GetMessageBoxStandard(
        string title,
        string text,
        ButtonEnum @enum = ButtonEnum.Ok,
        Icon icon = Icon.None,
        WindowStartupLocation windowStartupLocation = WindowStartupLocation.CenterScreen)
    {
        var messageBoxParams = new MessageBoxStandardParams
        {
            ContentTitle = title,
            ContentMessage = text,
            ButtonDefinitions = @enum,
            Icon = icon,
            WindowStartupLocation = windowStartupLocation
        };

        return GetMessageBoxStandard(messageBoxParams);
    }
}
