/*
 * Groups the per-document editor services, from the document accessor and line selection sync to
 * the margins and unread-line colorizer, so each consumer receives them through one injected
 * session object.
 */
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Features.ProofAssist;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// AvaloniaEdit 文档绑定在编辑器控件上的运行时状态。
/// 编辑器 View、Behavior、格式化渲染器和 Overlay 需要显式依赖该 Session，
/// 不能再从主窗口属性或编辑器 Tag 中隐式查找。
/// </summary>
public interface IEditorSession
{
    AvaloniaEditDocumentAccessor DocumentAccessor { get; }

    AvaloniaEditLineSelectionSync LineSelectionSync { get; }

    ErrorNavigatorService ErrorNavigator { get; }

    TextMarkerService TextMarker { get; }

    ParagraphMargin ParagraphMargin { get; }

    LocationMargin LocationMargin { get; }

    UnreadLineBackgroundColorizer UnreadLineColorizer { get; }
}
