/*
 * Reads a stored JSON array of line GUIDs; null, blank text and a JSON null give an empty list,
 * and malformed JSON throws JsonException.
 */
using System.Text.Json;

namespace Bindings;

internal static class LineIdJson
{
    /// <summary>
    /// 读取保存时记录的行 ID（JSON 数组）；空串表示没有行。
    /// </summary>
    public static IReadOnlyList<Guid> Deserialize(string? json)
    {
        return string.IsNullOrWhiteSpace(json)
            ? []
            : JsonSerializer.Deserialize<List<Guid>>(json) ?? [];
    }
}
