/*
 * Message record whose Type is serialized as the enum's name. NeedGetMsg is true when a RefId
 * arrived but Msg is null or empty.
 */
using System.Text.Json.Serialization;

namespace Peltebex.ProofMate.Models;

public record SseMessage(SseMessageTypeEnum Type, string? Msg = null, long? RefId = null)
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SseMessageTypeEnum Type { get; init; } = Type;

    public string? Msg { get; init; } = Msg;

    public long? RefId { get; init; } = RefId;

    public bool NeedGetMsg => RefId.HasValue && string.IsNullOrEmpty(Msg);
}
