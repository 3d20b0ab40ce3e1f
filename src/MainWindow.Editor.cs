/*
 * Wires an AvaloniaEdit TextEditor to the main window view model: Attach builds an EditorSession,
 * installs its margins, colorizer and marker renderer, and subscribes the handlers that forward
 * document edits, caret moves, keys and pointer input to the view model. The local handlers share
 * the editor, view model and session captured by Attach. A location-marking mode from the image
 * view model changes behaviour throughout: the caret is hidden, the arrow cursor is shown, and
 * clicks or caret moves select a whole line. When the editor view model reports a new document,
 * the editor's TextDocument is replaced and every session part is pointed at it again.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Utils;
using EditHistoryStrings;
using Peltebex.ProofMate.Features.Editor;
using Peltebex.ProofMate.Features.Shell;
using System;

public sealed class MainWindowEditorHost
{
    /// <summary>
    /// Static, so every host instance shares the same two cursor objects.
    /// </summary>
    private static readonly Cursor _pointerCursor = new Cursor(StandardCursorType.Arrow);
    private static readonly Cursor _editorStandardCursor = new Cursor(StandardCursorType.Ibeam);
    /// <summary>
    /// Non-null only while a completion popup is open; its Closed handler clears it, and
    /// TextEntering relies on that.
    /// </summary>
    private CompletionWindow? _completionWindow;

    public void Attach(TextEditor editor, MainWindowViewModel vm)
    {
        editor.Options.HighlightCurrentLine = true;
        editor.Options.ShowSpacesGlyph = TextTable.GetEntry0();
        editor.TextArea.TextView.NonPrintableCharacterBrush = new SolidColorBrush(Color.FromRgb(255, 64, 64), 1);
        var session = new EditorSession(editor, vm.Editor);
        vm.AttachSession(session);
        vm.Image.AttachUndoStack(editor.Document.UndoStack);
        // The paragraph margin goes first; index 2 places the location margin after the two
        // margins then ahead of it.
        editor.TextArea.LeftMargins.Insert(0, session.ParagraphMargin);
        editor.TextArea.LeftMargins.Insert(2, session.LocationMargin);
        session.UnreadLineColorizer.OcrDocument = vm.Editor.OcrDocument;
        editor.TextArea.TextView.LineTransformers.Add(session.UnreadLineColorizer);
        editor.TextArea.TextView.BackgroundRenderers.Add(session.TextMarker);
        // A named local function rather than a lambda, so the same delegate can be removed and
        // re-added when the document is replaced.
        void onDocumentChanged(object? sender, DocumentChangeEventArgs e)
        {
            RefreshUnexposedOrder(vm, session, e);
        }
        editor.Document.Changed += onDocumentChanged;
        editor.TextArea.Caret.PositionChanged += HandlePositionChanged;
        editor.TextArea.TextView.PointerPressed += HandleJumpPressed;
        editor.TextArea.AddHandler(InputElement.PointerMovedEvent, HandlePointerSurfaceMoved, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        editor.TextArea.AddHandler(InputElement.PointerEnteredEvent, HandlePointerSurfaceEntered, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
        editor.TextArea.TextEntered += (_, e) =>
        {
            // A popup opens only when the entered text equals the configured trigger exactly.
            if (e.Text == vm.Config.TriggerChar)
            {
                _completionWindow = new CompletionWindow(editor.TextArea);
                _completionWindow.Closed += (_, _) => _completionWindow = null;
                _completionWindow.CompletionList.CompletionData.AddRange(vm.Editor.GetCompletionData());
                _completionWindow.Show();
            }
        };
        editor.TextArea.TextEntering += (_, e) =>
        {
            // A non-alphanumeric key while the popup is open commits the selected completion
            // before that character is inserted.
            if (!string.IsNullOrEmpty(e.Text) && _completionWindow != null && !char.IsLetterOrDigit(e.Text[0]))
            {
                _completionWindow.CompletionList.RequestInsertion(e);
            }
        };
        editor.TextArea.KeyDown += HandleKeyDown;
        editor.AddHandler(InputElement.PointerWheelChangedEvent, HandlePointerWheel, RoutingStrategies.Bubble, handledEventsToo: true);
        vm.Editor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == TextTable.GetSegmentLabel())
            {
                // Detach first so the handler stays off the old document, then reattach to the new
                // one.
                editor.Document.Changed -= onDocumentChanged;
                editor.Document = new TextDocument(vm.Editor.OcrDocument.GetDocument());
                editor.Document.Changed += onDocumentChanged;
                // The new TextDocument has its own UndoStack, so the image view model must be
                // rebound to it.
                vm.Image.AttachUndoStack(editor.Document.UndoStack);
                session.ParagraphMargin.OcrDocument = vm.Editor.OcrDocument;
                session.LocationMargin.OcrDocument = vm.Editor.OcrDocument;
                session.TextMarker.Document = editor.Document;
                session.UnreadLineColorizer.OcrDocument = vm.Editor.OcrDocument;
            }
            else if (e.PropertyName == TextTable.GetEntry81())
            {
                editor.Options.ShowSpaces = vm.Editor.ShowSpace;
            }
            else if (e.PropertyName == TextTable.GetIsLoading() || e.PropertyName == TextTable.GetIsEditorReadOnly())
            {
                ApplyLocationMarkingCursor(editor, vm);
            }
        };
        vm.Image.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == TextTable.GetEntry106())
            {
                ApplyLocationMarkingCursor(editor, vm);
            }
        };
        ApplyLocationMarkingCursor(editor, vm);
        return;

        void HandlePositionChanged(object? sender, EventArgs e)
        {
            if (vm.Image.IsLocationMarkingMode)
            {
                // In marking mode a caret move selects the whole line and skips the caret status
                // and line sync updates below.
                GoTo(editor, editor.TextArea.Caret.Line);
                vm.Editor.OnPositionChanged(session.DocumentAccessor);
                ApplyPointerCursor(editor);
                return;
            }

            vm.Editor.OnPositionChanged(session.DocumentAccessor);
            session.LineSelectionSync.SetActiveLine(editor.TextArea.Caret.Line);
            var caret = editor.TextArea.Caret;
            int selectionStart = editor.SelectionStart;
            // Selection end is derived, e.g. start 10 with length 5 gives 15.
            int selectionEnd = selectionStart + editor.SelectionLength;
            vm.Editor.UpdateCaretStatus(caret.Line, caret.Column, editor.SelectionLength, selectionStart, selectionEnd);
        }

        void HandleJumpPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!vm.Image.IsLocationMarkingMode)
            {
                return;
            }

            var textView = editor.TextArea.TextView;
            // The pointer Y is in view coordinates; adding VerticalOffset turns it into a
            // document-space visual top for the line lookup.
            double visualTop = e.GetPosition(textView).Y + textView.VerticalOffset;
            // A position below the last visual line gives null, which becomes -1 and is rejected
            // by the next check.
            int line = textView.GetVisualLineFromVisualTop(visualTop)?.FirstDocumentLine.LineNumber ?? -1;
            if (line <= 0)
            {
                return;
            }

            GoTo(editor, line);
            vm.Editor.OnPositionChanged(session.DocumentAccessor);
            ApplyPointerCursor(editor);
            // Marking the press handled keeps the default click behaviour from running after the
            // line was selected.
            e.Handled = true;
        }

        void HandlePointerSurfaceMoved(object? sender, PointerEventArgs e)
        {
            if (vm.Image.IsLocationMarkingMode)
            {
                ApplyPointerCursor(editor);
            }
        }

        void HandlePointerSurfaceEntered(object? sender, PointerEventArgs e)
        {
            if (vm.Image.IsLocationMarkingMode)
            {
                ApplyPointerCursor(editor);
            }
        }

        void HandleKeyDown(object? sender, KeyEventArgs e)
        {
            // Undo and redo are tried first; when the image view model consumes the key, nothing
            // else runs.
            if (vm.Image.HandleUndoRedoKey(e))
            {
                e.Handled = true;
                return;
            }

            if (vm.Image.IsLocationMarkingMode && e.Key == Key.Escape)
            {
                vm.Image.ExitLocationMarkingMode(true);
                e.Handled = true;
                return;
            }

            // The modifiers must be exactly Control, so Ctrl+Shift+P does not match.
            if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.P)
            {
                e.Handled = true;
                session.ParagraphMargin.LineMarker(vm.Editor.CurrentLine);
            }

            // F2 is matched with any modifiers.
            if (e.Key == Key.F2)
            {
                e.Handled = true;
                vm.ProofAssist.JumpToNextErrorCommand.Execute(null);
            }
        }

        void HandlePointerWheel(object? sender, PointerWheelEventArgs e)
        {
            // Redraws on every wheel event, including plain scrolling.
            session.TextMarker.Redraw();
            if (e.KeyModifiers != KeyModifiers.Control)
            {
                return;
            }

            // Each notch changes the size by one point, clamped at 1, e.g. size 1 scrolled down
            // stays 1.
            vm.Config.FontSize = Math.Max(1d, vm.Config.FontSize + (e.Delta.Y > 0d ? 1 : -1));
        }
    }

    private static void ApplyLocationMarkingCursor(TextEditor editor, MainWindowViewModel vm)
    {
        if (vm.Image.IsLocationMarkingMode)
        {
            // Hiding the caret and selecting the current line makes the active line the only
            // visible cue in marking mode.
            editor.TextArea.Caret.Hide();
            ApplyPointerCursor(editor);
            GoTo(editor, editor.TextArea.Caret.Line);
            return;
        }

        editor.TextArea.Caret.Show();
        // The cursor is set on the editor, text area and text view alike so all three nested
        // elements show the same one.
        editor.Cursor = _editorStandardCursor;
        editor.TextArea.Cursor = _editorStandardCursor;
        editor.TextArea.TextView.Cursor = _editorStandardCursor;
    }

    private static void ApplyPointerCursor(TextEditor editor)
    {
        editor.Cursor = _pointerCursor;
        editor.TextArea.Cursor = _pointerCursor;
        editor.TextArea.TextView.Cursor = _pointerCursor;
    }

    private static void GoTo(TextEditor editor, int line)
    {
        var document = editor.Document;
        // Rejects a missing document and any line outside 1 to LineCount, so GetLineByNumber is
        // never handed an invalid number.
        if (document is null || line < 1 || line > document.LineCount)
        {
            return;
        }

        DocumentLine documentLine = document.GetLineByNumber(line);
        // The selection spans the line's text without its line terminator.
        editor.Select(documentLine.Offset, documentLine.Length);
        editor.TextArea.Caret.Line = line;
    }

    private static void RefreshUnexposedOrder(MainWindowViewModel vm, EditorSession session, DocumentChangeEventArgs e)
    {
        // Edits are not forwarded while the editor view model is read-only, e.g. during a
        // programmatic document load.
        if (vm.Editor.IsEditorReadOnly)
        {
            return;
        }

        // Null inserted or removed text is passed on as empty strings, so a pure insertion carries
        // an empty removed string.
        vm.Editor.OnDocumentChanged(e.Offset, e.InsertedText.Text ?? string.Empty, e.RemovedText.Text ?? string.Empty, session.DocumentAccessor);
    }
}
