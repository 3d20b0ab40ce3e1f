/*
 * Copies settings between the single runtime AppConfig and its two stored halves: MachineConfig
 * for values kept per machine and UserProfileConfig for values kept per user. Saving goes through
 * ToMachine and ToUser, and loading goes through ApplyMachine and ApplyUser. An old single-file
 * config is detected by IsLegacyConfigJson and split by SplitLegacy. Each To method and its Apply
 * counterpart list the same fields. A setting added to only one of the pair will not survive a
 * save and reload.
 */
using System.Collections.Generic;
using System.Text.Json;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 在运行时的 AppConfig 与分开保存的本机设置 (MachineConfig) / 用户设置 (UserProfileConfig) 之间搬运字段。
/// </summary>
public static class ConfigPartition
{
    /// <summary>
    /// Shared options: names that differ only in case still bind when read, and saved files are
    /// written indented.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// 旧版单文件配置没有 ConfigVersion，或版本号不是当前版本。
    /// </summary>
    public static bool IsLegacyConfigJson(string json)
    {
        // Malformed text makes Parse throw JsonException, and nothing here catches it, so the
        // caller must handle it.
        using var document = JsonDocument.Parse(json);
        // A root that is an array or a scalar is reported as not legacy.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            return false;

        foreach (var property in document.RootElement.EnumerateObject())
        {
            // The first property matching ConfigVersion, ignoring case, decides the result. A
            // string or other non-number is legacy, and so is a number that differs from
            // CurrentVersion: if CurrentVersion is 2, "configVersion": 2 is current but
            // "ConfigVersion": "2" is legacy. A number that is not a 32-bit integer, such as 2.5,
            // makes GetInt32 throw.
            if (string.Equals(property.Name, nameof(MachineConfig.ConfigVersion), System.StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind != JsonValueKind.Number || property.Value.GetInt32() != MachineConfig.CurrentVersion;
        }
        // With no version property at all, the file is treated as legacy.
        return true;
    }

    /// <summary>
    /// Stamps CurrentVersion, the value IsLegacyConfigJson compares against. LastLoggedInUserId is
    /// left unset here.
    /// </summary>
    public static MachineConfig ToMachine(AppConfig config) => new()
    {
        ConfigVersion = MachineConfig.CurrentVersion,
        WindowWidth = config.WindowWidth,
        WindowHeight = config.WindowHeight,
        WindowPositionX = config.WindowPositionX,
        WindowPositionY = config.WindowPositionY,
        ThemeMode = config.ThemeMode,
        MaxRecentFolders = config.MaxRecentFolders,
        MaxClipboardItems = config.MaxClipboardItems,
        AutoCheckUpdate = config.AutoCheckUpdate,
        SkippedVersion = config.SkippedVersion,
        LastUpdateCheckUtc = config.LastUpdateCheckUtc,
        UpdateSource = config.UpdateSource,
        ServerUrl = config.ServerUrl,
        CustomerServiceUrl = config.CustomerServiceUrl,
    };

    /// <summary>
    /// Each list is copied into a new List, so later changes to AppConfig's collections do not
    /// alter the profile being saved. The items themselves are shared, not copied.
    /// </summary>
    public static UserProfileConfig ToUser(AppConfig config) => new()
    {
        Token = config.Token,
        UserName = config.UserName,
        IdStr = config.IdStr,
        FontFamily = config.FontFamily,
        FontSize = config.FontSize,
        SearchFontSize = config.SearchFontSize,
        RecentFolders = new List<string>(config.RecentFolders),
        ClipboardHistory = new List<string>(config.ClipboardHistory),
        QuickInputEntries = new List<QuickInputEntry>(config.QuickInputEntries),
        LastOpenedFolder = config.LastOpenedFolder,
        EnableProofAssist = config.EnableProofAssist,
        IsVerticalLayout = config.IsVerticalLayout,
        SaveCheck = config.SaveCheck,
        OpenCheck = config.OpenCheck,
        ShowRightErrorView = config.ShowRightErrorView,
        ShowErrorUnderLine = config.ShowErrorUnderLine,
        SpellCheckTypeList = new List<int>(config.SpellCheckTypeList),
        ShowTextOverlay = config.ShowTextOverlay,
        TriggerChar = config.TriggerChar,
        RemoveAllLineBreaks = config.RemoveAllLineBreaks,
        RemoveLineBreaksButKeepParagraphs = config.RemoveLineBreaksButKeepParagraphs,
        DeleteAnalyzableDataOnExport = config.DeleteAnalyzableDataOnExport,
        AutoOpenProject = config.AutoOpenProject,
        ShowLockedFiles = config.ShowLockedFiles,
        FileListViewMode = config.FileListViewMode,
    };

    /// <summary>
    /// 旧版单文件配置拆成本机与用户两部分；有用户 id 时本机部分记下它为上次登录的用户。
    /// </summary>
    public static (MachineConfig Machine, UserProfileConfig Profile) SplitLegacy(AppConfig legacy)
    {
        var machine = ToMachine(legacy);
        // A blank or whitespace IdStr becomes null, so no last user is recorded.
        machine.LastLoggedInUserId = string.IsNullOrWhiteSpace(legacy.IdStr) ? null : legacy.IdStr;
        return (machine, ToUser(legacy));
    }

    /// <summary>
    /// ConfigVersion and LastLoggedInUserId are not copied back into AppConfig.
    /// </summary>
    public static void ApplyMachine(AppConfig config, MachineConfig machine)
    {
        config.WindowWidth = machine.WindowWidth;
        config.WindowHeight = machine.WindowHeight;
        config.WindowPositionX = machine.WindowPositionX;
        config.WindowPositionY = machine.WindowPositionY;
        config.ThemeMode = machine.ThemeMode;
        config.MaxRecentFolders = machine.MaxRecentFolders;
        config.MaxClipboardItems = machine.MaxClipboardItems;
        config.AutoCheckUpdate = machine.AutoCheckUpdate;
        config.SkippedVersion = machine.SkippedVersion;
        config.LastUpdateCheckUtc = machine.LastUpdateCheckUtc;
        config.UpdateSource = machine.UpdateSource;
        config.ServerUrl = machine.ServerUrl;
        config.CustomerServiceUrl = machine.CustomerServiceUrl;
    }

    /// <summary>
    /// 列表按内容替换而不换对象，已订阅 CollectionChanged 的界面继续有效。
    /// </summary>
    public static void ApplyUser(AppConfig config, UserProfileConfig profile)
    {
        config.Token = profile.Token;
        config.UserName = profile.UserName;
        config.IdStr = profile.IdStr;
        config.FontFamily = profile.FontFamily;
        config.FontSize = profile.FontSize;
        config.SearchFontSize = profile.SearchFontSize;
        // RecentFolders and QuickInputEntries are refilled in place. A null list in the profile
        // just empties them.
        config.RecentFolders.Clear();
        foreach (var folder in profile.RecentFolders ?? new List<string>())
            config.RecentFolders.Add(folder);
        // ClipboardHistory, and SpellCheckTypeList below, are replaced with new list objects
        // rather than refilled. Anything holding the old list will not see the loaded values.
        config.ClipboardHistory = new List<string>(profile.ClipboardHistory ?? new List<string>());
        config.QuickInputEntries.Clear();
        foreach (var entry in profile.QuickInputEntries ?? new List<QuickInputEntry>())
            config.QuickInputEntries.Add(entry);
        config.LastOpenedFolder = profile.LastOpenedFolder;
        config.EnableProofAssist = profile.EnableProofAssist;
        config.IsVerticalLayout = profile.IsVerticalLayout;
        config.SaveCheck = profile.SaveCheck;
        config.OpenCheck = profile.OpenCheck;
        config.ShowRightErrorView = profile.ShowRightErrorView;
        config.ShowErrorUnderLine = profile.ShowErrorUnderLine;
        config.SpellCheckTypeList = new List<int>(profile.SpellCheckTypeList ?? new List<int>());
        config.ShowTextOverlay = profile.ShowTextOverlay;
        config.TriggerChar = profile.TriggerChar;
        config.RemoveAllLineBreaks = profile.RemoveAllLineBreaks;
        config.RemoveLineBreaksButKeepParagraphs = profile.RemoveLineBreaksButKeepParagraphs;
        config.DeleteAnalyzableDataOnExport = profile.DeleteAnalyzableDataOnExport;
        config.AutoOpenProject = profile.AutoOpenProject;
        config.ShowLockedFiles = profile.ShowLockedFiles;
        config.FileListViewMode = profile.FileListViewMode;
    }

    /// <summary>
    /// 退出登录：用户部分恢复为新用户的默认值（令牌、用户名、IdStr 清空）。
    /// </summary>
    public static void ClearUser(AppConfig config) => ApplyUser(config, new UserProfileConfig());
}
