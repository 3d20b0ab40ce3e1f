/*
 * Predicates that classify a single edit-history line, one of which answers false for every line.
 */
using Peltebex.ProofMate.Features.EditHistory;

namespace Bindings;

internal static class ChangeLineChecks
{
    public static bool NeverHighlighted(EditHistoryLineInfo line)
    {
        return false;
    }

    public static bool IsEmptyChangeLine(EditHistoryLineInfo line)
    {
        return IsEmptyChange(line);
    }

    /// <summary>
    /// Insert or delete with no written text.
    /// </summary>
    public static bool IsEmptyChange(EditHistoryLineInfo line)
    {
        // Only null or zero-length text counts, so whitespace-only text is not empty; Edit and
        // None kinds never pass.
        return line.LineKind is EditHistoryChangeKind.Insert or EditHistoryChangeKind.Delete
            && string.IsNullOrEmpty(line.Text);
    }
}
