using AvaloniaEdit;
using AvaloniaEdit.Editing;
using System.Collections.Generic;
using System.Linq;
using System;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Models;
using System.Collections.ObjectModel;



namespace Peltebex.ProofMate.Services
{
    /// <summary>
    /// Controls error navigation in AvaloniaEdit (Next Error button + live refresh).
    /// </summary>
    public class ErrorNavigatorService
    {
        private readonly TextEditor _editor;
        private ErrorOverloadInsightWindow? _window;

        public bool CaretManuallyMoved { get; set; }

        /// <summary>
        /// Initializes a new instance of <see cref="ErrorNavigatorService"/>.
        /// </summary>
        /// <param name="editor">The AvaloniaEdit text editor to navigate errors in.</param>
        public ErrorNavigatorService(TextEditor editor)
        {
            _editor = editor ?? throw new ArgumentNullException(nameof(editor));
        }

        /// <summary>
        /// Shows the error InsightWindow at the error position and positions the caret.
        /// </summary>
        /// <param name="errors">List of errors to display.</param>
        /// <param name="selectedIndex">The currently selected error index in the overload provider.</param>
        public void ShowWindowAt(IList<TibetSpellErrorRsp> errors, int selectedIndex)
        {
            // Only one error window is kept open at a time; closing it first also clears _window
            // through the Closed handler below.
            _window?.Close();

            // selectedIndex must be a valid index into errors; an empty list or an index past the
            // end throws here.
            var error = errors[selectedIndex];

            // Move caret first so the window seeds to error position
            MoveCaretToEnd(_editor.TextArea, error.LineNumber, error.PositionInLine, error.ErrorLength);

            var provider = new ErrorOverloadProvider(errors)
            {
                SelectedIndex = selectedIndex
            };
            _window = new ErrorOverloadInsightWindow(_editor.TextArea)
            {
                Provider = provider,
                OnSelectionChanged = (index) => ShowWindowAt(errors, index)
            };
            // Clears the reference once the window closes so a later Close call does not target a
            // window that is already gone.
            _window.Closed += (s, e) => _window = null;
            _window.Show();
        }

        /// <summary>
        /// posInLine is an offset from the start of the line, so line 3 at offset 100 with
        /// posInLine 5 gives start 105.
        /// </summary>
        private void MoveCaretToEnd(TextArea textArea, int lineNum, int posInLine, int length)
        {
            // lineNum is 1-based; a line number past the document end throws.
            var line = textArea.Document.GetLineByNumber(lineNum);
            var start = line.Offset + posInLine;

            // Ensure that we don't exceed document length
            if (start + length > textArea.Document.TextLength)
                length = textArea.Document.TextLength - start;

            // Compute the end of the current line
            var lineEnd = line.EndOffset;

            // Place the caret after the error (optional +1 to avoid zero-length selection)
            var targetCaretPos = start + length;
            // When the error reaches the line end, the caret is pushed one past it, onto the start
            // of the next line when one exists.
            if (targetCaretPos >= lineEnd)
                targetCaretPos++;
            // Clamped again because the step above can overshoot the last offset by one.
            if (targetCaretPos > textArea.Document.TextLength)
                targetCaretPos = textArea.Document.TextLength;

            textArea.Caret.Offset = targetCaretPos;
            textArea.Caret.BringCaretToView();

            // A caret placed by navigation resets the flag, so the next jump cycles through the
            // list instead of searching from the caret.
            CaretManuallyMoved=false;
        }


        /// <summary>
        /// Jumps to the next error relative to current caret, wrapping around the end.
        /// </summary>
        /// <param name="errors">List of errors to navigate.</param>
        /// <param name="currentErrorIndex">
        /// The index of the currently highlighted error; updated to the new index after navigation.
        /// </param>
        public void JumpToNextError(Collection<TibetSpellErrorRsp> errors, ref int currentErrorIndex)
        {
            // With no errors there is nothing to show and currentErrorIndex is left unchanged.
            if (errors.Count == 0) return;

            var caret = _editor.TextArea.Caret;
            var currentCaretPos = caret.Offset;
            var currentLine = caret.Line;

            // 👉 If the user just manually moved the caret, find the next error after the caret
            if (CaretManuallyMoved)
            {
                // Only errors on the caret's own line are searched; the pairs keep each error's
                // index in the full list so it can be shown later.
                var candidates = errors
                    .Select((e, i) => new { Error = e, Index = i })
                    .Where(x => x.Error.LineNumber == currentLine)
                    .OrderBy(x => x.Error.PositionInLine)
                    .ToList();

                if (candidates.Count > 0)
                {
                    foreach (var candidate in candidates)
                    {
                        int errorStart = _editor.Document.GetLineByNumber(candidate.Error.LineNumber).Offset + candidate.Error.PositionInLine;

                        // An error that starts exactly at the caret counts as next, so a caret
                        // placed at an error's start selects that error.
                        if (errorStart >= currentCaretPos)
                        {
                            currentErrorIndex = candidate.Index;
                            ShowWindowAt(errors, currentErrorIndex);
                            return;
                        }
                    }

                    // If all candidates are before caret, wrap to the first one
                    currentErrorIndex = candidates.First().Index;
                    // Wraps within the current line only, to its leftmost error, rather than
                    // moving on to a later line.
                    ShowWindowAt(errors, currentErrorIndex);
                    return;
                }
            }

            // 👇 Otherwise (or if no error found after caret), fall back to cycling
            for (int tries = 1; tries <= errors.Count; tries++)
            {
                // The loop always returns on its first pass, so this just advances by one with
                // wraparound: index 4 of 5 errors becomes 0.
                int candidateIdx = (currentErrorIndex + tries) % errors.Count;
                currentErrorIndex = candidateIdx;
                ShowWindowAt(errors, currentErrorIndex);
                return;
            }
        }




    }
}
