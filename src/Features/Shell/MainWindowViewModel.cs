/*
 * Gives the main window one view model that holds every feature view model and implements all the
 * host interfaces by forwarding each member to the feature that owns it. The feature view models
 * come in through the constructor and never change; the menu commands are the features' own
 * command objects passed through. The editor session is the exception: it arrives later through
 * AttachSession, and EditorSession throws until then. The only logic of its own is the
 * project-switch question and a file-name dialog built in code.
 */
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Layout;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Features.Account;
using Peltebex.ProofMate.Features.Document;
using Peltebex.ProofMate.Features.Editor;
using Peltebex.ProofMate.Features.Export;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.ImageViewer;
using Peltebex.ProofMate.Features.Ocr;
using Peltebex.ProofMate.Features.Project;
using Peltebex.ProofMate.Features.ProofAssist;
using Peltebex.ProofMate.Features.Search;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Models;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Shell;

/// <summary>
/// 主窗口视图模型：持有各功能视图模型，并作为它们的宿主
/// </summary>
public sealed class MainWindowViewModel : ViewModelBase,
    IAppShellHost, IProofAssistHost, IExportHost, IDocumentWorkflowHost, IBackgroundOcrHost, IProjectFolderHost,
    IApplicationCommandsHost, IProjectSessionHost, IWindowConfigHost, IToolbarHost, IFilePaneHost, IEditorHost,
    ISearchHost, IProjectSplitHost, IProjectMergeHost
{
    public const string DeleteTempTxt = "删除临时文件";
    public const string SyncUnknown = "未知";

    private readonly IConfigService _configService;
    /// <summary>
    /// Stays null until AttachSession runs, which the main window does right after it builds the
    /// editor.
    /// </summary>
    private EditorSession? _editorSession;

    /// <summary>
    /// Each argument is stored as it comes, so this object and every feature that receives the same
    /// instance share one view model per feature.
    /// </summary>
    public MainWindowViewModel(
        IConfigService configService,
        AppShellViewModel shell,
        FilePaneViewModel files,
        EditorViewModel editor,
        SearchViewModel search,
        ProofAssistViewModel proofAssist,
        ExportViewModel export,
        DocumentWorkflowViewModel document,
        BackgroundOcrViewModel backgroundOcr,
        ProjectFolderViewModel projectFolder,
        ProjectSessionViewModel projectSession,
        ApplicationCommandsViewModel appCommands,
        ImageViewerViewModel image,
        WindowConfigViewModel windowConfig,
        ToolbarViewModel toolbar)
    {
        _configService = configService;
        Shell = shell;
        Files = files;
        Editor = editor;
        Search = search;
        ProofAssist = proofAssist;
        Export = export;
        Document = document;
        BackgroundOcr = backgroundOcr;
        ProjectFolder = projectFolder;
        ProjectSession = projectSession;
        AppCommands = appCommands;
        Image = image;
        WindowConfig = windowConfig;
        Toolbar = toolbar;
    }

    public AppShellViewModel Shell { get; }
    public FilePaneViewModel Files { get; }
    public EditorViewModel Editor { get; }
    public SearchViewModel Search { get; }
    public ProofAssistViewModel ProofAssist { get; }
    public ExportViewModel Export { get; }
    public DocumentWorkflowViewModel Document { get; }
    public BackgroundOcrViewModel BackgroundOcr { get; }
    public ProjectFolderViewModel ProjectFolder { get; }
    public ProjectSessionViewModel ProjectSession { get; }
    public ApplicationCommandsViewModel AppCommands { get; }
    public ImageViewerViewModel Image { get; }
    public WindowConfigViewModel WindowConfig { get; }
    public ToolbarViewModel Toolbar { get; }

    /// <summary>
    /// Read through the service each time it is used, so a replaced Config object on the service is
    /// seen here too.
    /// </summary>
    public AppConfig Config => _configService.Config;

    /// <summary>
    /// Fails loudly instead of returning null, so a caller that runs before the editor exists gets
    /// an InvalidOperationException rather than a later NullReferenceException.
    /// </summary>
    public IEditorSession EditorSession =>
        _editorSession ?? throw new InvalidOperationException("EditorSession is not attached.");

    /// <summary>
    /// This class implements both interfaces itself, so these properties return the same object
    /// seen through the narrower split and merge interfaces.
    /// </summary>
    public IProjectSplitHost ProjectSplit => this;
    public IProjectMergeHost ProjectMerge => this;

    /// <summary>
    /// 主窗口创建编辑器后挂接编辑会话
    /// </summary>
    public void AttachSession(EditorSession session) => _editorSession = session;

    // ── Shell ──
    public bool IsReviewMode => Shell.IsReviewMode;
    public void SetReviewMode(bool isReviewMode) => Shell.SetReviewMode(isReviewMode);
    /// <summary>
    /// A null project name becomes an empty string, so callers of the shell interface never receive
    /// null.
    /// </summary>
    public string CurrentProjectName => ProjectSession.CurrentProjectName ?? string.Empty;
    public Task ShowLoginAsync() => AppCommands.TryVerifySessionAsync();
    public Task RunBuyAsync() => AppCommands.Buy();
    public void OpenDirectory(string path) => WindowHelper.RevealPathOrOpenDirectory(path);

    // ── Commands shown by the menu ──
    public ICommand OpenHisDataFolderCommand => ProjectFolder.OpenHisDataFolderCommand;
    public ICommand OpenNewFolderCommand => BackgroundOcr.OpenNewFolderCommand;
    public ICommand OpenNewImageCommand => BackgroundOcr.OpenNewImageCommand;
    public ICommand OpenNewPdfCommand => BackgroundOcr.OpenNewPdfCommand;
    public ICommand OpenReviewZipFileCommand => ProjectFolder.OpenReviewZipFileCommand;
    public ICommand OpenProjectZipFileCommand => ProjectFolder.OpenProjectZipFileCommand;
    public ICommand ShowUserInfoCommand => AppCommands.ShowUserInfoCommand;
    public ICommand ExportTextCommand => Export.ExportTextCommand;
    public ICommand ExportSingleTextCommand => Export.ExportSingleTextCommand;
    public ICommand ExportWordCommand => Export.ExportWordCommand;
    public ICommand ExportReviewDataCommand => Export.ExportReviewDataCommand;
    public ICommand ExportProjectDataCommand => Export.ExportProjectDataCommand;
    public ICommand SplitProjectCommand => AppCommands.SplitProjectCommand;
    public ICommand MergeProjectCommand => AppCommands.MergeProjectCommand;
    public ICommand ShowTaskDetailCommand => AppCommands.ShowTaskDetailCommand;
    public ICommand OpenSettingsCommand => AppCommands.OpenSettingsCommand;
    public ICommand CheckUpdateCommand => AppCommands.CheckUpdateCommand;
    public ICommand BuyCommand => AppCommands.BuyCommand;

    // ── Project session ──
    public Task<OcrDocument?> GetOcrDataAsync(string filePath) => ProjectSession.GetOcrDataAsync(filePath);
    public Task ResetAllStatesAsync() => ProjectSession.ResetAllStatesAsync();
    public Task ClearOpenDocumentStateAsync() => ProjectSession.ClearOpenDocumentStateAsync();
    public Task CloseProjectSessionAsync() => ProjectSession.CloseProjectSessionAsync();
    /// <summary>
    /// Only the path and the progress reporter are passed on; the middle argument is always null
    /// here.
    /// </summary>
    public Task OpenStorageProjectAsync(string path, IProgress<ImageImportProgress>? importProgress = null)
        => ProjectSession.OpenProjectAsync(path, null, importProgress);
    public Task SyncWorkflowsAsync() => ProjectSession.SyncWorkflowsAsync();
    public void LoadFiles(string folderPath) => ProjectSession.LoadFiles(folderPath);
    public void InitConfigData(string path, bool useHis = false) => ProjectSession.InitConfigData(path, useHis);
    public Task ReloadFileListAsync() => ProjectSession.ReloadFileListAsync();
    public bool IsPrfProjectOpen => ProjectSession.IsPrfProjectOpen;
    public Task<ProjectInfoRecord?> GetProjectInfoAsync() => ProjectSession.GetProjectInfoAsync();
    public Task OpenProjectAsync(string prfPath) => ProjectSession.OpenProjectAsync(prfPath);

    // ── Document ──
    public Task<bool> AutoOpenFileAfterOcrAsync() => Document.AutoOpenFileAfterOcrAsync();
    public Task OpenDataFolder() => Document.OpenDataFolder();
    public Task OpenFileAsync(bool reopen = true) => Document.OpenFileAsync(reopen);
    /// <summary>
    /// Calls the same Document.OpenFileAsync as OpenFileAsync, so the two names behave identically
    /// for the same reopen value.
    /// </summary>
    public Task ReloadOpenFileAsync(bool reopen = true) => Document.OpenFileAsync(reopen);
    public Task SaveAsync() => Document.SaveAsync();
    /// <summary>
    /// Runs the document's OCR command with a null parameter and returns its task, so the caller
    /// can await the whole run.
    /// </summary>
    public Task RunOcrAsync() => Document.OcrCommand.ExecuteAsync(null);
    public Task TryCreatePausedRemainingOcrTaskIfAnyAsync() => BackgroundOcr.TryCreatePausedRemainingOcrTaskIfAnyAsync();

    /// <summary>
    /// Has no field of its own; reads and writes go straight to the document workflow, so both
    /// sides always agree.
    /// </summary>
    public bool AutoNext
    {
        get => Document.AutoNext;
        set => Document.AutoNext = value;
    }

    public bool CanGoNext
    {
        get => Document.CanGoNext;
        set => Document.CanGoNext = value;
    }

    /// <summary>
    /// 已打开项目时，切换前询问用户
    /// </summary>
    public async Task<bool> ConfirmSwitchProjectAsync()
    {
        // Both conditions must hold: with no folder path but files still in the list, the user is
        // still asked.
        if (string.IsNullOrEmpty(Files.CurrentFolderPath) && Files.FileList.Count == 0)
            return true;

        // Only Yes returns true; No, or closing the box in any other way, keeps the current
        // project open.
        var result = await MessageBox.ShowQuestionHostAsync("切换项目", "当前项目将被关闭，确定要打开其他项目吗？", MessageBoxButton.YesNo);
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// 输入文件名的对话框，取消时返回 null
    /// </summary>
    public async Task<string?> PromptFileNameAsync(string title, string defaultFileName)
    {
        // The owner is looked up before the dialog is built; when no main window is active, the
        // dialog is never shown and null is returned, the same as a cancel.
        var owner = WindowHelper.GetActiveMainWindow();
        var input = new TextBox { Text = defaultFileName, MinWidth = 320 };
        // IsDefault and IsCancel let Enter press OK and Escape press Cancel, so both keys reach
        // the Click handlers below.
        var ok = new Button { Content = "确定", IsDefault = true };
        var cancel = new Button { Content = "取消", IsCancel = true };
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 12,
                Children =
                {
                    input,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { ok, cancel }
                    }
                }
            }
        };
        // OK closes with whatever the text box holds, which can be an empty string, so callers
        // must tell an empty name apart from a null cancel.
        ok.Click += (_, _) => dialog.Close(input.Text);
        cancel.Click += (_, _) => dialog.Close(null);
        // Focus is set once the window has opened, so the user can type or edit the default name
        // at once.
        dialog.Opened += (_, _) => input.Focus();
        // ShowDialog is modal to the owner and completes with the value given to Close, or with
        // null when the window is closed another way.
        return owner == null ? null : await dialog.ShowDialog<string?>(owner);
    }
}
