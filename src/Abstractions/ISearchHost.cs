/*
 * Lets search and replace code reach the file pane, editor, configuration and editor session, read
 * OCR data by path, open a file with reopen defaulting to true, save, and sync workflows.
 */
using Peltebex.ProofMate.Features.Editor;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Models;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 搜索/替换模块与编辑联动所需的主窗口协调能力。
/// </summary>
public interface ISearchHost
{
    FilePaneViewModel Files { get; }
    EditorViewModel Editor { get; }
    AppConfig Config { get; }
    IEditorSession EditorSession { get; }

    Task<OcrDocument?> GetOcrDataAsync(string filePath);

    Task OpenFileAsync(bool reopen = true);

    Task SaveAsync();

    Task SyncWorkflowsAsync();
}
