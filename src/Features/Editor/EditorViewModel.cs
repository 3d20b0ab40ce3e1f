/*
 * Keeps an OCR text document in step with an editor control, and derives the editor's read-only
 * state, lock dimming and grid placement around an image viewer. AttachHost must run before any
 * member that reads Host, while AttachImageViewer only adds image-viewer state. Changes from the
 * file pane, the open file, the config, the image viewer and the document come in through
 * PropertyChanged handlers, which re-raise the derived properties. Edits and caret moves flow into
 * the OcrDocument, whose modified flag is copied onto the open file and can schedule an auto-save.
 * Caret status text is shown at once the first time, then coalesced by a short timer.
 */
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Editing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.ImageViewer;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace Peltebex.ProofMate.Features.Editor;

public partial class EditorViewModel : ViewModelBase
{
    /// <summary>
    /// Default word for CreateDefaultOcrWord; when the word equals this text exactly, language
    /// detection is skipped and English is kept.
    /// </summary>
    public const string DefaultText = "请在此输入文字";
    private readonly IConfigService _configService;
    private readonly ProjectStorageFacade _projectStorage;
    private IEditorHost? _host;
    private ImageViewerViewModel? _imageViewer;
    /// <summary>
    /// Remembered so AttachHost can unsubscribe from the previous pane before switching.
    /// </summary>
    private FilePaneViewModel? _files;
    /// <summary>
    /// Remembered so the handler can be moved off the previously open file when another file opens.
    /// </summary>
    private FileDataInfo? _currentOpenFile;

    #region State

    [ObservableProperty]
    private OcrWord? _selectedWord;
    [ObservableProperty]
    private bool _showSpace;
    [ObservableProperty]
    private bool _caretManuallyMoved;
    [ObservableProperty]
    private int _currentLine;
    [ObservableProperty]
    private string _statusText = string.Empty;
    /// <summary>
    /// Latest formatted caret status waiting for the timer to flush it; only the last value of a
    /// burst is ever shown.
    /// </summary>
    private string? _pendingStatusText;
    private DispatcherTimer? _statusTextTimer;

    /// <summary>
    /// CharCount divided by CharsPerSecond, divided by 60, then rounded up to one decimal. For
    /// example, 3100 chars at 10 per second gives 310 / 60 = 5.166..., ceiling(51.66) / 10 = 5.2.
    /// </summary>
    [ObservableProperty]
    private decimal _estimatedProcessingTime;

    #endregion

    /// <summary>
    /// 图片上只框出选中行：换行时取消上一行的选中
    /// </summary>
    partial void OnSelectedWordChanged(OcrWord? oldValue, OcrWord? newValue)
    {
        // The old word is cleared before the new one is set, so only the current line stays framed
        // on the image.
        if (oldValue is not null) oldValue.IsSelected = false;
        if (newValue is not null) newValue.IsSelected = true;
    }

    /// <summary>
    /// Throws until AttachHost has run, so every property or command that goes through Host depends
    /// on that call.
    /// </summary>
    private IEditorHost Host => _host ?? throw new InvalidOperationException("Editor host is not attached.");

    public bool IsCurrentFileLocked => ImageLockPolicy.IsLocked(Host.Files.CurrentOpenFile);

    public bool IsCurrentFileUnlocked => !IsCurrentFileLocked;

    public bool IsCurrentFileEditable => IsCurrentFileUnlocked && (Host.Files.CurrentOpenFile?.IsOcr ?? false);

    /// <summary>
    /// Read-only when the file is locked, while the image viewer marks locations, or when there is
    /// no open file or it is not OCR. The != true test covers null as well as false.
    /// </summary>
    public bool IsEditorReadOnly => IsCurrentFileLocked || _imageViewer?.IsLocationMarkingMode == true || Host.Files.CurrentOpenFile?.IsOcr != true;

    public double EditorOpacity => IsCurrentFileLocked ? 0.72 : 1;

