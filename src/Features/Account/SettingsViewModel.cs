/*
 * Backs a settings screen whose commands, generated by [RelayCommand], edit the AppConfig read
 * from the config service in the constructor. The constructor also builds the font list and one
 * checkbox item per spelling error type, pre-checked from that config. Quick-input and
 * recent-folder commands call the service right away, while the trigger character and the checked
 * error types are written back only by SaveSettingsAsync. User feedback goes through ToastManager,
 * which is null until outside code assigns it, so messages are skipped before then. Other commands
 * delete temp files after a confirmation, or clear the session and end the process.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EditHistoryStrings;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;
using System;
using System.Collections.ObjectModel;
using static System.Environment;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;

namespace Peltebex.ProofMate.Features.Account;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly IConfigService _configService;
    private readonly IAppTempCleanupService _appTempCleanup;

    /// <summary>
    /// The generator turns this field into a public Config property that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty]
    private AppConfig _config;

    [ObservableProperty]
    private string _selectedRecentFolder;

    [ObservableProperty]
    private QuickInputEntry _selectedQuickInputItem;

    [ObservableProperty]
    private ObservableCollection<string> _availableFonts = [];

    [ObservableProperty]
    private QuickInputEntry _newQuickInputEntry = new();

    /// <summary>
    /// Checkbox state here reaches Config.SpellCheckTypeList only when settings are saved.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SpellingErrorTypeItem> _errorTypes = [];

    /// <summary>
    /// Built once per instance from fixed TextTable pairs; nothing in this class adds to or changes
    /// the list.
    /// </summary>
    public ObservableCollection<ShortcutItem> Shortcuts { get; } = new()
    {
        new ShortcutItem { Key = TextTable.qkn(), Description = TextTable.qko() },
        new ShortcutItem { Key = TextTable.qkp(), Description = TextTable.qkq() },
        new ShortcutItem { Key = TextTable.qkr(), Description = TextTable.nup() },
        new ShortcutItem { Key = TextTable.qks(), Description = TextTable.nuq() },
        new ShortcutItem { Key = TextTable.qkt(), Description = TextTable.qku() },
        new ShortcutItem { Key = TextTable.qkv(), Description = TextTable.qkw() },
        new ShortcutItem { Key = TextTable.qkx(), Description = TextTable.qky() },
        new ShortcutItem { Key = TextTable.qkz(), Description = TextTable.qla() },
        new ShortcutItem { Key = TextTable.qlb(), Description = TextTable.qlc() },
        new ShortcutItem { Key = TextTable.qld(), Description = TextTable.qle() },
        new ShortcutItem { Key = TextTable.qlf(), Description = TextTable.qlg() },
        new ShortcutItem { Key = TextTable.qlh(), Description = TextTable.qli() },
        new ShortcutItem { Key = TextTable.qlj(), Description = TextTable.qlk() },
        new ShortcutItem { Key = TextTable.nsn(), Description = TextTable.qll() },
        new ShortcutItem { Key = TextTable.qlm(), Description = TextTable.qln() }
    };

    /// <summary>
    /// Every ToastManager?. call below silently skips its message while this is null.
    /// </summary>
    private WindowToastManager? _toastManager;
    public WindowToastManager? ToastManager
    {
        get => _toastManager;
        set => _toastManager = value;
    }

    /// <summary>
    /// Read once in the constructor, so later changes in the service are not reflected.
    /// </summary>
    private readonly bool _canDeleteActivityLog;
    public bool CanDeleteActivityLog => _canDeleteActivityLog;

    public string AppVersionText => MachineIdentifier.AppVersion;

    public string PlatformText => PlatformInfo.OsName;

    public string ArchitectureText => PlatformInfo.ArchitectureDisplay;

    public string RuntimeIdentifierText => PlatformInfo.RuntimeIdentifier;

    public string UpdateChannelText => UpdateService.GetUpdateChannel(PlatformInfo.RuntimeIdentifier);

    public SettingsViewModel(IConfigService configService, IAppTempCleanupService appTempCleanup)
    {
        _configService = configService;
        _appTempCleanup = appTempCleanup;
        // Must be assigned before LoadErrorTypes, which reads Config.SpellCheckTypeList to
        // pre-check the items.
        Config = _configService.Config;
        _canDeleteActivityLog = _configService.CanDeleteActivityLog;

        LoadFonts();
        LoadErrorTypes();
    }

    [RelayCommand]
    private async Task SaveSettingsAsync(Window? owner)
    {
        // A trigger longer than one character aborts the whole save, so error-type changes are not
        // stored either.
        if (Config.TriggerChar.Length > 1)
        {
            ToastManager?.ShowError(TextTable.rgd());
            return;
        }

        // Replaces the list with the keys of the checked items, in ErrorTypes order; if only the
        // second and fourth items are checked, the list holds exactly those two keys, and with
        // none checked it is empty.
        Config.SpellCheckTypeList = new(ErrorTypes.Where(item => item.IsSelected).Select(item => item.Key));

        await _configService.SaveConfigAsync();
        ToastManager?.ShowSuccess(TextTable.qhx());
    }

    [RelayCommand]
    private void RemoveSelectedFolder()
    {
        if (SelectedRecentFolder != null)
        {
            _configService.RemoveRecentFolder(SelectedRecentFolder);
            // Clearing the selection makes a second click do nothing.
            SelectedRecentFolder = null;
        }
    }

    [RelayCommand]
    private void ClearRecentFolders()
    {
        _configService.ClearRecentFolders();
    }

    [RelayCommand]
    private void RemoveSelectedQuickInputItem()
    {
        if (SelectedQuickInputItem != null)
        {
            Config.RemoveQuickInput(SelectedQuickInputItem);
            _configService.SaveConfig();
        }
    }

    [RelayCommand]
    private void ClearQuickInput()
    {
        Config.QuickInputEntries.Clear();
        _configService.SaveConfig();
    }

    [RelayCommand]
    private void AddQuickInput()
    {
        // Whitespace-only content adds nothing and leaves the draft as it is; a new entry is built
        // from the draft's fields, so the draft object can be reused afterwards.
        if (string.IsNullOrWhiteSpace(NewQuickInputEntry.Content)) return;
        Config.AddQuickInput(new QuickInputEntry
        {
            Content = NewQuickInputEntry.Content,
            Description = NewQuickInputEntry.Description,
            Trigger = NewQuickInputEntry.Trigger
        });
        _configService.SaveConfig();
        NewQuickInputEntry.Rest();
    }

    [RelayCommand]
    private async Task CleanupTempFilesAsync()
    {
        var confirmed = await MessageBox.ShowQuestionAsync(
            TextTable.omt(),
            TextTable.rfx(),
            MessageBoxButton.YesNo);

        // Any answer other than OK or Yes, including closing the dialog, stops before anything is
        // deleted.
        if (confirmed is not (MessageBoxResult.OK or MessageBoxResult.Yes))
            return;

        var result = _appTempCleanup.CleanupSessionAndLegacy();
        // Any failed item gives a warning with both counts, so 5 deleted and 2 failed warns;
        // otherwise a count of zero or less shows the nothing-deleted message.
        if (result.FailedItems > 0)
        {
            ToastManager?.ShowWarning($"{TextTable.rfy()}{result.DeletedItems}{TextTable.rfz()}{result.FailedItems}{TextTable.rga()}");
        }
        else
        {
            ToastManager?.ShowSuccess(result.DeletedItems <= 0
                ? TextTable.rgb()
                : $"{TextTable.rfy()}{result.DeletedItems}{TextTable.rgc()}");
        }
    }

    [RelayCommand]
    private async Task LoginOutAsync(Window owner)
    {
        var result = await MessageBox.ShowQuestionAsync(TextTable.pvv(), TextTable.qte(), MessageBoxButton.YesNo);
        // Only Yes proceeds; the session is cleared first, and a failing temp cleanup is logged
        // without stopping the exit.
        if (result == MessageBoxResult.Yes)
        {
            await _configService.ClearSessionAsync();
            try
            {
                await _appTempCleanup.CleanupOnShutdownAsync();
            }
            catch (Exception cleanupEx)
            {
                cleanupEx.Error();
            }
            // Exit comes from the static import of System.Environment and ends the process with
            // code 0.
            Exit(0);
        }
    }

    private void LoadFonts()
    {
        try
        {
            // Names are sorted with the default string comparison before the two extra entries are
            // added.
            var fonts = FontManager.Current.SystemFonts
                .Select(f => f.Name)
                .OrderBy(name => name)
                .ToList();

            fonts.Insert(0, TextTable.nre());
            // Inserting at index 0 again pushes the previous entry to index 1, so this entry ends
            // up first and nre() second.
            fonts.Insert(0, TextTable.ons());

            AvailableFonts = new ObservableCollection<string>(fonts);
        }
        catch (Exception e)
        {
            // If reading the system fonts fails, the error is logged and the list falls back to
            // the single ons() entry.
            e.Error();
            AvailableFonts =
            [
                TextTable.ons()
            ];
        }
    }

    private void LoadErrorTypes()
    {
        // Each dictionary entry becomes one item, with its key and description passed through
        // unchanged.
        foreach (var item in EnumExtensions.ToValueDescriptionDictionary(SpellingErrorType.Misspelling))
        {
            ErrorTypes.Add(new SpellingErrorTypeItem(item.Key, item.Value, Config.SpellCheckTypeList.Contains(item.Key)));
        }
    }
}
