/*
 * Contract for background OCR code that must coordinate with the shell: it exposes the shell, file
 * pane and configuration, and operations for purchase, state reset, opening a storage project with
 * optional import progress, loading files, reading OCR data and opening a file after OCR.
 */
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Models;
using System;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 收件夹后台 OCR 与 Shell 互斥协调所需的最小能力（替代直接依赖具体 <see cref="MainWindowViewModel"/>）。
/// </summary>
public interface IBackgroundOcrHost
{
    AppShellViewModel Shell { get; }
    FilePaneViewModel Files { get; }
    AppConfig Config { get; }

    Task RunBuyAsync();

    Task ResetAllStatesAsync();

    Task ClearOpenDocumentStateAsync();

    Task OpenStorageProjectAsync(
        string path,
        IProgress<ImageImportProgress>? importProgress = null);

    Task SyncWorkflowsAsync();

    void LoadFiles(string folderPath);

    void InitConfigData(string path, bool useHis = false);

    Task<OcrDocument?> GetOcrDataAsync(string filePath);

    Task<bool> AutoOpenFileAfterOcrAsync();
}
