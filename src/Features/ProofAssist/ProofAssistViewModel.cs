/*
 * Runs spell checking on the OCR text of the open page and turns the response into a filtered,
 * ordered error list, editor underlines, a right-hand error panel and prompts or toasts.
 * AttachHost must be called before use, because the Host property throws InvalidOperationException
 * while no host is attached. HandleSpellCheckResponseAsync fills SpellErrors and sets
 * SelectSpellError. The navigation commands then move that selection and highlight the matching
 * text in the editor through ClickSpellError. SpellCheckPolicy decides whether a page is worth
 * checking and prefixes messages with the page's file name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Bindings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Peltebex.ProofMate.Resources;

namespace Peltebex.ProofMate.Features.ProofAssist;

public partial class ProofAssistViewModel(
    IConfigService configService,
    IToastService toastService
    ) : ViewModelBase
{
    private readonly IConfigService _configService = configService;
    private readonly IToastService _toastService = toastService;
    private IProofAssistHost? _host;
    /// <summary>
    /// Position used by the editor's error navigator. It is passed by ref so the navigator can
    /// advance it, and -1 means no error has been reached yet. Reset puts it back to -1.
    /// </summary>
    private int _selectedSkipIndex = -1;

    /// <summary>
    /// The panel is open when the right column is 300 wide and the splitter is 5 wide, and closed
    /// when both are 0.
    /// </summary>
    private readonly GridLength _expandedRightColumnWidth = new GridLength(300);
    private readonly GridLength _collapsedRightColumnWidth = new GridLength(0);
    private readonly GridLength _hiddenGridSplitterWidth = new GridLength(5);

    [ObservableProperty] private ObservableCollection<TibetSpellErrorRsp> _spellErrors = [];
    [ObservableProperty] private TibetSpellErrorRsp? _selectSpellError;
    [ObservableProperty] private GridLength _gridSplitterWidth;
    [ObservableProperty] private GridLength _rightColumnWidth;

    private IProofAssistHost Host => _host ?? throw new InvalidOperationException("ProofAssistHost is not attached.");

    public void AttachHost(IProofAssistHost host) => _host = host;

    /// <summary>
    /// The panel opens only when status is true and the host config has ShowRightErrorView set. A
    /// missing host or config counts as off, so calling this with no arguments always closes the
    /// panel.
    /// </summary>
    public void SetProofAssistStatus(bool status = false)
    {
        var config = _host?.Config;
        if (status && config?.ShowRightErrorView == true)
        {
            GridSplitterWidth = _hiddenGridSplitterWidth;
            RightColumnWidth = _expandedRightColumnWidth;
        }
        else
        {
            GridSplitterWidth = _collapsedRightColumnWidth;
            RightColumnWidth = _collapsedRightColumnWidth;
        }
    }

    /// <summary>
    /// Returns the view to its initial state: no errors, no selection, navigator position at -1 and
    /// the panel closed.
    /// </summary>
    public void Reset()
    {
        SpellErrors.Clear();
        SelectSpellError = null;
        _selectedSkipIndex = -1;
        SetProofAssistStatus(false);
    }

    /// <summary>
    /// With enableBlockingAlert false, every outcome is reported to the user. With it true, a clean
    /// page passes silently and only blocking errors react: showBaBlockingAlert chooses a Yes/No
    /// prompt over an error toast. When enableBlockingAlert is true and none of the errors are
    /// blocking, the list and underlines are still filled, but the panel state is left unchanged.
    /// </summary>
    public async Task HandleSpellCheckResponseAsync(string data, bool enableBlockingAlert = false, bool showBaBlockingAlert = false)
    {
        if (_host is null)
        {
            return;
        }

        var fileName = Host.Files.CurrentOpenFile?.FileName;

        try
        {
            // The count goes up before the request is sent, so failed requests are counted too.
            Host.Editor.OcrDocument.SpellCheckCount++;
            var checkAction = ApiEndpoints.SpellChecker();
            var id = Guid.NewGuid();
            var rsp = await ApiClient.PostAsync<TibetSpellCheckRqt, CommonRsp<TibetSpellErrorRsp[]>>(
                                             checkAction,
                                             new TibetSpellCheckRqt(id.ToString(), data, Host.Config.IdStr, 2));
            // The list is cleared only after the response arrives, so a request that throws leaves
            // the previous results in place.
            SpellErrors.Clear();

            if (rsp?.Data == null || rsp.Data.Length == 0)
            {
                if (Host.Config.ShowErrorUnderLine)
                    Host.EditorSession.TextMarker.Clear();

                if (enableBlockingAlert)
                    return;

                SetProofAssistStatus(false);
                _toastService.ShowSuccess(SpellCheckPolicy.ForPage(fileName, Res.CurrentFilePassed));
                return;
            }

            var sortedEnum = rsp.Data
                .Where(ProofAssistItemIsEnabled)
                .OrderByDescending(item => item.BlockingAlert)
                .ThenBy(item => item.LineNumber);
            var sorted = sortedEnum.ToArray();
            // If every error was filtered out, the page is treated the same as one with no errors
            // at all.
            if (sorted.Length == 0)
            {
                if (Host.Config.ShowErrorUnderLine)
                {
                    Host.EditorSession.TextMarker.Clear();
                }
                if (enableBlockingAlert)
                {
                    return;
                }
                SetProofAssistStatus(false);
                _toastService.ShowSuccess(SpellCheckPolicy.ForPage(fileName, Res.CurrentFilePassed));
                return;
            }

            foreach (var item in sorted)
            {
                SpellErrors.Add(item);
            }

            if (Host.Config.ShowErrorUnderLine)
            {
                Host.EditorSession.TextMarker.CreateSquigglyUnderline(sorted);
            }

            // Because of the sort order, the first item is a blocking error whenever one exists.
            SelectSpellError = SpellErrors.First();
            // 检查是否有阻断性错误
            if (sorted.Any(e => e.BlockingAlert))
            {
                 if (enableBlockingAlert && showBaBlockingAlert)  // 阻断自动翻页
                {
                    // Answering Yes closes the panel. Answering No while auto paging is on clears
                    // CanGoNext, so the host does not move past this page.
                    var result = await MessageBox.ShowWarningAsync(Res.Tip, SpellCheckPolicy.ForPage(fileName, Res.SelectSpellErrorText), MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        SetProofAssistStatus(false);
                    }
                    else if (Host.AutoNext)
                    {
                        Host.CanGoNext = false;
                    }

                    return;
                }

                if (enableBlockingAlert && !showBaBlockingAlert)
                {
                    SetProofAssistStatus(true);
                    _toastService.ShowError(SpellCheckPolicy.ForPage(fileName, Res.BlockingErrorText));
                    return;
                }
            }

            if (!enableBlockingAlert)
            {
                SetProofAssistStatus(true);
                // 如果设置了自动翻页功能
                if (Host.AutoNext)
                {
                    // Auto paging is switched off before the prompt, so it stays off whatever the
                    // user answers.
                    Host.AutoNext = false;
                    var result =
                    await MessageBox.ShowWarningAsync(Res.Tip, SpellCheckPolicy.ForPage(fileName, Res.ClosePassPageTip), MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        SetProofAssistStatus(false);
                    }
                    return;
                }

                _toastService.ShowWarning(SpellCheckPolicy.ForPage(fileName, Res.PassedErrorTip));
            }
        }
        catch (Exception e)
        {
            // Any failure ends up here, whether from the request, the host or a prompt. The
            // exception's message is appended to ErrorQuestionText and shown as a toast.
            e.Error();
            _toastService.ShowSuccess(SpellCheckPolicy.ForPage(fileName, Res.ErrorQuestionText + e.Message));
        }
    }

    /// <summary>
    /// With no selection this picks the first item. At the first item the selection stays put, but
    /// the text is still re-highlighted.
    /// </summary>
    [RelayCommand]
    private void MoveSelectionUp()
    {
        if (SpellErrors.Count == 0)
        {
            return;
        }

        if (SelectSpellError is null)
        {
            SelectSpellError = SpellErrors[0];
            ClickSpellError(SelectSpellError);
            return;
        }
        
        var currentIndex = SpellErrors.IndexOf(SelectSpellError);
        if (currentIndex > 0)
        {
            SelectSpellError = SpellErrors[currentIndex - 1];
        }
        ClickSpellError(SelectSpellError);
    }

    /// <summary>
    /// This mirrors MoveSelectionUp: at the last item the selection stays and its text is
    /// highlighted again.
    /// </summary>
    [RelayCommand]
    private void MoveSelectionDown()
    {
        if (SpellErrors.Count == 0)
        {
            return;
        }

        if (SelectSpellError is null)
        {
            SelectSpellError = SpellErrors[0];
            ClickSpellError(SelectSpellError);
            return;
        }
        
        var currentIndex = SpellErrors.IndexOf(SelectSpellError);
        if (currentIndex < SpellErrors.Count - 1)
        {
            SelectSpellError = SpellErrors[currentIndex + 1];
        }
        ClickSpellError(SelectSpellError);
    }

    /// <summary>
    /// Checks only when the policy accepts the open file. The whole OCR document is wrapped in a
    /// result with code 200, serialized with the config's IdStr, and sent in non-blocking mode, so
    /// prompts and toasts are always shown.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ProofAssist(Window window)
    {
        if (_host?.Files.CurrentOpenFile is not null &&
            SpellCheckPolicy.ShouldRunSpellCheck(_host.Files.CurrentOpenFile, Host.Editor.OcrDocument))
        {
            await HandleSpellCheckResponseAsync(
                new OcrResult
                {
                    Code = 200,
                    Data = Host.Editor.OcrDocument,
                    Msg = Res.SuccessText
                }.ToJson(Host.Config.IdStr));
        }
    }

    [RelayCommand]
    private void ClickSpellErrorItem()
    {
        if (SelectSpellError is not null)
            ClickSpellError(SelectSpellError);
    }

    /// <summary>
    /// The navigator advances _selectedSkipIndex, and the list selection then follows that index.
    /// This needs an attached host.
    /// </summary>
    [RelayCommand]
    private void JumpToNextError()
    {
        if (SpellErrors.Count < 1)
        {
            return;
        }

        Host.EditorSession.ErrorNavigator.JumpToNextError(SpellErrors, ref _selectedSkipIndex);
        SelectSpellError = SpellErrors[_selectedSkipIndex];
    }

    /// <summary>
    /// Persists whatever EnableProofAssist value the config already holds, then confirms it with a
    /// toast. Disabling closes the panel, while enabling does not open it.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task EnableProofAssist(Window window)
    {
        if (_host is null)
        {
            return;
        }

        _configService.SaveConfig();
        _toastService.ShowSuccess(Host.Config.EnableProofAssist ? Res.ProofAssistStage1EnabledTip : Res.ProofAssistStage1SkippedTip);
        if (!Host.Config.EnableProofAssist)
        {
            SetProofAssistStatus(false);
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ToggleProofAssist(Window window)
    {
        if (_host is null)
        {
            return;
        }

        // The flag is flipped first so that EnableProofAssist saves and reports the new value.
        Host.Config.EnableProofAssist = !Host.Config.EnableProofAssist;
        await EnableProofAssist(window);
    }

    private void ClickSpellError(TibetSpellErrorRsp item)
    {
        if (_host is null)
        {
            return;
        }

        Host.Editor.SelectedWord = Host.Editor.OcrDocument.Words[item.LineNumber - 1];
        Host.Editor.SelectedWord.IsSelected = true;
        Host.EditorSession.DocumentAccessor.SelectTextWithCrossLine(item.LineNumber,
            item.PositionInLine, item.ErrorLength);
    }

    private bool ProofAssistItemIsEnabled(TibetSpellErrorRsp item) => Host.Config.SpellCheckTypeList
                                                                        .Contains((int)item.SpellingErrorType);
}

public static class SpellCheckPolicy
{
    /// <summary>
    /// Only OCR files qualify, and only when the document has words and non-whitespace text. A
    /// document made of nothing but the default placeholder word is skipped as well.
    /// </summary>
    public static bool ShouldRunSpellCheck(FileDataInfo file, OcrDocument document)
    {
        if (file is not
            {
                IsOcr: true
            })
        {
            return false;
        }

        if (document.Words.Count == 0)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(document.GetDocument()))
        {
            return false;
        }

        return document.Words.Count != 1 || document.Words[0].Words != Res.DefaultWordPlaceholder;
    }

    /// <summary>
    /// A blank file name returns the message unchanged. Otherwise the result is fileName +
    /// PagePrefixSuffix + message, for example "p1" followed by the suffix and then the message.
    /// </summary>
    public static string ForPage(string? fileName, string message) =>
        string.IsNullOrWhiteSpace(fileName) ? message : fileName + Res.PagePrefixSuffix + message;
}
