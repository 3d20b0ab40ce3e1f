/*
 * Exposes the five feature view models (files, editor, image viewer, search, proof assist) and the
 * configuration that project session switching steps work with.
 */
using Peltebex.ProofMate.Features.Editor;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.ImageViewer;
using Peltebex.ProofMate.Features.ProofAssist;
using Peltebex.ProofMate.Features.Search;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 项目会话切换步骤所需的主窗口能力接口（文件/编辑器/图片/搜索/校对/配置）。
/// </summary>
public interface IProjectSessionHost
{
    FilePaneViewModel Files { get; }

    EditorViewModel Editor { get; }

    ImageViewerViewModel Image { get; }

    SearchViewModel Search { get; }

    ProofAssistViewModel ProofAssist { get; }

    AppConfig Config { get; }
}
