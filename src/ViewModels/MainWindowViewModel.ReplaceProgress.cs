/*
 * Holds the bindable state of the main window view model: replace progress, search options, the
 * search result tree and its layout, font sizes, a busy flag and the app config. Each partial
 * property is marked for the CommunityToolkit generator, which supplies its body so that setting
 * it raises change notification for bound views.
 */
using Avalonia.Controls;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Models;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Timers;


namespace Peltebex.ProofMate.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Starts at zero, so a progress display bound to it shows nothing done.
    /// </summary>
    [ObservableProperty]
    public partial double ReplaceProgress { get; set; } = 0.0;

    /// <summary>
    /// Starts empty rather than null, so bound text shows blank.
    /// </summary>
    [ObservableProperty]
    public partial string ReplaceProgressText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsCaseSensitive { get; set; }

    [ObservableProperty]
    public partial bool IsRegex { get; set; }

    [ObservableProperty]
    public partial bool GlobalSearch { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null until assigned.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<Node> SearchNodes { get; set; }

    [ObservableProperty]
    public partial HierarchicalTreeDataGridSource<Node> PersonSource { get; set; }

    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    /// <summary>
    /// As a struct with no initializer, it holds the default GridLength until set.
    /// </summary>
    [ObservableProperty]
    public partial GridLength TreeViewHeight { get; set; }

    [ObservableProperty]
    public partial GridLength TreeViewSplitterHeight { get; set; }

    [ObservableProperty]
    public partial bool ShowTreeView { get; set; }

    [ObservableProperty]
    public partial double FontSize { get; set; }

    [ObservableProperty]
    public partial double FontSizeImage { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Has no initializer, so it is null until assigned.
    /// </summary>
    [ObservableProperty]
    public partial AppConfig Config { get; set; }
}
