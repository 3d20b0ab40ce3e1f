/*
 * Host contract for document workflow code such as saving and paging: it hands out the shell, file
 * pane, editor, image viewer, proof-assist view model, configuration and editor session, plus
 * operations to read OCR data, reset state, open a storage project, load a folder's files and
 * initialise configuration data.
 */
using Peltebex.ProofMate.Features.Editor;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.ImageViewer;
using Peltebex.ProofMate.Features.ProofAssist;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using System;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 文档工作流（保存/上下页/校对模式等）所需的宿主能力接口，
/// 由 <c>MainWindowViewModel</c> 继续承载文档字段引用。
/// </summary>
public interface IDocumentWorkflowHost
{
    AppShellViewModel Shell { get; }

    FilePaneViewModel Files { get; }

    EditorViewModel Editor { get; }

    ImageViewerViewModel Image { get; }

    ProofAssistViewModel ProofAssist { get; }

    AppConfig Config { get; }

    IEditorSession EditorSession { get; }

    Task<OcrDocument?> GetOcrDataAsync(string filePath);

    Task ResetAllStatesAsync();

    Task OpenStorageProjectAsync(
        string path,
        IProgress<ImageImportProgress>? importProgress = null);

    void LoadFiles(string folderPath);

    void InitConfigData(string path, bool useHis = false);
}
