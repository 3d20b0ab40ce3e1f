using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Features.Shell;

/// <summary>
/// Wires the merged product surface onto the main shell (composition root; keeps <see cref="MainWindow"/> thin).
/// </summary>
public sealed class MainWindowComposition : IMainWindowComposition
{
    private readonly IBackgroundTaskManager _backgroundTasks;

    public MainWindowComposition(IBackgroundTaskManager backgroundTasks)
    {
        _backgroundTasks = backgroundTasks;
    }

    public void Wire(MainWindowViewModel main)
    {
        main.Shell.AttachHost(main);
        main.Shell.RefreshTitle();

        main.Search.IsExpanded = true;
        main.ProofAssist.SetProofAssistStatus(false);
        main.ProofAssist.AttachHost(main);
        main.Export.AttachHost(main);
        main.Document.AttachHost(main);
        main.BackgroundOcr.AttachHost(main);
        main.ProjectFolder.AttachHost(main);
        main.AppCommands.AttachHost(main);
        main.ProjectSession.AttachHost(main);
        main.WindowConfig.AttachHost(main);
        main.Toolbar.AttachHost(main, _backgroundTasks);

        // Registered with main as recipient on the weak messenger, so this handler lives only as
        // long as the view model; exceptions are caught here because an async lambda would
        // otherwise lose them.
        WeakReferenceMessenger.Default.Register<MvvmMessage>(main, async (_, m) =>
        {
            try
            {
                // Message id 1 opens the data in place; every other id copies the file into the
                // project folder.
                bool copy = m.MsgId != 1;
                // The first slot of the argument array is left null; the payload travels in the
                // second.
                await main.ProjectFolder.OpenHisDataFolderAsync(new object?[] { null, m.Data },
                    confirmBeforeSwitch: copy);
            }
            catch (Exception ex)
            {
                AvaloniaLogExt.Error("文件类型消息处理错误:" + ex.Message);
            }
        });

        main.Files.AttachHost(main);
        main.Files.AttachHostCommands(main.Document.OpenImageCommand);
        main.Files.AttachShell(main.Shell);
        main.Editor.AttachHost(main);
        main.Editor.AttachImageViewer(main.Image);
        main.Image.GetCurrentOpenFile = () => main.Files.CurrentOpenFile;

        main.Search.AttachHost(main);

        // Keeps image marking tools in step with panel visibility without the image view model
        // knowing about the files panel.
        main.Files.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FileStorageViewModel.IsShopVisible))
            {
                // Any change to shop visibility, shown or hidden, leaves location marking mode.
                main.Image.ExitLocationMarkingMode(false);
            }

            if (e.PropertyName == nameof(FileStorageViewModel.IsBigMapVisible))
            {
                // Only re-queries whether marking can be toggled; the current mode is left as it
                // is.
                main.Image.ToggleLocationMarkingModeCommand.NotifyCanExecuteChanged();
            }
        };
    }
}
