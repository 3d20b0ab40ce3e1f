/*
 * Builds the caret status-bar text from line, column, selection length and selection bounds,
 * inserting the numbers as given without checking them.
 */
namespace Peltebex.ProofMate.Features.Editor;

public static class CaretStatusTextLogic
{
    /// <summary>
    /// Example: Format(3, 5, 0, 10, 10) gives "L: 3  Col: 5  Sel: 0 | 10,10".
    /// </summary>
    public static string Format(
        int line,
        int column,
        int selectionLength,
        int selectionStart,
        int selectionEnd)
    {
        var positionText = $"L: {line}  Col: {column}  Sel: {selectionLength}";
        // Start and end follow the pipe unchanged, comma-separated without a space.
        return $"{positionText} | {selectionStart},{selectionEnd}";
    }
}