    /// <summary>
    /// The field starts as a new document, so the first unsubscribe in the setter never sees null.
    /// The constructor subscribes to that initial instance, because the initializer does not run
    /// the setter.
    /// </summary>
    public OcrDocument OcrDocument
    {
        get;
        set
        {
            // The handler moves from the old document to the new one; unsubscribing first also
            // avoids a double subscription if the same instance is assigned again. The setter then
            // refreshes the time estimate and the modified flag.
            field.PropertyChanged -= OcrDocument_PropertyChanged;
            SetProperty(ref field, value);
            field.PropertyChanged += OcrDocument_PropertyChanged;
            _ = CountTotalCharsAsync();
            SyncWordsOpenFileModificationFlag();
        }
    } = new();

    public AppConfig Config => _configService.Config;

    private bool IsImagePoppedOut => _imageViewer?.IsImagePoppedOut == true;

    /// <summary>
    /// Placement example: vertical layout, not popped out gives row 2, column 0, spans 1 and 1.
    /// Popped out with vertical layout gives row 0, column 0, row span 3, column span 1. Horizontal
    /// and not popped out gives row 0, column 2.
    /// </summary>
    public int EditorGridRow => !IsImagePoppedOut && Config.IsVerticalLayout ? 2 : 0;

    public int EditorGridColumn => !IsImagePoppedOut && !Config.IsVerticalLayout ? 2 : 0;

    public int EditorGridRowSpan => !IsImagePoppedOut || !Config.IsVerticalLayout ? 1 : 3;

    public int EditorGridColumnSpan => !IsImagePoppedOut || Config.IsVerticalLayout ? 1 : 3;

    /// <summary>
    /// Vertical layout stacks image and editor in rows with a 2-pixel splitter and a star-sized
    /// editor row. Horizontal layout zeroes those rows and uses the matching columns instead.
    /// </summary>
    public GridLength ImageTextSplitterRowHeight => Config.IsVerticalLayout ? new GridLength(2) : new GridLength(0);

    public GridLength EditorAreaRowHeight => Config.IsVerticalLayout ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

    public GridLength ImageTextSplitterColumnWidth => Config.IsVerticalLayout ? new GridLength(0) : new GridLength(2);

    public GridLength EditorAreaColumnWidth => Config.IsVerticalLayout ? new GridLength(0) : new GridLength(1, GridUnitType.Star);

    public bool ShowImageTextVerticalSplitter => Config.IsVerticalLayout && !IsImagePoppedOut;

    public bool ShowImageTextHorizontalSplitter => !Config.IsVerticalLayout && !IsImagePoppedOut;

    public int SpellPanelRowSpan => Config.IsVerticalLayout ? 3 : 1;

    /// <summary>
    /// Constant rows, still re-raised in RefreshEditorBindings with the other layout values.
    /// </summary>
    public int TreeSplitterGridRow => 3;

    public int TreeViewGridRow => 4;

    public EditorViewModel(IConfigService configService, ProjectStorageFacade projectStorage)
    {
        _configService = configService;
        _projectStorage = projectStorage;
        OcrDocument.PropertyChanged += OcrDocument_PropertyChanged;
    }

    public void AttachHost(IEditorHost host)
    {
        if (_files is not null)
        {
            _files.PropertyChanged -= Host_Files_PropertyChanged;
        }

        _host = host;
        _files = host.Files;
        // Removing before adding keeps a single subscription when the same pane or config is
        // attached again.
        _files.PropertyChanged -= Host_Files_PropertyChanged;
        _files.PropertyChanged += Host_Files_PropertyChanged;
        SyncCurrentOpenFileSubscription(host.Files.CurrentOpenFile);
        Config.PropertyChanged -= Config_PropertyChanged;
        Config.PropertyChanged += Config_PropertyChanged;
        SyncWordsOpenFileModificationFlag();
        NotifyEditorLockStateChanged();
    }

