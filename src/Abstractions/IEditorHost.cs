/*
 * Minimal contract letting editor-side code check review mode and reach the editor session and
 * file pane.
 */
using Peltebex.ProofMate.Features.Files;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 编辑器视图/复制粘贴链路仍需识别主流程的"校对模式"时使用的最小宿主契约。
/// </summary>
public interface IEditorHost
{
    bool IsReviewMode { get; }

    IEditorSession EditorSession { get; }

    FilePaneViewModel Files { get; }
}
