/*
 * Runs the page-by-page workflow of an OCR proofreading editor: opening a page image, running OCR
 * on it, moving between pages and saving the edited OCR text. All of it works through a host
 * supplied by AttachHost, which exposes the file pane, image view, editor, shell, config and
 * proof-assist parts, so AttachHost must run before any command. The open, OCR and save paths each
 * choose a storage route: with a project open and a positive ImageId, data goes through
 * ProjectStorageFacade; otherwise it is read from and written beside the image file on disk.
 * Saving sets the autoNext/canGoNext pair, which PromptSaveIfModifiedAsync and SaveAndNextAsync
 * read to decide whether to move on. Command availability is refreshed whenever the open file, the
 * selection, or the open file's OCR or lock state changes.
 */
using System.IO;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Bindings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Common;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Features.Dialogs;
using Peltebex.ProofMate.Configuration;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.ProofAssist;
using Peltebex.ProofMate.Language;
using Peltebex.ProofMate.Storage.Services;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Features.Document;

/// <summary>
/// 日志栏目：Workflow
/// 打开、OCR、页跳与保存/下一篇工作流绑定命令（含影像→OcrDocument 同步）。
/// </summary>
public partial class DocumentWorkflowViewModel : ViewModelBase
{
    private readonly IConfigService configService;
    private readonly IOcrEngine ocrEngine;
    private readonly IDialogService dialogService;
    private readonly ILogService logService;

    private readonly IServiceProvider serviceProvider;
    private readonly IToastService toastService;
    private readonly ProjectStorageFacade projectStorage;

    /// <summary>
    /// Null until AttachHost runs. The Host property throws rather than return null, so every
    /// command reached before attachment fails with InvalidOperationException.
    /// </summary>
    private IDocumentWorkflowHost? host;

    /// <summary>
    /// The file whose PropertyChanged this object is subscribed to. It is kept so the handler can
    /// be removed when the open file changes, which leaves at most one file subscription alive.
    /// </summary>
    private FileDataInfo? currentFile;

    public DocumentWorkflowViewModel(
        IConfigService configService,
        IOcrEngine ocrEngine,
        IDialogService dialogService,
        ILogService logService,
        IServiceProvider serviceProvider,
        IToastService toastService,
        ProjectStorageFacade projectStorage)
    {
        this.configService = configService;
        this.ocrEngine = ocrEngine;
        this.dialogService = dialogService;
        this.logService = logService;
        this.serviceProvider = serviceProvider;
        this.toastService = toastService;
        this.projectStorage = projectStorage;
        // Starts true, so a save that raises no blocking question lets navigation continue.
        // SaveAsync clears it only when autoNext is set and the user answers Yes to a time or
        // unviewed-row question.
        this.canGoNext = true;
    }

    /// <summary>
    /// Every command, predicate and handler reads the host through this property.
    /// </summary>
    private IDocumentWorkflowHost Host =>
        this.host ?? throw new InvalidOperationException("DocumentWorkflowViewModel host is not attached.");

    /// <summary>
    /// Marks a save that is part of a save-then-move action. SaveAsync clears CanGoNext on a Yes
    /// answer only while this is true, and OpenFileAsync sets it to false before the open-time
    /// spell check.
    /// </summary>
    public bool AutoNext
    {
        get => this.autoNext;
        set => this.autoNext = value;
    }

    private bool autoNext;

    /// <summary>
    /// Read by CanContinueToNext. The callers that decline to move set it back to true, so one
    /// refusal blocks only one move.
    /// </summary>
    public bool CanGoNext
    {
        get => this.canGoNext;
        set => this.canGoNext = value;
    }

    private bool canGoNext;

    /// <summary>
    /// Unsubscribes from the previous host's file pane and drops the old file subscription before
    /// subscribing to the new pane. It then adopts the new pane's current open file at once, so a
    /// host that already has a file open is tracked without waiting for a change event.
    /// </summary>
    public void AttachHost(IDocumentWorkflowHost host)
    {
        if (this.host is not null)
        {
            this.host.Files.PropertyChanged -= this.OnFilesPropertyChanged;
        }

        this.DetachCurrentFile();
        this.host = host;
        host.Files.PropertyChanged += this.OnFilesPropertyChanged;
        this.OnCurrentOpenFileChanged(host.Files.CurrentOpenFile);
        this.RaiseWorkflowCommandsCanExecuteChanged();
    }