    private void NotifyEditorLockStateChanged()
    {
        OnPropertyChanged(nameof(IsCurrentFileLocked));
        OnPropertyChanged(nameof(IsCurrentFileUnlocked));
        OnPropertyChanged(nameof(IsCurrentFileEditable));
        OnPropertyChanged(nameof(IsEditorReadOnly));
        OnPropertyChanged(nameof(EditorOpacity));

        // A file that becomes locked forces the image viewer out of location-marking mode.
        if (IsCurrentFileLocked && _imageViewer?.IsLocationMarkingMode == true)
        {
            _imageViewer.ExitLocationMarkingMode(false);
        }

        // These commands' CanExecute reads the lock state, so they must be re-queried whenever it
        // changes.
        _imageViewer?.ToggleLocationMarkingModeCommand.NotifyCanExecuteChanged();
        CutMouseCommand.NotifyCanExecuteChanged();
        PasteMouseCommand.NotifyCanExecuteChanged();
    }

    private void Host_Files_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(FilePaneViewModel.CurrentOpenFile))
        {
            return;
        }

        SyncCurrentOpenFileSubscription(Host.Files.CurrentOpenFile);
        NotifyEditorLockStateChanged();
    }

    private void SyncCurrentOpenFileSubscription(FileDataInfo? file)
    {
        if (_currentOpenFile is not null)
        {
            _currentOpenFile.PropertyChanged -= CurrentOpenFile_PropertyChanged;
        }

        _currentOpenFile = file;

        if (_currentOpenFile is not null)
        {
            _currentOpenFile.PropertyChanged += CurrentOpenFile_PropertyChanged;
        }
    }

    private void CurrentOpenFile_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsLock and IsOcr feed the lock and read-only properties; other file changes are
        // ignored here.
        if (e.PropertyName is nameof(FileDataInfo.IsLock) or nameof(FileDataInfo.IsOcr))
        {
            NotifyEditorLockStateChanged();
        }
    }

    public void AttachImageViewer(ImageViewerViewModel imageViewer)
    {
        if (_imageViewer is not null)
        {
            _imageViewer.PropertyChanged -= ImageViewer_PropertyChanged;
        }

        _imageViewer = imageViewer;
        _imageViewer.PropertyChanged += ImageViewer_PropertyChanged;
    }

    private void ImageViewer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ImageViewerViewModel.IsImagePoppedOut))
        {
            RefreshEditorBindings();
        }
        else if (e.PropertyName == nameof(ImageViewerViewModel.IsLocationMarkingMode))
        {
            OnPropertyChanged(nameof(IsEditorReadOnly));
        }
    }

    private void Config_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppConfig.IsVerticalLayout))
        {
            RefreshEditorBindings();
        }
    }

    private void OcrDocument_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OcrDocument.IsModified))
        {
            SyncWordsOpenFileModificationFlag();
        }
        else if (e.PropertyName == nameof(OcrDocument.CharCount))
        {
            _ = CountTotalCharsAsync();
        }
        else if (e.PropertyName == nameof(OcrDocument.UnreadLines))
        {
            // Redraws the caret's line so read marks update when the set of unread lines changes.
            Host.EditorSession.DocumentAccessor.Redraw(CurrentLine);
        }
    }

    /// <summary>
    /// 计算当前 OCR 文档的字符总数，更新预计处理时间
    /// </summary>
    private async Task CountTotalCharsAsync()
    {
        // When not logged in, the user config is not fetched and the estimate is zero.
        if (!Config.IsLoggedIn)
        {
            EstimatedProcessingTime = 0;
            return;
        }

        try
        {
            var config = await _configService.GetUserConfigAsync();
            // Safe falls back to 0, and the > 0 guard avoids dividing by zero; in that case the
            // previous estimate is left as it was.
            if (config.Safe(c => c.CharsPerSecond, 0) > 0)
            {
                var totalLength = OcrDocument.CharCount;
                var secondsRequired = (decimal)totalLength / config.Safe(c => c.CharsPerSecond, 0) / 60;
                EstimatedProcessingTime = Math.Ceiling(secondsRequired * 10) / 10;
            }
        }
        catch (UnauthorizedAccessException)
        {
            EstimatedProcessingTime = 0;
        }
    }

    /// <summary>
    /// 同步打开文件的修改标签
    /// </summary>
    private void SyncWordsOpenFileModificationFlag()
    {
        // Also called from the OcrDocument setter, which can run before a host or open file
        // exists, so both cases simply return.
        if (_host == null) return;

        var currentFile = _host.Files.CurrentOpenFile;
        if (currentFile == null) return;

        var isModified = OcrDocument.IsModified;
        // Written only on a real change, so the file raises no redundant notification.
        if (currentFile.HasUnsavedEdits != isModified)
        {
            currentFile.HasUnsavedEdits = isModified;
        }
        // 有未保存修改时交给防抖自动保存，停顿后写入 .prf。
        if (isModified && currentFile.ImageId > 0 && _projectStorage.IsPrfProjectOpen)
        {
            _projectStorage.ScheduleAutoSave(currentFile.ImageId, OcrDocument, Config.UserName);
        }
    }

    private void RefreshEditorBindings()
    {
        OnPropertyChanged(nameof(EditorGridRow));
        OnPropertyChanged(nameof(EditorGridColumn));
        OnPropertyChanged(nameof(EditorGridRowSpan));
        OnPropertyChanged(nameof(EditorGridColumnSpan));
        OnPropertyChanged(nameof(ImageTextSplitterRowHeight));
        OnPropertyChanged(nameof(EditorAreaRowHeight));
        OnPropertyChanged(nameof(ImageTextSplitterColumnWidth));
        OnPropertyChanged(nameof(EditorAreaColumnWidth));
        OnPropertyChanged(nameof(ShowImageTextVerticalSplitter));
        OnPropertyChanged(nameof(ShowImageTextHorizontalSplitter));
        OnPropertyChanged(nameof(SpellPanelRowSpan));
        OnPropertyChanged(nameof(TreeSplitterGridRow));
        OnPropertyChanged(nameof(TreeViewGridRow));
    }

    /// <summary>
    /// 通知编辑器绑定重新读取 OCR 文档集合引用。
    /// </summary>
    public void NotifyOcrDocumentBindingsChanged()
    {
        // Raised for the same reference so bindings re-read collections held inside the current
        // document.
        OnPropertyChanged(nameof(OcrDocument));
    }

    /// <summary>
    /// 重置 OCR 文档状态，用于开始新的编辑流程
    /// </summary>
    public void ResetOcrDocument()
    {
        // Assigning through the setter moves the handlers and resyncs the flag; clearing
        // SelectedWord then unframes the old word.
        OcrDocument = new();
        SelectedWord = null;
    }

    public void UpdateCaretStatus(int line, int column, int selectionLength, int selectionStart, int selectionEnd)
    {
        var statusText = CaretStatusTextLogic.Format(line, column, selectionLength, selectionStart, selectionEnd);
        if (statusText == StatusText)
        {
            return;
        }

        // First status is shown at once; later changes within 50 ms are merged. For example, three
        // caret moves in quick succession produce one update carrying the third text.
        _pendingStatusText = statusText;
        if (string.IsNullOrEmpty(StatusText))
        {
            StatusText = statusText;
            return;
        }

        // Created lazily on first need and then reused.
        _statusTextTimer ??= new DispatcherTimer(
            TimeSpan.FromMilliseconds(50),
            DispatcherPriority.Background,
            OnStatusTextTimerTick);

        if (!_statusTextTimer.IsEnabled)
        {
            _statusTextTimer.Start();
        }
    }

    private void FlushPendingStatusText()
    {
        // Stopping makes the timer fire once per burst; the next UpdateCaretStatus starts it
        // again.
        _statusTextTimer?.Stop();

        if (_pendingStatusText is not null && _pendingStatusText != StatusText)
        {
            StatusText = _pendingStatusText;
        }
    }

    private void OnStatusTextTimerTick(object? sender, EventArgs e)
    {
        FlushPendingStatusText();
    }

    [RelayCommand]
    private void TextBoxSelected(OcrWord word)
    {
        SelectedWord = word;
        var index = OcrDocument.Words.IndexOf(word);
        Host.EditorSession.LineSelectionSync.SetLine(index + 1);
    }

    [RelayCommand]
    private void TextBoxUp()
    {
        // Up and down moves only happen while a word is selected.
        if (SelectedWord is null)
        {
            return;
        }

        Host.EditorSession.DocumentAccessor.MoveCaretUp();
    }

    [RelayCommand]
    private void TextBoxDown()
    {
        if (SelectedWord is null)
        {
            return;
        }

        Host.EditorSession.DocumentAccessor.MoveCaretDown();
    }

    [RelayCommand]
    private void ToggleShowSpace()
    {
        ShowSpace = !ShowSpace;
    }

    public IList<ICompletionData> GetCompletionData()
    {
        // Each quick-input entry becomes one completion item sharing the configured trigger
        // character.
        return Config.QuickInputEntries
            .Select(a => new QuickInputCompletionData(a.Content, a.Description, Convert.ToChar(Config.TriggerChar), a.Trigger))
            .Cast<ICompletionData>()
            .ToList();
    }

    [RelayCommand]
    private void CopyMouse(TextArea textArea)
    {
        ApplicationCommands.Copy.Execute(null, textArea);
    }

    /// <summary>
    /// Cut and paste are gated on an editable file; copy and select-all have no CanExecute.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditCurrentFile))]
    private void CutMouse(TextArea textArea)
    {
        ApplicationCommands.Cut.Execute(null, textArea);
    }

    [RelayCommand(CanExecute = nameof(CanEditCurrentFile))]
    private void PasteMouse(TextArea textArea)
    {
        ApplicationCommands.Paste.Execute(null, textArea);
    }

    [RelayCommand]
    private void SelectAllMouse(TextArea textArea)
    {
        // The text area argument is not used; selection goes through the document accessor.
        Host.EditorSession.DocumentAccessor.SelectAllMouse();
    }

    public void OnDocumentChanged(int offset, string insertedText, string removedText, IDocumentLineAccessor accessor)
    {
        // Read-only edits are ignored, so the OCR document stays unchanged.
        if (IsEditorReadOnly)
        {
            return;
        }

        OcrDocumentLineSync.ApplyChange(OcrDocument, offset, insertedText, removedText, accessor);
        SyncWordsOpenFileModificationFlag();
    }

    private bool CanEditCurrentFile() => IsCurrentFileEditable;

    public void OnPositionChanged(AvaloniaEditDocumentAccessor accessor)
    {
        CurrentLine = accessor.GetLine();
        if (CurrentLine <= OcrDocument.Words.Count)
        {
            SelectedWord = OcrDocument.Words[CurrentLine - 1];
            SelectedWord.CaretIndex = accessor.GetColumn();
            OcrDocument.MarkReadLine(CurrentLine - 1);
        }

        // Every caret position change is flagged as a manual move on the error navigator.
        Host.EditorSession.ErrorNavigator.CaretManuallyMoved = true;
    }

    #region 创建默认对象

    /// <summary>
    /// 创建默认的、空的 OcrWord 定位文字对象
    /// </summary>
    public OcrWord CreateDefaultOcrWord(string word = DefaultText, int number = 1)
    {
        var lang = LanguageType.English;
        // English unless a non-default word is detected as Chinese.
        if (word != DefaultText && word.GetLanguageType(LanguageTypeEnum.Chinese) == LanguageTypeEnum.Chinese)
        {
            lang = LanguageType.Chinese;
        }

        // A new word has a zero-size location at the origin, Miss status and zero probability, and
        // starts selected.
        return new OcrWord
        {
            Words = word,
            Number = number,
            LanguageType = lang,
            Probability = 0,

            Location = new WordLocation
            {
                Left = 0,
                Top = 0,
                Width = 0,
                Height = 0,
            },
            LocationStatus = LocationStatusEnum.Miss,
            IsSelected = true
        };
    }

    #endregion
}
