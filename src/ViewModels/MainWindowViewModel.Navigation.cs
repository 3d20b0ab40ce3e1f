/*
 * Handles moving between files, reloading, and resetting the main window state. Stepping to a
 * neighbouring file looks up the current file's position in FileList and first flushes its time.
 * It then swaps SelectedFile and reloads through LoadSelectedFileAsync. Reload and refresh call
 * that same loader. ClearState returns the selection, view transform, search/replace and
 * spell-check state to their starting values.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.EGBParser;
using Peltebex.ProofMate.GpuSource;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Views;

namespace Peltebex.ProofMate.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private static readonly Thickness LeftMarginWide = new Thickness(65, 0, 0, 0);
    private static readonly Thickness LeftMarginNarrow = new Thickness(5, 0, 0, 0);

    /// <summary>
    ///     Global replace is enabled and no replace is running
    /// </summary>
    private bool CanGlobalReplace(UserConfig config) => config.PfmGlobalReplace && !IsReplaceInProgress;

    /// <summary>
    ///     React to changed settings
    /// </summary>
    private void OnConfigPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var propertyName = e.PropertyName;
        if (propertyName == "")
        {
            ReloadSpellErrors(true);
            return;
        }

        if (propertyName != "")
            return;

        Singleton<TextMarkerService>.Instance.ShowErrorUnderLine = Config.ShowErrorUnderLine;
    }

    private async void OnMvvmMessage(object sender, MvvmMessage message)
    {
        // The filter update gets an argument array whose first slot is null and whose second holds
        // the message payload.
        await UpdateFilterListAsync(new object?[] { null, message.Data });
    }

    private async Task ReloadAsync()
    {
        await LoadSelectedFileAsync(true);
    }

    private QuickInputCompletionData CreateQuickInputCompletionData(QuickInputEntry entry)
        => new QuickInputCompletionData(entry.Content, entry.Description, Convert.ToChar(Config.TriggerChar), entry.Trigger);

    /// <summary>
    ///     Select the previous file
    /// </summary>
    private async Task ShowPreviousFileAsync()
    {
        // With no files or no selection there is no position to step back from.
        if (FileList.Count == 0 || SelectedFile == null)
            return;

        // IndexOf gives -1 when SelectedFile is not in the list, so the check below stops both at
        // the first file and for a missing file.
        var index = FileList.IndexOf(SelectedFile);
        if (index <= 0)
            return;

        // Time is flushed on the outgoing file before SelectedFile is reassigned, because
        // afterwards the reference points at the new file.
        SelectedFile.FlushTime(IsReviewMode, false);
        SelectedFile = FileList[index - 1];
        await LoadSelectedFileAsync(true);
    }

    /// <summary>
    ///     Select the next file
    /// </summary>
    private async Task ShowNextFileAsync()
    {
        if (FileList.Count == 0 || SelectedFile == null)
            return;

        var index = FileList.IndexOf(SelectedFile);
        // Only the last index stops here; a selected file missing from the list gives -1, so
        // FileList[0] becomes the selection.
        if (index >= FileList.Count - 1)
            return;

        SelectedFile.FlushTime(IsReviewMode, false);
        SelectedFile = FileList[index + 1];
        await LoadSelectedFileAsync(true);
    }

    private async Task RefreshAsync()
    {
        await LoadSelectedFileAsync(true);
    }

    /// <summary>
    ///     Expand/collapse all nodes in the tree
    /// </summary>
    private void TreeExpandAndCollapse(Node node)
    {
        // This recursion is depth-first and copies the single IsExpanded flag onto every node; a
        // null SubNodes ends the branch.
        node.IsExpanded = IsExpanded;
        if (node.SubNodes != null)
            foreach (var subNode in node.SubNodes)
                TreeExpandAndCollapse(subNode);
    }

    /// <summary>
    ///     Filtering spelling errors based on configured error types
    /// </summary>
    private bool Filter(TibetSpellErrorRsp error) => Config.SpellCheckTypeList.Contains((int)error.SpellingErrorType);

    private MenuItemViewModel CreateHistoryMenuItem(string directory)
    {
        return new MenuItemViewModel
        {
            Header = directory,
            Command = OpenHisDataFolderCommand,
            PathIcon = "",
            IsParameter = true
        };
    }

    private void ClearState()
    {
        // OcrDocument may be null, so it is cleared only when present.
        OcrDocument?.Clear();
        SelectedWord = null;
        // With SelectedFile null, the previous/next navigation returns early until a file is
        // chosen again.
        SelectedFile = null;
        SearchedHitPoints = null;
        // A zoom of 1.0 and zero translation put the image view back to its unscaled, unshifted
        // state.
        ZoomFactor = 1.0;
        TranslateX = 0;
        TranslateY = 0;
        GetImg = null;
        DefaultImg = null;

        SearchText = string.Empty;
        ReplaceText = string.Empty;
        IsSearchReplaceVisible = false;
        // Clearing IsReplaceInProgress lets CanGlobalReplace succeed again whenever the config
        // enables global replace.
        IsReplaceInProgress = false;
        ShowSearchReplaceResult = false;
        ReplaceProgress = 0;
        ReplaceProgressText = string.Empty;
        IsCaseSensitive = false;
        IsRegex = false;
        GlobalSearch = false;
        SearchNodes.Clear();

        PersonSource = null;
        SpellErrors.Clear();
        SelectSpellError = null;
        rowNumOld = -1;
        StatusText = string.Empty;
        EnablePictureWord = true;
        CaretManuallyMoved = false;
    }
}
