/*
 * Converts lists of diff segments to and from JSON using the default System.Text.Json options.
 * Null, empty or whitespace input, and a JSON null, all come back as an empty list.
 */
using System.Text.Json;
using Peltebex.ProofMate.Features.EditHistory;

namespace Bindings;

internal static class LineChangeSegmentsJson
{
    public static string Serialize(IReadOnlyList<EditHistoryDiffSegment> segments)
    {
        return JsonSerializer.Serialize(segments);
    }

    /// <summary>
    /// 空串表示没有存储片段。
    /// </summary>
    public static IReadOnlyList<EditHistoryDiffSegment> Deserialize(string? json)
    {
        return string.IsNullOrWhiteSpace(json)
            ? []
            : JsonSerializer.Deserialize<List<EditHistoryDiffSegment>>(json) ?? [];
    }
}
