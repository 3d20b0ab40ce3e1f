/*
 * Gives window configuration code the configuration, the editor session and the proof-assist view
 * model.
 */
using Peltebex.ProofMate.Features.ProofAssist;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 窗口配置所需的宿主契约。
/// </summary>
public interface IWindowConfigHost
{
    AppConfig Config { get; }

    IEditorSession EditorSession { get; }

    ProofAssistViewModel ProofAssist { get; }
}
