/*
 * Exposes each feature view model the top toolbar, account avatar and page bar bind to, from
 * editor and document workflow through search, proofing, files, shell, app commands and image
 * viewer, together with the configuration.
 */
using Peltebex.ProofMate.Features.Account;
using Peltebex.ProofMate.Features.Document;
using Peltebex.ProofMate.Features.Editor;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.ImageViewer;
using Peltebex.ProofMate.Features.ProofAssist;
using Peltebex.ProofMate.Features.Search;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 顶部工具栏 / 账号头像 / 页码栏等 UI 仍绑定 <c>MainWindowViewModel</c>，
/// 通过本接口访问各子模块，避免一次性改完整个工具栏。
/// </summary>
public interface IToolbarHost
{
    EditorViewModel Editor { get; }

    DocumentWorkflowViewModel Document { get; }

    SearchViewModel Search { get; }

    ProofAssistViewModel ProofAssist { get; }

    FilePaneViewModel Files { get; }

    AppShellViewModel Shell { get; }

    ApplicationCommandsViewModel AppCommands { get; }

    ImageViewerViewModel Image { get; }

    AppConfig Config { get; }
}
