/*
 * Converts DateTime values to and from JSON strings. Reading tries the reader's ISO 8601 parse
 * before falling back to DateTime.Parse, and writing uses the round-trip "o" pattern. The
 * constructor sets _readAsUtc to false, so values keep their Kind in both directions.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peltebex.ProofMate.Models;

/// <summary>
/// 将日期时间转换为 UTC 格式的时间转换器。
/// </summary>
public class UtcDateTimeConverter : JsonConverter<DateTime>
{
    private readonly string _fmt;
    private readonly bool _readAsUtc;

    /// <summary>
    /// 初始化 <see cref="UtcDateTimeConverter"/> 类的新实例。
    /// </summary>
    public UtcDateTimeConverter()
    {
        // The "o" pattern writes a Kind marker, such as a trailing Z for UTC values.
        _fmt = "o";
        _readAsUtc = false;
    }

    /// <summary>
    /// 从 JSON 表示形式中读取日期时间。
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TryGetDateTime(out DateTime dt))
        {
            return _readAsUtc ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt;
        }

        string? s = reader.GetString();
        // Reached for strings that are not ISO 8601, which DateTime.Parse reads with the current
        // culture.
        return s is null ? default : DateTime.Parse(s);
    }

    /// <summary>
    /// 将日期时间写入 JSON 表示形式。
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        DateTime toWrite = _readAsUtc ? value.ToUniversalTime() : value;
        writer.WriteStringValue(toWrite.ToString(_fmt));
    }
}
