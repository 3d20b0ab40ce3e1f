/*
 * Gives proofing code the editor, file pane, configuration and editor session, and read-write
 * AutoNext and CanGoNext flags it may change.
 */
using Peltebex.ProofMate.Features.Editor;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 校对模块向外暴露的主窗口协调能力，避免 <c>ProofAssist*</c> 直接依赖具体宿主类型。
/// </summary>
public interface IProofAssistHost
{
    EditorViewModel Editor { get; }

    FilePaneViewModel Files { get; }

    AppConfig Config { get; }

    IEditorSession EditorSession { get; }

    bool AutoNext { get; set; }

    bool CanGoNext { get; set; }
}
