/*
 * Holds every setting the interface binds to, in two regions: a machine region (window geometry,
 * theme, list caps, update and server addresses) and a user region (login token, fonts, recent
 * folders, quick inputs, proofreading and layout switches). Each [ObservableProperty] partial
 * property gets a setter generated by CommunityToolkit.Mvvm that raises PropertyChanged. Two
 * read-only flags are derived from Token and FileListViewMode, whose attributes raise the flags'
 * notifications as well. The methods keep RecentFolders newest-first, free of entries that
 * PathExtensions.FolderPathsEqual treats as the same folder, and no longer than MaxRecentFolders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Models;

/// <summary>
/// 应用配置：本机设置 (MachineConfig) 与当前用户设置 (UserProfileConfig) 合并后的运行时对象，
/// 界面直接绑定它。保存时由 ConfigPartition 拆回两部分。
/// </summary>
public partial class AppConfig : BaseObservableObject
{
    #region 本机设置

    [ObservableProperty]
    public partial double WindowWidth { get; set; } = 1042;

    [ObservableProperty]
    public partial double WindowHeight { get; set; } = 600;

    [ObservableProperty]
    public partial double WindowPositionX { get; set; } = 100;

    [ObservableProperty]
    public partial double WindowPositionY { get; set; } = 100;

    [ObservableProperty]
    public partial ThemeModeEnum ThemeMode { get; set; }

    /// <summary>
    /// Upper bound for RecentFolders, applied only when AddRecentFolder or NormalizeRecentFolders
    /// runs; lowering it does not shrink the existing list by itself.
    /// </summary>
    [ObservableProperty]
    public partial int MaxRecentFolders { get; set; } = 200;

    [ObservableProperty]
    public partial int MaxClipboardItems { get; set; } = 5000;

    [ObservableProperty]
    public partial bool AutoCheckUpdate { get; set; } = true;

    [ObservableProperty]
    public partial string? SkippedVersion { get; set; }

    [ObservableProperty]
    public partial DateTime? LastUpdateCheckUtc { get; set; }

    [ObservableProperty]
    public partial string? UpdateSource { get; set; }

    [ObservableProperty]
    public partial string? ServerUrl { get; set; }

    [ObservableProperty]
    public partial string? CustomerServiceUrl { get; set; }

    #endregion

    #region 用户设置

    /// <summary>
    /// The attribute also raises PropertyChanged for IsLoggedIn, which is derived from this value
    /// and would otherwise not refresh its bindings; a blank or whitespace-only token counts as
    /// logged out.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLoggedIn))]
    public partial string Token { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string UserName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string IdStr { get; set; } = string.Empty;

    /// <summary>
    /// 默认值由用户配置 (UserProfileConfig) 应用进来
    /// </summary>
    [ObservableProperty]
    public partial string FontFamily { get; set; } = string.Empty;

    [ObservableProperty]
    public partial double FontSize { get; set; } = 20;

    [ObservableProperty]
    public partial double SearchFontSize { get; set; } = 14;

    /// <summary>
    /// 最近浏览的文件夹，最新的在最前
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<string> RecentFolders { get; set; } = new();

    /// <summary>
    /// A plain List: adding or removing items raises no notification, and only assigning a new list
    /// through the property is announced.
    /// </summary>
    [ObservableProperty]
    public partial List<string> ClipboardHistory { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<QuickInputEntry> QuickInputEntries { get; set; } = new();

    [ObservableProperty]
    public partial string LastOpenedFolder { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool EnableProofAssist { get; set; }

    [ObservableProperty]
    public partial bool IsVerticalLayout { get; set; }

    [ObservableProperty]
    public partial bool SaveCheck { get; set; }

    [ObservableProperty]
    public partial bool OpenCheck { get; set; } = true;

    [ObservableProperty]
    public partial bool ShowRightErrorView { get; set; } = true;

    [ObservableProperty]
    public partial bool ShowErrorUnderLine { get; set; } = true;

    [ObservableProperty]
    public partial List<int> SpellCheckTypeList { get; set; } = new();

    [ObservableProperty]
    public partial bool ShowTextOverlay { get; set; }

    /// <summary>
    /// 默认值由用户配置 (UserProfileConfig) 应用进来
    /// </summary>
    [ObservableProperty]
    public partial string TriggerChar { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool RemoveAllLineBreaks { get; set; }

    [ObservableProperty]
    public partial bool RemoveLineBreaksButKeepParagraphs { get; set; }

    [ObservableProperty]
    public partial bool DeleteAnalyzableDataOnExport { get; set; }

    [ObservableProperty]
    public partial bool AutoOpenProject { get; set; }

    [ObservableProperty]
    public partial bool ShowLockedFiles { get; set; } = true;

    /// <summary>
    /// Setting this also raises IsThumbnailFileListViewMode, keeping bindings to that derived flag
    /// in step.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsThumbnailFileListViewMode))]
    public partial FileListViewMode FileListViewMode { get; set; }

    #endregion

    /// <summary>
    /// 是否已登录（持有令牌）
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrWhiteSpace(Token);

    /// <summary>
    /// 文件列表是否为缩略图模式
    /// </summary>
    public bool IsThumbnailFileListViewMode => FileListViewMode == FileListViewMode.Thumbnail;

    /// <summary>
    /// 添加到最近浏览列表的最前面；已有的同一文件夹先移除，超出上限的旧项被丢弃。
    /// </summary>
    public void AddRecentFolder(string folderPath)
    {
        // Removing any equal entry first keeps the list free of duplicates: with [A, B, C], adding
        // B again gives [A, C] and then [B, A, C].
        RemoveRecentFolder(folderPath);
        // Index 0 holds the newest folder; the path is stored as passed, without
        // NormalizeFolderPath.
        RecentFolders.Insert(0, folderPath);
        // Trims from the end, so the oldest entries go first: with a cap of 3, adding D to [B, A,
        // C] yields [D, B, A]. With a cap of 0 the new entry is removed too and the list ends
        // empty.
        while (RecentFolders.Count > MaxRecentFolders)
            RecentFolders.RemoveAt(RecentFolders.Count - 1);
    }

    /// <summary>
    /// 从最近浏览列表移除，返回是否有项被移除。
    /// </summary>
    public bool RemoveRecentFolder(string folderPath)
    {
        // Matching uses FolderPathsEqual rather than string equality, and only the first match is
        // taken.
        var existing = RecentFolders.FirstOrDefault(a => PathExtensions.FolderPathsEqual(a, folderPath));
        // Short-circuits to false when nothing matched; otherwise the result is whether Remove
        // found that exact item.
        return existing != null && RecentFolders.Remove(existing);
    }

    public void ClearRecentFolders() => RecentFolders.Clear();

    /// <summary>
    /// 规范化最近浏览列表中的路径并去掉重复项，保留原顺序。
    /// </summary>
    public void NormalizeRecentFolders()
    {
        // The snapshot is needed because the collection is cleared next; blank and whitespace-only
        // entries are dropped here.
        var folders = RecentFolders.Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
        RecentFolders.Clear();
        foreach (var folder in folders)
        {
            // Each candidate is checked against the entries already rebuilt, so a later equal path
            // is skipped and the first occurrence keeps its place; with a cap of 2, [A, A', B, C]
            // where A and A' are the same folder becomes [A, B].
            if (RecentFolders.Count < MaxRecentFolders && !RecentFolders.Any(a => PathExtensions.FolderPathsEqual(a, folder)))
                RecentFolders.Add(PathExtensions.NormalizeFolderPath(folder));
        }
    }

    public void AddQuickInput(QuickInputEntry entry) => QuickInputEntries.Add(entry);

    /// <summary>
    /// 以文本新建一条快捷输入（旧版剪贴板历史导入时使用）
    /// </summary>
    public void AddQuickInput(string content) => AddQuickInput(new QuickInputEntry { Content = content });

    /// <summary>
    /// Returns false when the entry is not in the collection.
    /// </summary>
    public bool RemoveQuickInput(QuickInputEntry entry) => QuickInputEntries.Remove(entry);
}
