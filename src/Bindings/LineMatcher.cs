namespace Bindings;

/// <summary>
/// Maps each line of the first list, in order, to an equal line of the second list,
/// falling back to the same position when no equal line follows.
/// </summary>
internal static class LineMatcher
{
    /// <summary>
    /// Keys are 1-based positions in oldLines; values are 0-based indexes into newLines.
    /// </summary>
    public static Dictionary<int, int> MapMatchingLines(
        IReadOnlyList<string> oldLines,
        IReadOnlyList<string> newLines)
    {
        var sameTextMatches = new Dictionary<int, int>();
        var oldIndex = 0;
        // Despite its name, newIndex walks oldLines.
        for (var newIndex = 1; newIndex <= oldLines.Count; newIndex++)
        {
            var oldText = oldLines[newIndex - 1];
            var matched = false;
            // The search starts after the last match, so matches stay in order and no new line is
            // used twice.
            for (var candidateIndex = oldIndex; candidateIndex < newLines.Count; candidateIndex++)
            {
                if (newLines[candidateIndex] != oldText)
                {
                    continue;
                }

                sameTextMatches[newIndex] = candidateIndex;
                oldIndex = candidateIndex + 1;
                matched = true;
                break;
            }

            if (!matched)
            {
                // With no equal line, the same position is used only if it is not behind the last
                // match and exists in newLines.
                var identityIndex = newIndex - 1;
                if (identityIndex >= oldIndex && identityIndex < newLines.Count)
                {
                    sameTextMatches[newIndex] = identityIndex;
                    oldIndex = identityIndex + 1;
                }
            }
        }

        return sameTextMatches;
    }
}
