// Stand-in for the unserved package FlakeId: only the members ProofMate calls (Id.Create() and the
// cast to long in Storage/Infrastructure/ImageBizIdGenerator.cs).
namespace FlakeId;

/// <summary>
/// A unique, time-ordered 64-bit id: milliseconds since 2020-01-01 (41 bits), a per-process
/// number (10 bits) and a sequence within the millisecond (12 bits).
/// </summary>
public readonly struct Id
{
    private static readonly long Epoch = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
    private static readonly long ProcessBits = Environment.ProcessId & 0x3FF;
    private static readonly object Gate = new();
    private static long _lastMs;
    private static long _sequence;

    private readonly long _value;

    private Id(long value) => _value = value;

    public static Id Create()
    {
        lock (Gate)
        {
            var ms = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Epoch, _lastMs);
            if (ms == _lastMs)
            {
                _sequence = (_sequence + 1) & 0xFFF;
                // Sequence used up within this millisecond: move on to the next one.
                if (_sequence == 0) ms++;
            }
            else
            {
                _sequence = 0;
            }
            _lastMs = ms;
            return new Id((ms << 22) | (ProcessBits << 12) | _sequence);
        }
    }

    public static explicit operator long(Id id) => id._value;

    public override string ToString() => _value.ToString();
}
