/*
 * Drives the update dialog. Load copies an update check result into bindable properties and picks
 * the button and status text. UpdateNowAsync then downloads the update unless it is already ready,
 * applies it, closes the dialog and asks for a restart. IsDownloading is the shared gate: while it
 * is true, both the update and skip commands report they cannot run. Call Load before using the
 * commands, since the versions and ReadyToApply come from it.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Update;

/// <summary>
/// 更新对话框的 ViewModel。负责展示下载进度、调用应用更新并处理用户交互。
/// </summary>
public partial class UpdateViewModel : ViewModelBase
{
    private readonly IUpdateService _updateService;
    private readonly IDialogService _dialogs;
    private readonly IAppShutdownService _shutdownService;

    public UpdateViewModel(IUpdateService updateService, IDialogService dialogs, IAppShutdownService shutdownService)
    {
        _updateService = updateService;
        _dialogs = dialogs;
        _shutdownService = shutdownService;
    }

    [ObservableProperty]
    private string _currentVersion = string.Empty;

    [ObservableProperty]
    private string _latestVersion = string.Empty;

    [ObservableProperty]
    private string? _releaseNotes;

    [ObservableProperty]
    private bool _hasReleaseNotes;

    /// <summary>
    /// Bindings to the computed CanSkipVersion only refresh because of this attribute, since that
    /// property raises no change event of its own.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanSkipVersion))]
    [ObservableProperty]
    private bool _isDownloading;

    public bool CanSkipVersion => !IsDownloading;

    /// <summary>
    /// Command enabled states are not re-read by themselves. These calls make bound buttons query
    /// CanUpdate and CanSkipVersion again each time downloading starts or stops.
    /// </summary>
    partial void OnIsDownloadingChanged(bool value)
    {
        UpdateNowCommand.NotifyCanExecuteChanged();
        SkipVersionCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _readyToApply;

    [ObservableProperty]
    private string _primaryButtonText = ProofMate.Resources.Strings.Shell_Dialog_Update_PrimaryDownload;

    /// <summary>
    /// 加载更新结果数据。
    /// </summary>
    public void Load(UpdateCheckResult result)
    {
        CurrentVersion = result.CurrentVersion;
        LatestVersion = result.LatestVersion;
        ReleaseNotes = result.ReleaseNotes;
        HasReleaseNotes = !string.IsNullOrWhiteSpace(result.ReleaseNotes);
        ReadyToApply = result.ReadyToApply;

        PrimaryButtonText = result.ReadyToApply
            ? ProofMate.Resources.Strings.Shell_Dialog_Update_PrimaryApply
            : ProofMate.Resources.Strings.Shell_Dialog_Update_PrimaryDownload;

        StatusText = result.ReadyToApply
            ? ProofMate.Resources.Strings.Shell_Dialog_Update_StatusReady
            : ProofMate.Resources.Strings.Shell_Dialog_Update_StatusNew;

        // Refreshes the update button's enabled state once fresh result data is in place.
        UpdateNowCommand.NotifyCanExecuteChanged();
    }

    private bool CanUpdate() => !IsDownloading;

    [RelayCommand(CanExecute = nameof(CanUpdate))]
    private async Task UpdateNowAsync()
    {
        // Setting this before the first await disables both commands for the whole run, so the
        // button cannot start a second run.
        IsDownloading = true;
        DownloadProgress = 0d;
        try
        {
            // When the loaded result is already ready to apply, the download is skipped and the
            // code goes straight to applying.
            if (!ReadyToApply)
            {
                StatusText = ProofMate.Resources.Strings.Shell_Dialog_Update_StatusDownloading;
                // Progress<T> is created here, so its callbacks post to the captured context.
                // ConfigureAwait(true) likewise resumes on that context before bound properties
                // change.
                var progress = new Progress<double>(OnProgressChanged);
                await _updateService.DownloadAsync(progress).ConfigureAwait(true);
            }

            StatusText = ProofMate.Resources.Strings.Shell_Dialog_Update_StatusApplying;
            await _updateService.ApplyAndRestartAsync().ConfigureAwait(true);

            // Closing and restarting happen only if applying finished without throwing.
            _dialogs.Close<UpdateViewModel>();
            _shutdownService.RequestUpdateRestart();
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with the failure text plus the exception message.
            // The finally block re-enables the commands so the user can retry.
            ex.Error();
            StatusText = ProofMate.Resources.Strings.Shell_Dialog_Update_StatusFailed + ex.Message;
        }
        finally
        {
            IsDownloading = false;
        }
    }

    [RelayCommand]
    private void Later()
    {
        _dialogs.Close<UpdateViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanSkipVersion))]
    private async Task SkipVersionAsync()
    {
        try
        {
            // Errors are logged and swallowed, so the dialog below still closes whether or not
            // recording the skip worked.
            await _updateService.SkipVersionAsync(LatestVersion).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ex.Error();
        }

        _dialogs.Close<UpdateViewModel>();
    }

    private void OnProgressChanged(double value)
    {
        // Reports are scaled by 100, so a report of 0.5 sets the progress to 50.
        DownloadProgress = value * 100;
        // Example: a report of 0.4235 becomes the downloading text followed by 42.4 (the
        // Common_Number_F1 format string) and the percent suffix.
        StatusText = $"{ProofMate.Resources.Strings.Shell_Dialog_Update_StatusDownloading}{DownloadProgress.ToString(ProofMate.Resources.Strings.Common_Number_F1)}{ProofMate.Resources.Strings.Common_Number_Percent}";
    }
}
