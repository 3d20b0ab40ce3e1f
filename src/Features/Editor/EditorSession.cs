/*
 * Creates and holds the set of editor helpers for one text editor and its view model. The
 * constructor builds each helper once, and read-only properties return those same instances, so
 * all callers share them for the session's lifetime.
 */
using AvaloniaEdit;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Features.ProofAssist;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate.Features.Editor;

public sealed class EditorSession : IEditorSession
{
    private readonly AvaloniaEditDocumentAccessor _accessor;
    private readonly AvaloniaEditLineSelectionSync _lineSync;
    private readonly ErrorNavigatorService _navigator;
    /// <summary>
    /// The type name is fully qualified so it always resolves to the type in the Controls
    /// namespace.
    /// </summary>
    private readonly global::Peltebex.ProofMate.Controls.TextMarkerService _marker;
    private readonly ParagraphMargin _paragraphMargin;
    private readonly LocationMargin _locationMargin;
    private readonly UnreadLineBackgroundColorizer _unreadColorizer;

    public EditorSession(TextEditor editor, EditorViewModel editorViewModel)
    {
        _accessor = new AvaloniaEditDocumentAccessor(editor);
        _lineSync = new AvaloniaEditLineSelectionSync(editor, editorViewModel);
        _navigator = new ErrorNavigatorService(editor);
        // The marker service gets the document and text view that the editor holds when the
        // session is built.
        _marker = new global::Peltebex.ProofMate.Controls.TextMarkerService(editor.Document, editor.TextArea.TextView);
        // The margins and colorizer are created here without any reference to the editor.
        _paragraphMargin = new ParagraphMargin();
        _locationMargin = new LocationMargin();
        _unreadColorizer = new UnreadLineBackgroundColorizer();
    }

    public AvaloniaEditDocumentAccessor DocumentAccessor => _accessor;
    public AvaloniaEditLineSelectionSync LineSelectionSync => _lineSync;
    public ErrorNavigatorService ErrorNavigator => _navigator;
    public global::Peltebex.ProofMate.Controls.TextMarkerService TextMarker => _marker;
    public ParagraphMargin ParagraphMargin => _paragraphMargin;
    public LocationMargin LocationMargin => _locationMargin;
    public UnreadLineBackgroundColorizer UnreadLineColorizer => _unreadColorizer;
}
