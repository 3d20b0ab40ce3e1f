/*
 * Runs find and replace over the OCR word lists of the open page or of every unlocked file, and
 * shows the matches as a tree under a root node per search. A host must be attached through
 * AttachHost before any command runs, because every operation reaches the editor, the file list
 * and storage through it. Each search builds a root node for the search text, then one child node
 * per file and one leaf per match, inserts the root at the top of SearchNodes and rebuilds the
 * grid source. Bulk replace first saves the open document and then rewrites each changed file on a
 * worker thread. After the loop it syncs workflows or writes the folder index, and reloads the
 * editor if the selection did not change. IsReplaceInProgress is shared by global search and bulk
 * replace as a busy flag that also gates CanReplaceAll.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Input;
using Avalonia.Threading;
using Bindings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Features.Editor;
using Peltebex.ProofMate.Features.Search.Views;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Search;

public partial class SearchViewModel(
    IConfigService configService,
    IToastService toastService,
    ISearchTreeNavigator searchTree,
    ProjectStorageFacade projectStorage) : ViewModelBase
{
    private readonly IConfigService _configService = configService;
    private readonly IToastService _toastService = toastService;
    private readonly ISearchTreeNavigator _searchTree = searchTree;
    private readonly ProjectStorageFacade _projectStorage = projectStorage;
    private ISearchHost? _host;
    /// <summary>
    /// Throws until AttachHost has run, so every command and public method that touches the host
    /// fails with InvalidOperationException before attachment.
    /// </summary>
    private ISearchHost Host => _host ?? throw new InvalidOperationException("SearchViewModel Host 未初始化");
    
    /// <summary>
    /// Computed rather than stored, so it raises no change of its own; OnIsReplaceInProgressChanged
    /// raises it whenever the busy flag flips. It is true only when the user config enables global
    /// replace and no search-all or bulk replace is running.
    /// </summary>
    public bool CanReplaceAll => _configService.UserConfig.Safe(a => a.PfmGlobalReplace && !IsReplaceInProgress, false);

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _replaceText = string.Empty;
    [ObservableProperty] private bool _isSearchReplaceVisible = false;
    /// <summary>
    /// Busy flag set by both SearchAll and ReplaceInAllPages while their worker runs.
    /// </summary>
    [ObservableProperty] private bool _isReplaceInProgress;
    [ObservableProperty] private bool _showSearchReplaceResult;
    [ObservableProperty] private double _replaceProgress;
    [ObservableProperty] private string _replaceProgressText = string.Empty;

    [ObservableProperty] private bool _isCaseSensitive;
    [ObservableProperty] private bool _isRegex;
    [ObservableProperty] private bool _globalSearch;
    /// <summary>
    /// One root node per search; newer searches are inserted at index 0, so the latest results sit
    /// on top.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Node> _searchNodes = [];
    /// <summary>
    /// Grid source over SearchNodes, replaced wholesale instead of updated. While it is null,
    /// MoveSearchUp and MoveSearchDown drive the editor's own search panel instead of the tree.
    /// </summary>
    [ObservableProperty] private HierarchicalTreeDataGridSource<Node>? _personSource;
    [ObservableProperty] private bool _isExpanded = true;
    /// <summary>
    /// Starts collapsed at zero height; SetTreeViewVisible switches between the fixed sizes below.
    /// </summary>
    [ObservableProperty] private GridLength _treeViewHeight = new(0);
    [ObservableProperty] private GridLength _treeViewSplitterHeight = new(0);
    [ObservableProperty] private bool _showTreeView = false;

    private readonly GridLength _treeViewHeightNormal = new(300);
    private readonly GridLength _treeViewHeightNone = new(0);
    private readonly GridLength _treeViewSplitterHeightNormal = new(5);

    public AppConfig Config => _configService.Config;

    public void AttachHost(ISearchHost host) => _host = host;

    /// <summary>
    /// Raised after TurnTreeView rebuilds the grid source, carrying the remembered result so the
    /// view can select that row again in the new source.
    /// </summary>
    public event Action<Node?>? TreeSelectionRestoreRequested;

    /// <summary>
    /// Holds only nodes whose header type is Result, so root and file rows never replace the
    /// remembered match.
    /// </summary>
    private Node? _selectedSearchResult;

    partial void OnIsReplaceInProgressChanged(bool value)
    {
        // Needed because CanReplaceAll depends on this flag but has no backing field of its own to
        // notify.
        OnPropertyChanged(nameof(CanReplaceAll));
    }

    public void RememberSelectedSearchResult(Node? node)
    {
        // Null and non-result nodes are ignored, leaving the previous remembered result in place.
        if (node is not null && node.HeaderType == SearchHeaderTypeEnum.Result)
            _selectedSearchResult = node;
    }

    /// <summary>
    /// Restores every option and result to its default and hides the tree; the attached host is
    /// kept.
    /// </summary>
    public void Reset()
    {
        SearchText = string.Empty;
        ReplaceText = string.Empty;
        IsSearchReplaceVisible = false;
        IsReplaceInProgress = false;
        ShowSearchReplaceResult = false;
        ReplaceProgress = 0;
        ReplaceProgressText = string.Empty;
        IsCaseSensitive = false;
        IsRegex = false;
        GlobalSearch = false;
        SearchNodes.Clear();
        PersonSource = null;
        _selectedSearchResult = null;
        SetTreeViewVisible(false);
    }

    #region 基础方法

    /// <summary>
    /// Builds the tree source over SearchNodes. SubNodes supplies each node's children, and
    /// IsExpanded supplies its open state at creation, so changes to IsExpanded are shown only
    /// after a rebuild. Cells use the template resolved by the key "SearchNodeCell".
    /// </summary>
    private HierarchicalTreeDataGridSource<Node> CreateTreeDataGridSource()
    {
        var source = new HierarchicalTreeDataGridSource<Node>(SearchNodes)
        {
            Columns =
            {
                new HierarchicalExpanderColumn<Node>(
                    new TemplateColumn<Node>(null, "SearchNodeCell"),
                    n => n.SubNodes,
                    isExpandedSelector: n => n.IsExpanded)
            }
        };
        return source;
    }

    #endregion

    #region 替换功能

    [RelayCommand]
    private void ToggleSearchReplace(Window window)
    {
        // A null window falls back to the active main window; if that is also null, the method
        // does nothing.
        window ??= WindowHelper.GetActiveMainWindow()!;

        if (window is null) return;
        // Opening the dialog always switches to global mode and seeds the search box with the
        // editor's current selection.
        GlobalSearch = true;
        SearchText = Host.EditorSession.DocumentAccessor.GetSelectionText();
        ReplaceText = string.Empty;
        // An already open dialog owned by this window is brought forward instead of opening a
        // second one.
        var searchDialog = window.OwnedWindows.OfType<SearchReplaceDialogView>().FirstOrDefault();
        if (searchDialog is null)
        {
            // The dialog binds to this same view model, so its fields edit the state the commands
            // read.
            searchDialog = new SearchReplaceDialogView { DataContext = this };
            searchDialog.Show(window);
        }
        else
        {
            searchDialog.Activate();
        }

        // Marks the editor's current word as selected again, if there is one.
        if (Host.Editor.SelectedWord is not null) Host.Editor.SelectedWord.IsSelected = true;
    }

    /// <summary>
    /// With concurrent executions disabled, the command cannot start again while a previous run is
    /// still awaiting. The active window is preferred over the passed owner for the bulk replace.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task Replace(Window? owner)
    {
        var window = WindowHelper.GetActiveWindow();
        if (GlobalSearch)
        {
            await ReplaceInAllPages(window ?? owner);
        }
        else
        {
            ReplaceInCurrentPage();
        }
    }

    [RelayCommand]
    private void ReplaceInCurrentPage()
    {
        // An empty ReplaceText also returns, so this per-page path never replaces matches with
        // nothing. A page with no words is skipped as well.
        if (string.IsNullOrEmpty(SearchText) || string.IsNullOrEmpty(ReplaceText) ||
            Host.Editor.OcrDocument.Words.Count == 0)
            return;

        // A locked image blocks per-page replace, and the warning points the user to batch replace
        // instead.
        if (ImageLockPolicy.IsLocked(Host.Files.CurrentOpenFile))
        {
            _toastService.ShowWarning("📸 图片每日锁图中，请使用批量替换，并在【设置 - ProofMate设置】页面解除图片锁定。");
            return;
        }

        var isCaseSensitive = IsCaseSensitive;

        foreach (var text in Host.Editor.OcrDocument.Words)
        {
            if (string.IsNullOrEmpty(text.Words)) continue;

            var originalText = text.Words;
            string newText;

            // The pattern is parsed on each call. An invalid one throws on the first non-empty
            // word, before any word has been changed, so the page is left untouched.
            if (IsRegex)
            {
                var options = isCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
                try
                {
                    // ReplaceText follows regex substitution rules. For example, the pattern
                    // "(\d+)x" with the replacement "$1 x" turns "12x" into "12 x".
                    newText = System.Text.RegularExpressions.Regex.Replace(text.Words, SearchText, ReplaceText, options);
                }
                catch (RegexParseException ex)
                {
                    ex.Error();
                    _toastService.ShowError("SearchText不是有效的正则表达式！");
                    return;
                }
            }
            else
            {
                // The literal path replaces every occurrence. For example, without case
                // sensitivity, replacing "abc" with "X" in "Abc abc" gives "X X".
                newText = isCaseSensitive
                    ? originalText.Replace(SearchText, ReplaceText)
                    : originalText.Replace(SearchText, ReplaceText, StringComparison.OrdinalIgnoreCase);
            }

            // Skipping unchanged words keeps IsModified and IsReplaced limited to words whose text
            // really changed.
            if (newText == originalText)
                continue;

            Host.Editor.OcrDocument.IsModified = true;
            text.Words = newText;
            text.IsReplaced = true;
        }

        // Bindings are refreshed once after the loop. They also refresh when the document was
        // already modified before this replace.
        if (Host.Editor.OcrDocument.IsModified)
            Host.Editor.NotifyOcrDocumentBindingsChanged();
    }

    [RelayCommand]
    private async Task ReplaceInAllPages(Window? owner)
    {
        // Returns silently when global replace is disabled or busy, the search text is empty, or
        // no files are loaded. Unlike the per-page path, an empty ReplaceText is allowed here and
        // deletes the matches.
        if (!CanReplaceAll || string.IsNullOrEmpty(SearchText) || Host.Files.FileList.Count == 0)
            return;
        
        // Only an explicit Yes proceeds; closing the box any other way aborts the bulk
        // replace.
        var result = await MessageBox.ShowWarningAsync("⚠️ 警告",
            "此操作将直接修改并保存所有文件的数据，原始对照图片保持不变。\n若 PRF 工作流处于封存状态，即使项目已加密，此过程也不会重新加密。\n\n请确认是否继续批量替换？",
            MessageBoxButton.YesNo);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            // Pending edits on the open page are saved before the worker loads and rewrites files.
            // ConfigureAwait(true) keeps the following property updates on the UI context.
            if (Host.Editor.OcrDocument.IsModified && Host.Files.CurrentOpenFile is not null)
                await Host.SaveAsync().ConfigureAwait(true);
            // Snapshot compared by reference at the end to decide whether the editor should
            // reload.
            FileDataInfo? selectedFile = Host.Files.SelectedFile;
            
            IsReplaceInProgress = true;
            ReplaceProgress = 0;
            ReplaceProgressText = "批量替换已开始，正在启动工作线程...";
            // The case option is computed once here; IsRegex, SearchText and ReplaceText are read
            // inside the worker as it runs.
            RegexOptions regexOptions = IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
            await Task.Run(async () =>
            {
                // Locked files are excluded. The copied list keeps the iteration stable if
                // FileList changes during the run.
                IReadOnlyList<FileDataInfo> fileList = Host.Files.FileList.Where(a => !a.IsLock).ToList();
                int totalFileCount = fileList.Count;
                int processedFileCount = 0;
                int replacedFileCount = 0;

                foreach (var eachFile in fileList)
                {
                    // Progress is awaited on the UI thread before each file and counts files
                    // already finished. For example, with 4 files the third shows 0.5 and "2 / 4".
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ReplaceProgress = (double)processedFileCount / totalFileCount;
                        ReplaceProgressText = $"正在处理第 {processedFileCount} / {totalFileCount} 张图片：{eachFile.FileName}";
                    });

                    OcrDocument? ocrDocument = await Host.GetOcrDataAsync(eachFile.FilePath);
                    // Missing or empty documents still count as processed.
                    if (ocrDocument is null || ocrDocument.Words.Count == 0)
                    {
                        processedFileCount += 1;
                        continue;
                    }

                    bool isChanged = false;

                    foreach (var word in ocrDocument.Words)
                    {
                        // Only null text is skipped here; an empty string passes through and comes
                        // back unchanged.
                        if (word.Words is null)
                            continue;

                        string originalText = word.Words;
                        string replacedText;

                        if (IsRegex)
                        {
                            try
                            {
                                replacedText = Regex.Replace(word.Words, SearchText, ReplaceText, regexOptions);
                            }
                            catch (RegexParseException ex)
                            {
                                ex.Error();
                                _toastService.ShowError("SearchText不是有效的正则表达式！");
                                // This returns from the worker lambda, not the method. The
                                // remaining files, the index write and the reload are skipped,
                                // files already written keep their changes, and
                                // ShowSearchReplaceResult is still set.
                                return;
                            }
                        }
                        else
                        {
                            replacedText = IsCaseSensitive
                                ? originalText.Replace(SearchText, ReplaceText)
                                : originalText.Replace(SearchText, ReplaceText, StringComparison.OrdinalIgnoreCase);
                        }

                        if (replacedText == originalText)
                            continue;

                        word.Words = replacedText;
                        isChanged = true;
                    }

                    if (isChanged)
                    {
                        // Only the document-level flag is set in bulk mode; words are not marked
                        // IsReplaced as they are in the per-page path.
                        ocrDocument.IsBatchReplaced = true;

                        eachFile.LastEditTime = DateTime.Now;

                        // The user context is set before each save, so project storage records the
                        // current user for every write.
                        _projectStorage.SetUserContext(Host.Config.IdStr, Host.Config.UserName);

                        // A positive ImageId in an open PRF project saves through project storage.
                        // Otherwise the result is written to a sidecar JSON file next to the
                        // image, for example "p1.png" becomes "p1.json", wrapped in an OcrResult
                        // with code 200.
                        if (eachFile.ImageId > 0 &&
                            _projectStorage.IsPrfProjectOpen)
                        {
                            await _projectStorage.SaveImmediatelyAsync(
                                eachFile.ImageId,
                                ocrDocument,
                                eachFile);
                        }
                        else
                        {
                            string jsonPath = Path.ChangeExtension(eachFile.FilePath, "json");

                            var ocrResult = new OcrResult
                            {
                                Code = 200,
                                Data = ocrDocument,
                                Msg = "批量查找替换生成的OCR结果"
                            };

                            await JsonHelper.WriteAllTextAsync(
                                jsonPath,
                                ocrResult,
                                Host.Config.IdStr);
                        }

                        replacedFileCount += 1;
                    }

                    processedFileCount += 1;
                }

                // After the loop, an open PRF project syncs its workflows. Otherwise the whole
                // FileList, locked files and updated LastEditTime values included, is serialized
                // over info.json in the current folder.
                _projectStorage.SetUserContext(Host.Config.IdStr, Host.Config.UserName);

                if (_projectStorage.IsPrfProjectOpen)
                {
                    await Host.SyncWorkflowsAsync();
                }
                else
                {
                    string infoPath = Path.Combine(Host.Files.CurrentFolderPath, "info.json");

                    string infoJson = JsonSerializer.Serialize(Host.Files.FileList);
                    
                    await File.WriteAllTextAsync(
                        infoPath,
                        infoJson,
                        CancellationToken.None);
                }

                // The final text reports all processed files, including skipped empty ones, and
                // only the files that were actually rewritten.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ReplaceProgress = 1;
                    ReplaceProgressText = $"批量替换结束：共处理 {processedFileCount} 张，实际修改 {replacedFileCount} 张";
                });

                // The editor reloads only when the user still has the same file object selected,
                // so a selection changed during the run is left alone.
                if (selectedFile is not null && ReferenceEquals(selectedFile, Host.Files.SelectedFile))
                {
                    await Dispatcher.UIThread.InvokeAsync(ReloadSelectedImageFromEditor);
                }
            });
            
            // Reached only when the worker finished without throwing.
            ShowSearchReplaceResult = true;
        }
        catch (Exception ex)
        {
            // Any failure, including I/O errors from the worker, is logged and shown in a modal
            // error box. The finally block then clears the busy flag, which re-enables
            // CanReplaceAll.
            ex.Error();

            var errorMessageBoxResult = await MessageBox.ShowErrorHostAsync("❌ 替换失败",
                $"批量替换过程中出现异常：{ex.Message}",
                MessageBoxButton.OK).ConfigureAwait(true);
        }
        finally
        {
            IsReplaceInProgress = false;
        }
    }

    private async Task ReloadSelectedImageFromEditor()
    {
        // Passes true, the same flag OpenFileOnSearchTree passes when it switches to a different
        // file.
        await Host.OpenFileAsync(true);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task Search(Window? owner)
    {
        // Catches regex errors thrown while SearchCurrentPage builds its pattern; SearchAll
        // handles its own before starting the worker.
        try
        {
            if (GlobalSearch)
            {
                await SearchAll(owner);
            }
            else
            {
                SearchCurrentPage(owner);
            }
        }
        catch (RegexParseException ex)
        {
            // 无效的正则表达式：提示其错误信息，结束搜索状态
            ex.Error();
            _toastService.ShowError("SearchText不是有效的正则表达式！" + ex.Message);
            IsReplaceInProgress = false;
        }
    }

    [RelayCommand]
    private void SearchCurrentPage(Window? owner)
    {
        if (string.IsNullOrEmpty(SearchText) || Host.Files.SelectedFile is null ||
            Host.Editor.OcrDocument.Words.Count < 1)
            return;

        // The tree is shown before the pattern is built, so it stays visible even if an invalid
        // pattern throws below.
        SetTreeViewVisible(true);
        StringComparison comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        RegexOptions regexOptions = IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
        // Literal text is escaped, so only regex mode can throw here. The regex object itself is
        // used only in regex mode.
        Regex searchRegex = new Regex(IsRegex ? SearchText : Regex.Escape(SearchText), regexOptions);
        var ocrResultNode = new Node(SearchText);
        var node = new Node(Host.Files.SelectedFile.FilePath, Host.Files.SelectedFile.FilePath);
        // One-based word number, incremented for empty words too so it matches the word's position
        // in the list. For words ["", "ab"], a match in "ab" gets number 2, which HighlightNode
        // maps back to index 1.
        int a = 1;
        foreach (var text in Host.Editor.OcrDocument.Words)
        {
            if (string.IsNullOrEmpty(text.Words))
            {
                a++;
                continue;
            }

            string originalText = text.Words;
            if (IsRegex)
            {
                // 使用正则表达式进行搜索
                MatchCollection matches = searchRegex.Matches(text.Words);
                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        // Each leaf stores the file path, the full word text, the word number, the
                        // match start and the matched value, which in regex mode can differ in
                        // length from match to match.
                        node.SubNodes?.Add(new Node(Host.Files.SelectedFile.FilePath, originalText, a, match.Index, match.Value));
                    }
                }
            }
            else
            {
                // Literal leaves store SearchText itself, not the casing actually found in the
                // word.
                List<int> indexes = text.Words.AllIndexesOf(SearchText, comparison);
                if (indexes.Count > 0)
                {
                    foreach (var index in indexes)
                    {
                        node.SubNodes?.Add(new Node(Host.Files.SelectedFile.FilePath, originalText, a, index, SearchText));
                    }
                }
            }

            a++;
        }

        // Each leaf of a file with hits gets that file's Hists as its FlattenedCount; files
        // without hits never join the root.
        if (node.Hists > 0)
        {
            int fileHists = node.Hists;
            foreach (var hist in node.SubNodes)
            {
                hist.FlattenedCount = fileHists;
            }

            ocrResultNode.SubNodes?.Add(node);
        }

        // At root level, each file node gets the root's Hists.
        if (ocrResultNode.Hists > 0)
        {
            foreach (var fileNode in ocrResultNode.SubNodes)
            {
                fileNode.FlattenedCount = ocrResultNode.Hists;
            }
        }

        // The newest search goes on top, and the source is rebuilt so the grid sees the new root.
        SearchNodes.Insert(0, ocrResultNode);
        PersonSource = CreateTreeDataGridSource();
    }

    [RelayCommand]
    private async Task SearchAll(Window? owner)
    {
        if (string.IsNullOrEmpty(SearchText) || Host.Files.FileList.Count == 0)
        {
            return;
        }

        SetTreeViewVisible(true);
        // The busy flag disables CanReplaceAll for the duration of the search.
        IsReplaceInProgress = true;
        ReplaceProgress = 0;
        ReplaceProgressText = "当前页搜索已开始，正在读取本页 OCR 结果...";
        StringComparison comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        RegexOptions regexOptions = IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
        Regex searchRegex;
        try
        {
            // The pattern is built on the UI thread before any file is read, so an invalid regex
            // ends the search at once and clears the busy flag.
            searchRegex = new Regex(IsRegex ? SearchText : Regex.Escape(SearchText), regexOptions);
        }
        catch (RegexParseException ex)
        {
            // 无效的正则表达式：提示并结束搜索状态，批量替换不会一直被禁用
            ex.Error();
            _toastService.ShowError("SearchText不是有效的正则表达式！");
            IsReplaceInProgress = false;
            return;
        }
        
        var ocrResultNode = new Node(SearchText);

        // Locked files are not searched, although the final text reports the full FileList count.
        IReadOnlyList<FileDataInfo> fileList =
            Host.Files.FileList.Where(a => !a.IsLock).ToList();

        int totalFileCount = fileList.Count;

        await Task.Run(async () =>
        {
            for (int i = 0; i < totalFileCount; i++)
            {
                FileDataInfo eachFile = fileList[i];

                // Progress is posted every fifth file and for the last, without waiting. For
                // example, 12 files update at i = 0, 5, 10 and 11, showing "1 / 12" at i = 0.
                if (i % 5 == 0 || i == totalFileCount - 1)
                {
                    double progress = (double)i / totalFileCount;
                    // Copies hold per-iteration values for the posted closure.
                    int index = i;
                    Dispatcher.UIThread.Post(() =>
                    {
                        ReplaceProgress = progress;
                        ReplaceProgressText = $"正在搜索第 {index + 1} / {totalFileCount} 张图片：{eachFile.FileName}";
                    });
                }

                OcrDocument? ocrDocument = await Host.GetOcrDataAsync(eachFile.FilePath);
                // Files with no document, or with null or empty words, add no node.
                if (ocrDocument?.Words is null || ocrDocument.Words.Count == 0)
                    continue;

                var node = new Node(eachFile.FilePath, eachFile.FilePath);
                int a = 1;
                foreach (var text in ocrDocument.Words)
                {
                    if (string.IsNullOrEmpty(text.Words))
                    {
                        a++;
                        continue;
                    }

                    if (IsRegex)
                    {
                        // 使用正则表达式进行搜索
                        MatchCollection matches = searchRegex.Matches(text.Words);
                        if (matches.Count > 0)
                        {
                            foreach (Match match in matches)
                            {
                                node.SubNodes?.Add(new Node(
                                    eachFile.FilePath,
                                    text.Words,
                                    a,
                                    match.Index,
                                    match.Value));
                            }
                        }
                    }
                    else
                    {
                        // 普通文本搜索
                        List<int> indexes = text.Words.AllIndexesOf(SearchText, comparison);
                        if (indexes.Count > 0)
                        {
                            foreach (var index in indexes)
                            {
                                node.SubNodes?.Add(new Node(
                                    eachFile.FilePath,
                                    text.Words,
                                    a,
                                    index,
                                    SearchText));
                            }
                        }
                    }

                    a++;
                }

                if (node.Hists > 0)
                {
                    // 设置子节点的FlattenedCount为文件总Hists数
                    int fileHists = node.Hists;
                    foreach (var item in node.SubNodes)
                    {
                        item.FlattenedCount = fileHists;
                    }

                    // The root node is updated under a lock on itself. TotalHists is accumulated
                    // here separately from Hists and is the figure the final text reports.
                    lock (ocrResultNode)
                    {
                        ocrResultNode.SubNodes?.Add(node);
                        ocrResultNode.TotalHists += node.Hists;
                    }
                }
            }

            // After all files, each file node's FlattenedCount is set to the root's Hists.
            if (ocrResultNode.Hists > 0)
            {
                foreach (var item in ocrResultNode.SubNodes)
                {
                    item.FlattenedCount = ocrResultNode.Hists;
                }
            }
        });

        // SearchNodes is bound to the grid, so the insert, the source rebuild and the busy flag
        // reset run on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            SearchNodes.Insert(0, ocrResultNode);
            PersonSource = CreateTreeDataGridSource();
            ReplaceProgress = 1;
            ReplaceProgressText = $"当前页搜索结束：共 {Host.Files.FileList.Count} 张图片，匹配 {ocrResultNode.TotalHists} 处";
            IsReplaceInProgress = false;
        });
    }

    #endregion

    #region 搜索树

    /// <summary>
    /// Returns true only when the selected row is a match leaf, which is then remembered and
    /// opened. False tells MoveSearchUp and MoveSearchDown to use the editor's search panel
    /// instead.
    /// </summary>
    public async Task<bool> TreeGidRowSelectChanging()
    {
        if (PersonSource?.RowSelection?.SelectedItem is { } selectedNode &&
            selectedNode.HeaderType == SearchHeaderTypeEnum.Result)
        {
            RememberSelectedSearchResult(selectedNode);

            await OpenFileOnSearchTree(selectedNode);

            return true;
        }

        return false;
    }

    [RelayCommand]
    private async Task MoveSearchUp(Window? owner)
    {
        if (PersonSource is null)
        {
            Host.EditorSession.DocumentAccessor.SearchPanelFindPrevious();
            return;
        }

        // The simulated key press moves the grid selection first, and the new selection is then
        // read and acted on.
        _searchTree.SimulateArrowUp();
        if (!await TreeGidRowSelectChanging()) 
            Host.EditorSession.DocumentAccessor.SearchPanelFindPrevious();
    }

    [RelayCommand]
    private async Task MoveSearchDown(Window? owner)
    {
        if (PersonSource is null)
        {
            Host.EditorSession.DocumentAccessor.SearchPanelFindNext();
            return;
        }

        _searchTree.SimulateArrowDown();
        if (!await TreeGidRowSelectChanging()) 
            Host.EditorSession.DocumentAccessor.SearchPanelFindNext();
    }

    [RelayCommand]
    private async Task OpenFileOnSearchTree(Node? node)
    {
        // Rows with the FileAndReplace and Replace header types open nothing.
        switch (node.HeaderType)
        {
            case SearchHeaderTypeEnum.FileAndReplace:
            case SearchHeaderTypeEnum.Replace:
                return;
        }

        // The file is matched by exact path; if no loaded file matches, nothing happens.
        if (Host.Files.FileList.FirstOrDefault(o => o.FilePath == node.FilePath) is { } file)
        {
            // A reload counts as different when nothing is selected or another path is selected.
            // Only then does the method wait 100 ms before highlighting.
            bool isDifferent =
                Host.Files.SelectedFile is null ||
                Host.Files.SelectedFile.FilePath != node.FilePath;

            Host.Files.SelectedFile = file;
            await Host.OpenFileAsync(isDifferent);
            if (isDifferent)
            {
                // 等待页面加载完成
                await Task.Delay(100);
            }

            HighlightNode(node);
        }
    }

    public void HighlightNode(Node? node)
    {
        EditorViewModel editor = Host.Editor;

        // Number is the one-based word position, checked against the current word count. For
        // example, Number 3 selects Words[2] and then the span from Start for Length characters.
        if (editor.OcrDocument.Words.Count > 0 && node.Number > 0 && node.Number <= editor.OcrDocument.Words.Count)
        {
            editor.SelectedWord = editor.OcrDocument.Words[node.Number - 1];
            editor.SelectedWord.IsSelected = true;
            Host.EditorSession.DocumentAccessor.SelectTextWithCrossLine(node.Number, node.Start, node.Length);
            Console.WriteLine($"{node.Number}-->{node.Start}-->{node.Length}");
        }
    }

    [RelayCommand]
    private void TurnTreeView()
    {
        // The toggled state is applied recursively to every node. With no results, the method
        // stops here without rebuilding.
        IsExpanded = !IsExpanded;
        foreach (var node in SearchNodes) TurnTreeViewItem(node);

        if (SearchNodes.Count == 0) return;
        // The current selection is captured before the source is rebuilt, because the new source
        // starts without a row selection. The event then carries the remembered result, or the
        // earlier one if the current row is not a match.
        RememberSelectedSearchResult(ResolveCurrentSelectedSearchResult());
        PersonSource = CreateTreeDataGridSource();
        TreeSelectionRestoreRequested?.Invoke(_selectedSearchResult);
    }

    private Node? ResolveCurrentSelectedSearchResult()
    {
        try
        {
            // Any exception while reading the selection is treated as no selection.
            return PersonSource?.RowSelection?.SelectedItem;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Recurses through SubNodes, so the recursion depth equals the tree depth.
    /// </summary>
    private void TurnTreeViewItem(Node node)
    {
        node.IsExpanded = IsExpanded;

        if (node.SubNodes is null) return;
        foreach (var subNode in node.SubNodes)
            TurnTreeViewItem(subNode);
    }


    [RelayCommand]
    private void CloseTreeView()
    {
        // Clears the results and the remembered match and hides the panel; PersonSource is left as
        // is, whereas Reset also sets it to null.
        SearchNodes.Clear();
        _selectedSearchResult = null;
        SetTreeViewVisible(false);
    }

    #endregion

    #region 树的展开和收缩

    /// <summary>
    /// Called without an argument, it hides the tree. The hidden state zeroes the splitter by
    /// reusing _treeViewHeightNone.
    /// </summary>
    private void SetTreeViewVisible(bool visible = false)
    {
        if (visible)
        {
            TreeViewHeight = _treeViewHeightNormal;
            TreeViewSplitterHeight = _treeViewSplitterHeightNormal;
            ShowTreeView = true;
        }
        else
        {
            TreeViewHeight = _treeViewHeightNone;
            TreeViewSplitterHeight = _treeViewHeightNone;
            ShowTreeView = false;
        }
    }

    #endregion
}