    private void OnFilesPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // SelectedFile matters because CanMoveToNextFile prefers it over CurrentOpenFile. The
        // tracked file is still taken from CurrentOpenFile in both cases.
        if (args.PropertyName is nameof(FilePaneViewModel.CurrentOpenFile) or nameof(FilePaneViewModel.SelectedFile))
        {
            this.OnCurrentOpenFileChanged(this.Host.Files.CurrentOpenFile);
            this.RaiseWorkflowCommandsCanExecuteChanged();
        }
    }

    /// <summary>
    /// Detaches first, so setting the same file again never adds a second handler. A null file
    /// leaves nothing subscribed.
    /// </summary>
    private void OnCurrentOpenFileChanged(FileDataInfo? file)
    {
        this.DetachCurrentFile();
        this.currentFile = file;

        if (this.currentFile is not null)
        {
            this.currentFile.PropertyChanged += this.OnCurrentFilePropertyChanged;
        }
    }

    private void DetachCurrentFile()
    {
        if (this.currentFile is not null)
        {
            this.currentFile.PropertyChanged -= this.OnCurrentFilePropertyChanged;
            this.currentFile = null;
        }
    }

    private void OnCurrentFilePropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // IsOcr and IsLock are the file properties that the OCR and save CanExecute predicates
        // depend on.
        if (args.PropertyName is nameof(FileDataInfo.IsOcr) or nameof(FileDataInfo.IsLock))
        {
            this.RaiseWorkflowCommandsCanExecuteChanged();
        }
    }

    private bool CanRunOcrOnCurrentFile()
    {
        // OCR is allowed on an open file whether or not it already has OCR data. A new result
        // replaces the editor document.
        return this.Host.Files.CurrentOpenFile is not null &&
               ImageLockPolicy.CanPerform(ImageLockOperation.Save, this.Host.Files.CurrentOpenFile);
    }

    private bool CanSaveCurrentFile()
    {
        var current = this.Host.Files.CurrentOpenFile;

        // Saving also requires IsOcr, so a page that has never been recognized cannot be saved.
        return current is not null &&
               current.IsOcr &&
               ImageLockPolicy.CanPerform(ImageLockOperation.Save, current);
    }

    /// <summary>
    /// Computed and exposed for binding. RaiseWorkflowCommandsCanExecuteChanged raises its change
    /// notification alongside the command refreshes.
    /// </summary>
    public bool IsSaveAndGoNextEnabled => CanSaveCurrentAndGoNext();

    private bool CanSaveCurrentAndGoNext()
    {
        return this.CanSaveCurrentFile() && this.CanMoveToNextFile();
    }

    private bool CanMoveToNextFile()
    {
        // The selection is checked before the open file because page moves change SelectedFile. A
        // file that is not found in FileList (IndexOf returns -1) disables the move.
        var currentFile = this.Host.Files.SelectedFile ?? this.Host.Files.CurrentOpenFile;
        if (currentFile is null || this.Host.Files.FileList.Count == 0)
        {
            return false;
        }

        var currentIndex = this.Host.Files.FileList.IndexOf(currentFile);
        if (currentIndex < 0)
        {
            return false;
        }

        return EditableFileNavigator.FindNextEditableIndex(this.Host.Files.FileList, currentIndex, true) is not null;
    }

    /// <summary>
    /// The generated commands do not re-evaluate their predicates on their own, so every change
    /// that can affect them calls this.
    /// </summary>
    private void RaiseWorkflowCommandsCanExecuteChanged()
    {
        this.OcrCommand.NotifyCanExecuteChanged();
        this.SaveCommand.NotifyCanExecuteChanged();
        this.SaveAndNextCommand.NotifyCanExecuteChanged();
        this.OnPropertyChanged(nameof(this.IsSaveAndGoNextEnabled));
    }

    [RelayCommand]
    private async Task OpenImageAsync()
    {
        // With no unsaved edits the prompt is skipped. With unsaved edits the open runs only
        // through the prompt's save or discard flow.
        if (this.Host.Editor.OcrDocument.IsModified)
        {
            await this.PromptSaveIfModifiedAsync(async () => await this.OpenFileAsync());
        }
        else
        {
            await this.OpenFileAsync();
        }
    }

    /// <summary>
    /// AllowConcurrentExecutions = false keeps a second OCR request from starting while one is
    /// still in flight.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunOcrOnCurrentFile), AllowConcurrentExecutions = false)]
    private async Task OcrAsync()
    {
        if (this.Host.Files.CurrentOpenFile is not null)
        {
            // The lock is checked again here, so a file locked after the last CanExecute refresh
            // gets a warning instead of OCR.
            if (ImageLockPolicy.IsLocked(this.Host.Files.CurrentOpenFile))
            {
                this.toastService.ShowWarning(AppText.Document.ImageLockedOperationBlockedMessage, showClose: true);
                return;
            }

            this.toastService.ShowInfo(AppText.Document.OcrRecognizingMessage, showClose: true);
            // IsBusy is set before any I/O and cleared in finally, so a failed read or OCR call
            // still releases the busy state.
            this.Host.Image.IsBusy = true;
            try
            {
                var file = this.Host.Files.CurrentOpenFile;
                Stream imageStream;
                // A project-stored image is read into memory. A null byte result becomes
                // FileNotFoundException and is shown by the catch below as an error toast.
                if (file.ImageId > 0 && this.projectStorage.IsPrfProjectOpen)
                {
                    var bytes = await this.projectStorage.GetImageBytesAsync(file.ImageId)
                                ?? throw new FileNotFoundException(AppText.Document.ImageFileNotExist);
                    imageStream = new MemoryStream(bytes);
                }
                else
                {
                    imageStream = File.OpenRead(file.FilePath);
                }

                // Disposes either the MemoryStream or the file stream once recognition returns,
                // including when it throws.
                await using var stream = imageStream;
                var result = await this.ocrEngine.RecognizeFileAsync(stream, file.FileName, this.Host.Config.Token);
                // A success flag with an empty payload is treated as a failure, and the warning
                // includes result.Error.
                if (result.IsSuccess && !string.IsNullOrEmpty(result.EncryptedPayload))
                {
                    this.toastService.ShowSuccess(AppText.Document.OcrResultParsedMessage, showClose: true);

                    if (file.ImageId > 0 && this.projectStorage.IsPrfProjectOpen)
                    {
                        // Storage merges the payload and returns the resulting document, which is
                        // shown with its first word selected. IsOcr is then persisted through
                        // SaveWorkflowAsync.
                        var merged = await this.projectStorage
                            .SaveOcrApiResultAsync(file.ImageId, result.EncryptedPayload);
                        this.ApplyOcrDocument(merged, updateSelectedWordToFirst: true);
                        file.IsOcr = true;
                        await this.projectStorage.SaveWorkflowAsync(file);
                    }
                    else
                    {
                        // On the disk route the raw payload is written beside the image, with the
                        // image's extension replaced by FileExtensions.OcrJson. The payload is
                        // then decoded with the user's IdStr for display.
                        await File.WriteAllTextAsync(
                            Path.ChangeExtension(file.FilePath, FileExtensions.OcrJson),
                            result.EncryptedPayload);
                        // Set before the file list is serialized below, so the saved list records
                        // the page as recognized.
                        file.IsOcr = true;

                        var ocrResult = JsonHelper.ResolveResult<OcrResult>(result.EncryptedPayload, this.Host.Config.IdStr);
                        this.ApplyOcrDocument(ocrResult.Data, updateSelectedWordToFirst: true);

                        // The file list is written as Constants.FilesSave in the image's folder.
                        // This step is skipped when FilePath yields no directory name.
                        var fileListPath = Path.GetDirectoryName(file.FilePath);
                        if (!string.IsNullOrEmpty(fileListPath))
                        {
                            await File.WriteAllTextAsync(
                                Path.Combine(fileListPath, Constants.FilesSave),
                                JsonSerializer.Serialize(this.Host.Files.FileList));
                        }
                    }

                    // Runs after either storage route succeeds.
                    this.Host.Editor.OcrDocument.SetOcrFlag();
                }
                else
                {
                    this.toastService.ShowWarning(
                        $"{AppText.Document.OcrRecognitionFailedPrefixPrompt}{result.Error}{AppText.Document.OcrFallbackErrorPrompt}",
                        showClose: true);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a missing image, ends the OCR run with a logged error
                // and an error toast. The finally block still clears IsBusy.
                AvaloniaLogExt.Error(ex);
                this.toastService.ShowError(ex.Message, showClose: true);
            }
            finally
            {
                this.Host.Image.IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Each step depends on the one before it. The user context is set before the reset and open so
    /// storage calls carry this user. Review mode is decided after the project opens because
    /// IsReviewModeAsync queries it. The log service starts only once IsReviewMode is known. Any
    /// exception skips the remaining steps and shows a three-second error toast.
    /// </summary>
    public async Task OpenDataFolder()
    {
        // Marks the elapsed time of each stage. It is disposed in finally, so a failed open still
        // ends the timing.
        var st = StageTimer.Start($"OpenStorageDir:{this.Host.Files.CurrentFolderPath}");

        try
        {
            this.projectStorage.SetUserContext(this.Host.Config.IdStr, this.Host.Config.UserName);
            await this.Host.ResetAllStatesAsync();
            st.Mark("AllStates.Reset");

            await this.Host.OpenStorageProjectAsync(this.Host.Files.CurrentFolderPath);
            st.Mark("VM.Files.OpenStorageProject");

            // A review flag in the stored project forces review mode on. Otherwise the shell
            // decides.
            var isReview = await this.projectStorage.IsReviewModeAsync();
            if (isReview)
            {
                this.Host.Shell.SetReviewMode(true);
            }
            else
            {
                this.Host.Shell.CheckReviewMode();
            }
            st.Mark("VM.Shell.CheckReviewMode");

            this.logService.Initialize(this.Host.Files.CurrentFolderPath, this.Host.Shell.IsReviewMode);
            this.logService.LogTime(this.Host.Files.CurrentFolderPath);
            st.Mark("VM.LogService.Initialize");

            // Reached only if every earlier step succeeded, so a folder that fails to open is not
            // added to the recent list.
            this.configService.AddRecentFolder(this.Host.Files.CurrentFolderPath);

            this.Host.Files.IsPaneOpen = false;
            this.Host.Files.SetPanelStatus();
            st.Mark("VM.Files.SetPanelStatus");

            await this.OpenLastOpenedFileAsync();
            st.Mark("VM.AutoOpenFile");
        }
        catch (Exception ex)
        {
            AvaloniaLogExt.Error($"初始化VM失败{ex.Message}");
            this.toastService.ShowError($"{AppText.Document.ErrorHandlingPrefix}{ex.Message}", TimeSpan.FromSeconds(3), showClose: true);
        }
        finally
        {
            st.Dispose();
        }
    }

    /// <summary>
    /// Outside a project lastImageBizId stays null and the selector works from the list alone. A
    /// null selection leaves no file opened.
    /// </summary>
    private async Task OpenLastOpenedFileAsync()
    {
        long? lastImageBizId = null;
        if (this.projectStorage.IsPrfProjectOpen)
        {
            lastImageBizId = await this.projectStorage.GetLastOpenedImageBizIdAsync();
        }

        var lastFile = LastOpenedFileSelector.Select(this.Host.Files.FileList, lastImageBizId);
        if (lastFile is null)
        {
            return;
        }

        // OpenFileAsync opens SelectedFile, so the selection must be set before the call.
        this.Host.Files.SelectedFile = lastFile;
        await this.OpenFileAsync();
    }

    /// <summary>
    /// 自动打开文件（选择第一个已OCR的文件）
    /// </summary>
    /// <returns>是否成功打开文件</returns>
    public async Task<bool> AutoOpenFileAfterOcrAsync()
    {
        // Works only with a project open. It reloads the file list from storage and opens the
        // first recognized page.
        if (!this.projectStorage.IsPrfProjectOpen)
        {
            return false;
        }

        var files = await this.projectStorage.LoadFileListAsync();
        if (files.Count == 0)
        {
            return false;
        }

        // FileList is refilled in place rather than replaced, so the same collection object stays
        // on the pane.
        this.Host.Files.FileList.Clear();
        foreach (var file in files)
        {
            this.Host.Files.FileList.Add(file);
        }

        // Picks the first IsOcr file in list order. If there is none, the list has still been
        // replaced and false is returned.
        var firstFile = this.Host.Files.FileList.FirstOrDefault(item => item.IsOcr);
        if (firstFile is null)
        {
            return false;
        }

        this.Host.Files.SelectedFile = firstFile;
        await this.OpenFileAsync();
        // Reports whether a file is open once OpenFileAsync has finished.
        return this.Host.Files.CurrentOpenFile is not null;
    }

    /// <summary>
    /// Opens the selected file: it shows the image, resets the view, loads OCR data, records the
    /// page as last opened, runs the open-time spell check and offers the paragraph dialog. With
    /// reopen false, an editor that already holds words is left as it is. The early returns for
    /// that case, a missing disk file and a page without OCR skip the final FileLoaded call. A null
    /// selection and a caught exception still reach it.
    /// </summary>
    public async Task OpenFileAsync(bool reopen = true)
    {
        // Location marking is exited even when the method returns early.
        this.Host.Image.ExitLocationMarkingMode(false);
        if (!reopen && this.Host.Editor.OcrDocument.Words.Count > 0)
        {
            return;
        }

        var file = this.Host.Files.SelectedFile;
        var isPrfProjectOpen = this.projectStorage.IsPrfProjectOpen;
        AvaloniaLogExt.Info($"{AppText.Document.OpenFileLogPrefix}{FileOpenDiagnostics.Describe(file, isPrfProjectOpen)}{AppText.Document.OpenFileReopenLogPart}{reopen}");

        try
        {
            if (file is not null)
            {
                var fromStorage = file.ImageId > 0 && isPrfProjectOpen;
                // Disk files must exist. A missing file is logged and leaves the image, editor and
                // current file unchanged.
                if (!fromStorage && !File.Exists(file.FilePath))
                {
                    AvaloniaLogExt.Warn($"{AppText.Document.OpenFileMissingLogPrefix}{FileOpenDiagnostics.Describe(file, isPrfProjectOpen)}");
                    return;
                }

                this.Host.Shell.RefreshTitle();

                // Storage may return null. That is logged but still assigned below, which clears
                // the displayed image.
                Bitmap? bitmap = fromStorage
                    ? await this.projectStorage.LoadFullImageAsync(file.ImageId)
                    : new Bitmap(file.FilePath);
                if (bitmap is null)
                {
                    AvaloniaLogExt.Warn($"{AppText.Document.OpenFileImageEmptyLogPrefix}{FileOpenDiagnostics.Describe(file, isPrfProjectOpen)}");
                }

                this.Host.Image.GetImg = bitmap;
                // Setting CurrentOpenFile raises the pane's change event, which retracks the file
                // and refreshes the commands before the OCR data loads.
                this.Host.Files.CurrentOpenFile = file;
                // Each opened page starts at zoom 1 with no pan offset.
                this.Host.Image.ZoomFactor = 1d;
                this.Host.Image.TranslateX = 0d;
                this.Host.Image.TranslateY = 0d;

                // A page without OCR gets an empty editor, a warning and the same bookkeeping as a
                // normal open, with proof assist turned off.
                if (!file.IsOcr)
                {
                    this.ResetEditorState();
                    this.toastService.ShowWarning(AppText.Document.FileNotOcrMessage, showClose: true);
                    await this.SaveLastOpenedImageAsync(file);
                    this.logService.LogTime(ActionEnum.OpenFile, file);
                    this.Host.ProofAssist.SetProofAssistStatus(false);
                    return;
                }

                // Passes false so ApplyOcrDocument does not select the first word. The
                // FileLoaded(true) call at the end does that after the paragraph dialog.
                await this.LoadOcrDataAsync(file.FilePath, false);
                await this.SaveLastOpenedImageAsync(file);
                this.logService.LogTime(ActionEnum.OpenFile, file);
                this.Host.Files.CurrentOpenFile = file;
                this.Host.ProofAssist.SetProofAssistStatus(false);

                var configOpen = this.Host.Config;
                // The open-time check needs EnableProofAssist, OpenCheck and the policy's
                // approval. autoNext is cleared first, so a later plain Save does not clear
                // CanGoNext. The document is wrapped as a code-200 OcrResult encoded with IdStr,
                // the same shape a save produces.
                if (configOpen?.EnableProofAssist == true
                    && configOpen.OpenCheck
                    && SpellCheckPolicy.ShouldRunSpellCheck(file, this.Host.Editor.OcrDocument))
                {
                    this.autoNext = false;
                    await this.Host.ProofAssist.HandleSpellCheckResponseAsync(
                        JsonHelper.ResolveResult(
                            new OcrResult
                                {
                                    Code = 200,
                                    Data = this.Host.Editor.OcrDocument,
                                    Msg = AppText.Document.OcrEmpty
                                },
                            this.Host.Config.IdStr),
                        false);
                }

                // Shown only when paragraph checking is on and the loaded document fails its
                // paragraph count check.
                await this.ShowParagraphInitDialogAsync();
            }
        }
        catch (Exception ex)
        {
            // The failure is logged with the file diagnostics and shown in a message box.
            // Execution then continues to FileLoaded.
            AvaloniaLogExt.Error($"{AppText.Document.OpenFileFailedLogPrefix}{FileOpenDiagnostics.Describe(file, isPrfProjectOpen)}{AppText.Document.OpenFileErrorLogPart}{ex}");
            await MessageBox.ShowErrorHostAsync(AppText.Document.OpenFileFailedTitle, ex.Message, MessageBoxButton.OK);
        }

        this.FileLoaded(true);
    }

    /// <summary>
    /// Used for pages without OCR data. At its call site CurrentOpenFile is already the new file,
    /// so its unsaved-edit state is the one cleared.
    /// </summary>
    private void ResetEditorState()
    {
        this.Host.Editor.ResetOcrDocument();
        this.Host.Editor.OcrDocument.IsModified = false;
        this.Host.Files.CurrentOpenFile?.ClearUnsavedEdits();
    }

    private async Task LoadOcrDataAsync(string path, bool updateSelectedWordToFirst = true)
    {
        // A null document is only logged. ApplyOcrDocument then substitutes a one-word
        // placeholder.
        var document = await this.Host.GetOcrDataAsync(path);
        if (document is null)
        {
            AvaloniaLogExt.Warn(
                $"{AppText.Document.OcrDataEmptyLogPrefix}{FileOpenDiagnostics.Describe(this.Host.Files.SelectedFile, this.projectStorage.IsPrfProjectOpen)}{AppText.Document.OcrDataPathLogPart}{path}");
        }

        this.ApplyOcrDocument(document, updateSelectedWordToFirst);
    }

    /// <summary>
    /// Guarantees the editor ends with at least one word. A null document becomes a new document
    /// holding one default word, and a document with zero words gets one default word added. The
    /// outgoing document is cleared first, and the new one starts unmodified.
    /// </summary>
    private void ApplyOcrDocument(OcrDocument? document, bool updateSelectedWordToFirst = true)
    {
        this.Host.Editor.OcrDocument.Clear();
        var newDocument = document ?? new OcrDocument
        {
            Words = new ObservableCollection<OcrWord>
            {
                this.Host.Editor.CreateDefaultOcrWord(AppText.Document.DefaultWordText, 1)
            }
        };

        this.Host.Editor.OcrDocument = newDocument;
        if (!this.Host.Editor.OcrDocument.Words.Any())
        {
            this.Host.Editor.OcrDocument.Words.Add(this.Host.Editor.CreateDefaultOcrWord(AppText.Document.DefaultWordText, 1));
        }

        // A freshly applied document counts as saved, so the unsaved-changes prompt does not fire
        // for it.
        this.Host.Editor.OcrDocument.IsModified = false;
        this.Host.Files.CurrentOpenFile?.ClearUnsavedEdits();
        this.FileLoaded(updateSelectedWordToFirst);
    }

    /// <summary>
    /// If the user answers Yes, the action runs only when the save went through, left CanGoNext set
    /// and no blocking spell-check panel is open. If the user answers No, the unsaved edits are discarded
    /// and the action runs anyway.
    /// </summary>
    private async Task PromptSaveIfModifiedAsync(Func<Task> action)
    {
        // An unmodified document runs the action directly with no prompt.
        if (!this.Host.Editor.OcrDocument.IsModified)
        {
            await action();
            return;
        }

        var result = await MessageBox.ShowQuestionHostAsync(
            AppText.Document.UnsavedChangesTitle,
            AppText.Document.UnsavedChangesMessage,
            MessageBoxButton.YesNo);

        if (result is MessageBoxResult.Yes)
        {
            // Setting autoNext lets a Yes to SaveAsync's time or row questions clear canGoNext and
            // stop the pending action.
            this.autoNext = true;
            await this.SaveAsync();

            if (this.CanContinueToNext())
            {
                await action();
            }
            else
            {
                // Restored so the refusal affects only this one action. autoNext stays true.
                this.canGoNext = true;
            }
        }
        else
        {
            // The draft autosave may already have written the edits, so the stored page goes back
            // to its last saved text.
            if (this.Host.Files.CurrentOpenFile is { ImageId: > 0 } file && this.projectStorage.IsPrfProjectOpen)
            {
                await this.projectStorage.DiscardUnsavedChangesAsync(file.ImageId);
            }

            this.Host.Files.CurrentOpenFile?.ClearUnsavedEdits();
            await action();
        }
    }

    /// <summary>
    /// Continuing is allowed unless the save was refused and left the edits unsaved, a save warning
    /// cleared CanGoNext, or save-time spell checking is on and left the proof assist panel open
    /// with a width above zero.
    /// </summary>
    private bool CanContinueToNext()
    {
        // An IsModified flag that is still set means the save did not complete, for example
        // because of the lock or the paragraph check returns in SaveAsync.
        if (!this.canGoNext || this.Host.Editor.OcrDocument.IsModified)
        {
            return false;
        }

        // With SaveCheck off, an open proof assist panel does not block continuing.
        if (!this.Host.Config.SaveCheck)
        {
            return true;
        }

        if (!this.IsProofAssistPanelOpen())
        {
            return true;
        }

        return false;
    }

    private bool IsProofAssistPanelOpen()
    {
        // Any positive width of the right column counts as the panel being open.
        return this.Host.ProofAssist.RightColumnWidth.Value > 0d;
    }

    private Task SaveLastOpenedImageAsync(FileDataInfo? file)
    {
        // Recorded only inside a project and only for a file with both a positive ImageId and a
        // positive ImageBizId. Otherwise a completed task is returned.
        if (!this.projectStorage.IsPrfProjectOpen || file is null || file.ImageId <= 0 || file.ImageBizId <= 0L)
        {
            return Task.CompletedTask;
        }

        return this.projectStorage.SaveLastOpenedImageBizIdAsync(file.ImageBizId);
    }

    [RelayCommand]
    private void FileLoaded(bool updateSelectedWordToFirst = true)
    {
        // Also bound as a command. With false, or with an empty word list, the current selection
        // and focus are left alone.
        if (!updateSelectedWordToFirst)
        {
            return;
        }

        if (this.Host.Editor.OcrDocument.Words.Count < 1)
        {
            return;
        }

        // Both the editor's SelectedWord and the word's own IsSelected flag are set before the
        // editor takes focus.
        this.Host.Editor.SelectedWord = this.Host.Editor.OcrDocument.Words[0];
        this.Host.Editor.SelectedWord.IsSelected = true;

        this.Host.EditorSession.DocumentAccessor.DefaultFocus();
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        await this.PromptSaveIfModifiedAsync(async () =>
        {
            // The selected page's timer is flushed with false before the selection moves. Without
            // wrap-around, having no editable page before this one means nothing moves and nothing
            // reopens.
            this.Host.Files.SelectedFile?.FlushTime(this.Host.Shell.IsReviewMode, false);

            if (this.MoveSelectedFileToEditableNeighborAsync(-1))
            {
                await this.OpenFileAsync();
            }
        });
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task NextPageAsync(Window? window)
    {
        await this.PromptSaveIfModifiedAsync(async () =>
        {
            // Same as the previous-page flow in the forward direction, without wrap-around.
            // Concurrent runs are blocked, so repeated triggers do not stack moves.
            this.Host.Files.SelectedFile?.FlushTime(this.Host.Shell.IsReviewMode, false);

            if (this.MoveSelectedFileToEditableNeighborAsync(1))
            {
                await this.OpenFileAsync();
            }
        });
    }

    /// <summary>
    /// Changes only SelectedFile and leaves opening to the caller. Returns false when nothing is
    /// selected, the list is empty, the selection is not in the list, or the navigator finds no
    /// editable neighbour. For example, a selection at index 2 for which the navigator returns 5
    /// becomes FileList[5], and the method returns true.
    /// </summary>
    private bool MoveSelectedFileToEditableNeighborAsync(int direction, bool wrapAround = false)
    {
        if (this.Host.Files.SelectedFile is null || this.Host.Files.FileList.Count == 0)
        {
            return false;
        }

        var currentIndex = this.Host.Files.FileList.IndexOf(this.Host.Files.SelectedFile);
        if (currentIndex < 0)
        {
            return false;
        }

        var nextIndex = EditableFileNavigator.FindAdjacentEditableIndex(
            this.Host.Files.FileList,
            currentIndex,
            direction,
            wrapAround);
        if (nextIndex is null)
        {
            return false;
        }

        this.Host.Files.SelectedFile = this.Host.Files.FileList[nextIndex.Value];
        return true;
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ShowParagraphInitDialogAsync()
    {
        if (this.Host.Files.CurrentOpenFile is null)
        {
            return;
        }
        // Requires an open file, PfmParagraph enabled in the user config, and a failed paragraph
        // count check. Otherwise the dialog is not shown.
        if (!UserConfigExtensions.Safe(this.configService.UserConfig, x => x.PfmParagraph) || this.Host.Editor.OcrDocument.PassParagraphCount())
        {
            return;
        }

        // The dialog view model is resolved for each call and filled with the actual and the
        // stored paragraph counts.
        var dialog = this.serviceProvider.GetRequiredService<ParagraphInitDialogViewModel>();
        dialog.CheckedParagraphCount = this.Host.Editor.OcrDocument.ActualParagraphCount;
        dialog.ParagraphCount = this.Host.Editor.OcrDocument.ParagraphCount;

        var ok = await this.dialogService.ShowDialogAsync<ParagraphInitDialogViewModel, bool>(dialog);

        // Only a true result writes the edited count back. A cancelled dialog leaves
        // ParagraphCount unchanged.
        if (ok)
        {
            this.Host.Editor.OcrDocument.ParagraphCount = dialog.ParagraphCount;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveAndGoNext))]
    private async Task SaveAndNextAsync(Window? window)
    {
        // Unlike the page commands this saves without asking, then moves forward with wrap-around.
        this.autoNext = true;

        await this.SaveAsync();

        // A refused move restores canGoNext so the next attempt starts clear.
        if (!this.CanContinueToNext())
        {
            this.canGoNext = true;
            return;
        }

        if (this.MoveSelectedFileToEditableNeighborAsync(1, true))
        {
            await this.OpenFileAsync();
        }
    }

    /// <summary>
    /// Takes the command's parameter type, which the generated command passes to its CanExecute
    /// predicate.
    /// </summary>
    private bool CanSaveAndGoNext(Window? window)
    {
        return this.CanSaveCurrentAndGoNext();
    }

    /// <summary>
    /// Order: lock check, paragraph gate, time checks, unviewed-row checks, then the write and the
    /// spell check, then the success toast. Only the lock and the paragraph gate stop the save. The
    /// other warnings and questions let it continue, and a Yes answer during a save-and-move clears
    /// CanGoNext. Exceptions are not caught here and reach the caller.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveCurrentFile), AllowConcurrentExecutions = false)]
    public async Task SaveAsync()
    {
        if (this.Host.Files.CurrentOpenFile is not null)
        {
            if (ImageLockPolicy.IsLocked(this.Host.Files.CurrentOpenFile))
            {
                this.toastService.ShowWarning(AppText.Document.ImageLockedSaveBlockedMessage, showClose: true);
                return;
            }

            // The user config is fetched again on each save, so option changes take effect on the
            // next save.
            var configSafe = await this.configService.GetUserConfigAsync();
            // The save is refused whenever paragraph checking is on and the marked paragraphs
            // differ from the paragraph count; the paragraph dialog is offered instead.
            if (UserConfigExtensions.Safe(configSafe, x => x.PfmParagraph) && !this.Host.Editor.OcrDocument.PassParagraphCount())
            {
                this.toastService.ShowWarning(AppText.Document.PleaseCheckParagraphCountMessage, showClose: true);
                await this.ShowParagraphInitDialogAsync();
                return;
            }

            // The timer is flushed with true before IsTimePassed compares the spent time against
            // the editor's EstimatedProcessingTime.
            this.Host.Files.CurrentOpenFile.FlushTime(this.Host.Shell.IsReviewMode, true);
            var passTime = this.Host.Files.CurrentOpenFile.IsTimePassed(this.Host.Editor.EstimatedProcessingTime, this.Host.Shell.IsReviewMode);

            // 校对过时提示
            if (!this.Host.Shell.IsReviewMode &&
                UserConfigExtensions.Safe(configSafe, x => x.PfmProcessTime) &&
                !UserConfigExtensions.Safe(configSafe, x => x.PfmProcessTimeBa) &&
                !passTime)
            {
                this.toastService.ShowWarning(AppText.Document.ProofreadTooShortMessage, showClose: true);
            }

            // PfmProcessTimeBa turns the toast above into a question. For example, in proofreading
            // mode with PfmProcessTime on, PfmProcessTimeBa off and too little time, only a toast
            // appears. With PfmProcessTimeBa on, the question appears, and Yes during a
            // save-and-move clears CanGoNext.
            if (!this.Host.Shell.IsReviewMode &&
                UserConfigExtensions.Safe(configSafe, x => x.PfmProcessTimeBa) &&
                !passTime)
            {
                var timeResult = await MessageBox.ShowQuestionHostAsync(AppText.Document.ProofreadTooShortAdviceTitle, AppText.Document.ProofreadTooShortBlockMessage, MessageBoxButton.YesNo);
                if (timeResult is MessageBoxResult.Yes &&
                    this.autoNext)
                {
                    this.CanGoNext = false;
                }
            }

            // Review mode only ever gets a toast for too little time, never a question.
            if (this.Host.Shell.IsReviewMode &&
                 !passTime)
            {
                this.toastService.ShowWarning(AppText.Document.ReviewTooShortMessage, showClose: true);
            }

            // 校对模式下的字词或块数检查
            var unView = this.Host.Editor.OcrDocument.GetUnView();
            // With PfmRow on and PfmRowBa off, unviewed items give a count toast, and the view
            // flags are pushed to the UI. For example, three unviewed items give a message that
            // starts with 3.
            if (!this.Host.Shell.IsReviewMode &&
                UserConfigExtensions.Safe(configSafe, x => x.PfmRow))
            {
                if (!UserConfigExtensions.Safe(configSafe, x => x.PfmRowBa) &&
                    unView.Any())
                {
                    this.toastService.ShowWarning($"{unView.Length}{AppText.Document.DoYouCheck}", showClose: true);
                    this.Host.Editor.OcrDocument.FlushViewToUi(true, false);
                }
            }

            // With PfmRowBa on, the question is asked whether or not PfmRow is set. The view flags
            // are pushed after either answer.
            if (!this.Host.Shell.IsReviewMode &&
                UserConfigExtensions.Safe(configSafe, x => x.PfmRowBa) &&
                unView.Any())
            {
                var result = await MessageBox.ShowQuestionHostAsync(AppText.Document.ProofreadTooShortAdviceTitle, $"{unView.Length}{AppText.Document.ProcessAnyRowMessage}", MessageBoxButton.YesNo);

                this.Host.Editor.OcrDocument.FlushViewToUi(true, false);
                if (result is MessageBoxResult.Yes &&
                    this.autoNext)
                {
                    this.CanGoNext = false;
                }
            }

            // The user context is set before either write, so storage records this user.
            this.projectStorage.SetUserContext(this.Host.Config.IdStr, this.Host.Config.UserName);

            if (this.Host.Files.CurrentOpenFile?.ImageId > 0 && this.projectStorage.IsPrfProjectOpen)
            {
                var saveFile = this.Host.Files.CurrentOpenFile;
                // The document is marked saved before SaveImmediatelyAsync, which returns the
                // payload passed to the spell check.
                this.Host.Editor.OcrDocument.Save();
                var ocrApiJson = await this.projectStorage.SaveImmediatelyAsync(
                        saveFile.ImageId,
                        this.Host.Editor.OcrDocument,
                        saveFile);

                var configSaveRefresh = this.Host.Config;
                // With SaveCheck, the spell check runs in the mode that CanContinueToNext treats
                // as blocking while the panel is open. Otherwise it runs with true and the
                // BlockingAlertBa option. Both branches require EnableProofAssist and the policy's
                // approval.
                if (configSaveRefresh?.EnableProofAssist == true
                    && configSaveRefresh.SaveCheck
                    && SpellCheckPolicy.ShouldRunSpellCheck(saveFile, this.Host.Editor.OcrDocument))
                {
                    await this.Host.ProofAssist.HandleSpellCheckResponseAsync(ocrApiJson, false);
                }
                else
                {
                    var configIntervalProof = this.Host.Config;
                    if (configIntervalProof?.EnableProofAssist == true
                        && SpellCheckPolicy.ShouldRunSpellCheck(saveFile, this.Host.Editor.OcrDocument))
                    {
                        await this.Host.ProofAssist.HandleSpellCheckResponseAsync(
                            ocrApiJson,
                            true,
                            UserConfigExtensions.Safe(configSafe, x => x.BlockingAlertBa));
                    }
                }
            }
            else
            {
                // The disk route writes the file list to Constants.FilesSave in the image's
                // folder. When the path has no directory name, an empty directory is used, which
                // gives a relative path.
                await File.WriteAllTextAsync(
                    Path.Combine(
                        Path.GetDirectoryName(this.Host.Files.CurrentOpenFile.FilePath) ?? string.Empty,
                        Constants.FilesSave),
                    System.Text.Json.JsonSerializer.Serialize(this.Host.Files.FileList));

                this.Host.Editor.OcrDocument.Save();
                // The document is saved as a code-200 OcrResult encoded with IdStr, and the
                // returned JSON feeds the spell check below.
                var fallbackPayload = await JsonHelper.SaveAndGetJsonAsync(
                    Path.ChangeExtension(this.Host.Files.CurrentOpenFile.FilePath, FileExtensions.OcrJson),
                    new OcrResult
                        {
                            Code = 200,
                            Data = this.Host.Editor.OcrDocument,
                            Msg = AppText.Document.OcrEmpty
                        },
                    this.Host.Config.IdStr);

                var configFallback = this.Host.Config;
                if (configFallback?.EnableProofAssist == true
                    && configFallback.SaveCheck
                    && SpellCheckPolicy.ShouldRunSpellCheck(this.Host.Files.CurrentOpenFile, this.Host.Editor.OcrDocument))
                {
                    await this.Host.ProofAssist.HandleSpellCheckResponseAsync(fallbackPayload, false);
                }
                else
                {
                    var configFallbackInterval = this.Host.Config;
                    if (configFallbackInterval?.EnableProofAssist == true
                        && SpellCheckPolicy.ShouldRunSpellCheck(this.Host.Files.CurrentOpenFile, this.Host.Editor.OcrDocument))
                    {
                        await this.Host.ProofAssist.HandleSpellCheckResponseAsync(
                            fallbackPayload,
                            true,
                            UserConfigExtensions.Safe(configSafe, x => x.BlockingAlertBa));
                    }
                }
            }

            // Shown after either route completes.
            this.toastService.ShowSuccess(AppText.Document.SaveSuccessMessage, showClose: true);
        }
    }
}
