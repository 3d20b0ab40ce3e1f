/*
 * Backs a settings screen by binding to the shared configuration object from ConfigService and
 * turning user actions into changes to it. The constructor builds the display lists for fonts and
 * spelling error types, while the shortcut list is fixed. Removing or clearing recent folders and
 * quick inputs, and adding quick inputs, saves right away with the synchronous SaveConfig. The
 * save command checks the trigger character, copies the checked error types back into the
 * configuration and saves asynchronously. Toasts appear only after the view assigns a
 * ToastManager, and logging out clears the token, saves and ends the process.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    public SettingsViewModel()
    {
        // Config is the service's own instance, so bound edits change the live configuration
        // before any save; InitializeErrorTypes must run after this because it reads
        // SpellCheckTypeList.
        Config = ConfigService.Instance.Config;
        InitializeFontsAndShortcuts();
        InitializeErrorTypes();
    }

    /// <summary>
    /// 应用程序配置
    /// </summary>
    [ObservableProperty]
    public partial AppConfig Config { get; set; }


    /// <summary>
    /// 选中的最近文件夹路径
    /// </summary>
    [ObservableProperty]
    public partial string? SelectedRecentFolder { get; set; }

    /// <summary>
    /// 选中的快捷输入项
    /// </summary>
    [ObservableProperty]
    public partial QuickInputEntry? SelectedQuickInputItem { get; set; }

    /// <summary>
    /// The texts are resolved through I18N once, when the view model is created, and are stored as
    /// plain strings.
    /// </summary>
    public ObservableCollection<ShortcutItem> Shortcuts { get; } =
    [
        new() { Key = LangKeys.CtrlSpace.I18N(), Description = LangKeys.FastCorrection.I18N() },
        new() { Key = LangKeys.CtrlAltB.I18N(), Description = LangKeys.QuoteCurrentSectence.I18N() },
        new() { Key = LangKeys.CtrlAltF.I18N(), Description = LangKeys.DeleteUnquotedPart.I18N() },
        new() { Key = LangKeys.CtrlAltD.I18N(), Description = LangKeys.FormatDate.I18N() },
        new() { Key = LangKeys.CtrlAltJ.I18N(), Description = LangKeys.ConvertCurrencyToChinese.I18N() },
        new() { Key = LangKeys.CtrlAltZ.I18N(), Description = LangKeys.ConvertToTraditionalChinese.I18N() },
        new() { Key = LangKeys.CtrlAltX.I18N(), Description = LangKeys.ConvertToSimplifiedChinese.I18N() },
        new() { Key = LangKeys.CtrlAltC.I18N(), Description = LangKeys.ConvertFullWidthToHalfWidth.I18N() },
        new() { Key = LangKeys.CtrlAltV.I18N(), Description = LangKeys.ConvertHalfWidthToFullWidth.I18N() },
        new() { Key = LangKeys.CtrlAltS.I18N(), Description = LangKeys.ConvertArabicNumeralsToUppercase.I18N() },
        new() { Key = LangKeys.CtrlAltW.I18N(), Description = LangKeys.ConvertUppercaseNumeralsToArabic.I18N() },
        new() { Key = LangKeys.CtrlAltG.I18N(), Description = LangKeys.RetainOnlyChinese.I18N() },
        new() { Key = LangKeys.CtrlAltH.I18N(), Description = LangKeys.RetainOnlyEnglish.I18N() },
        new() { Key = "Esc", Description = LangKeys.ClosePane.I18N() }
    ];

    [ObservableProperty]
    public partial ObservableCollection<string> AvailableFonts { get; set; } = [];


    [ObservableProperty]
    public partial QuickInputEntry NewQuickInputEntry { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<SpellingErrorTypeItem> ErrorTypes { get; set; } = [];

    public WindowToastManager? ToastManager { get; set; }

    /// <summary>
    /// 保存设置命令
    /// </summary>
    [RelayCommand]
    private async Task SaveSettings(Window? c)
    {
        // Only a length above one is rejected, so an empty trigger passes; for example "ab" shows
        // the error and nothing is saved.
        if (Config.TriggerChar.Length > 1) //触发字符
        {
            ToastManager?.ShowError(LangKeys.TriggerCharCanStratOneChar.I18N());
            return;
        }

        // Replaces the stored list with a new collection of the keys of the checked items, in
        // ErrorTypes order.
        Config.SpellCheckTypeList = new ObservableCollection<int>(
            ErrorTypes
                .Where(static c => c.IsSelected)
                .Select(static c => c.Key));

        // Other edits made through bindings, such as font or trigger, are written only here or by
        // another command's save.
        await ConfigService.Instance.SaveConfigAsync();
        ToastManager?.ShowSuccess(LangKeys.SettingsSaved.I18N());
    }

    /// <summary>
    /// 移除选中的最近文件夹
    /// </summary>
    [RelayCommand]
    private void RemoveSelectedFolder()
    {
        if (SelectedRecentFolder != null)
        {
            Config.RecentFolders.Remove(SelectedRecentFolder);
            ConfigService.Instance.SaveConfig();
        }
    }


    /// <summary>
    /// 清理最近文件夹
    /// </summary>
    [RelayCommand]
    private void ClearRecentFolders()
    {
        Config.RecentFolders.Clear();
        ConfigService.Instance.Config.RecentFolders.Clear();
        ConfigService.Instance.SaveConfig();
    }


    [RelayCommand]
    private void RemoveSelectedQuickInputItem()
    {
        if (SelectedQuickInputItem is not null)
        {
            Config.RemoveQuickInput(SelectedQuickInputItem);
            ConfigService.Instance.SaveConfig();
        }
    }

    [RelayCommand]
    private void ClearQuickInput()
    {
        Config.QuickInputEntries.Clear();
        ConfigService.Instance.SaveConfig();
    }

    [RelayCommand]
    private void AddQuickInput()
    {
        if (!string.IsNullOrWhiteSpace(NewQuickInputEntry.Content))
        {
            // A new entry is built from the form's fields so that resetting the bound form
            // afterwards leaves the added entry unchanged; whitespace-only content is ignored.
            Config.AddQuickInput(new QuickInputEntry { Content = NewQuickInputEntry.Content, Description = NewQuickInputEntry.Description, Trigger = NewQuickInputEntry.Trigger });
            ConfigService.Instance.SaveConfig();
            NewQuickInputEntry.Rest();
        }
    }

    /// <summary>
    /// 退出登录
    /// </summary>
    [RelayCommand]
    private async Task LoginOut(Window? c)
    {
        // Continues only when the dialog result equals MessageBoxResult.OK.
        if (await MessageBox.ShowQuestionAsync(LangKeys.Tips.I18N(), LangKeys.KehAdCmvN7tdRm4.I18N(), MessageBoxButton.YesNo) == MessageBoxResult.OK)
        {
            Config.Token = string.Empty;
            await ConfigService.Instance.SaveConfigAsync();
            // Runs only after the awaited save has finished, so the cleared token is persisted
            // before the process ends with code 0.
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// 初始化字体列表
    /// </summary>
    private void InitializeFontsAndShortcuts()
    {
        try
        {
            // System font names are sorted with the default string comparer, and the localized
            // default-font option is then put at index 0 so it comes first.
            var fonts = Avalonia.Media.FontManager.Current.SystemFonts
                .Select(static c => c.Name)
                .OrderBy(static f => f)
                .ToList();

            // 添加系统默认字体选项
            fonts.Insert(0, LangKeys.SystemDefaultFont.I18N());
            AvailableFonts = new ObservableCollection<string>(fonts);
        }
        catch (System.Exception ex)
        {
            // On any failure the exception is passed to the Error extension and the list falls
            // back to the default-font option alone.
            _ = ex.Error();
            AvailableFonts = [LangKeys.SystemDefaultFont.I18N()];
        }
    }

    private void InitializeErrorTypes()
    {
        foreach (var error in EnumExtensions.ToValueDescriptionDictionary<SpellingErrorType>(SpellingErrorType.Misspelling))
        {
            // Each item starts checked when its key is already in SpellCheckTypeList, and
            // SaveSettings later rebuilds that list from these flags.
            ErrorTypes.Add(new(error.Key, error.Value, Config.SpellCheckTypeList.Contains(error.Key)));
        }
    }
}

/// <summary>
/// Key and description pair shown in the shortcut list.
/// </summary>
public class ShortcutItem
{
    public string? Key { get; set; }
    public string? Description { get; set; }
}
