using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Peltebex.ProofMate.Storage.Services;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// JSON 读写。识别结果（OcrResult）在接口与文件中的编码：System.Text.Json 序列化后，
/// 用 DatabaseEncryptionService.EncryptForStorage(json, idStr) 加密成 base64 文本；
/// 解码为 DecryptForStorage(payload, idStr) 后再反序列化。
/// </summary>
public static class JsonHelper
{
    private static readonly DatabaseEncryptionService Encryption = new();

    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// SQLite 数据库文件头：PRF v1 工程文件就是 SQLite 数据库
    /// </summary>
    private static readonly byte[] PrfV1Header = "SQLite format 3\0"u8.ToArray();

    /// <summary>
    /// 反序列化未加密的 JSON 文本
    /// </summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, ReadOptions);

    /// <summary>
    /// 把对象编码为加密文本
    /// </summary>
    private static string Serialize<T>(T value, string idStr)
        => Encryption.EncryptForStorage(JsonSerializer.Serialize(value), idStr ?? string.Empty);

    /// <summary>
    /// 解码加密文本；用 idStr 解不开时依次试 otherIdStrs
    /// </summary>
    public static T DeserializeEncrypted<T>(string payload, string idStr, params string[]? otherIdStrs)
    {
        Exception? lastError = null;
        foreach (var id in otherIdStrs is { Length: > 0 } ? [idStr, .. otherIdStrs] : new[] { idStr })
        {
            try
            {
                return JsonSerializer.Deserialize<T>(Encryption.DecryptForStorage(payload, id ?? string.Empty), ReadOptions)!;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or DecoderFallbackException)
            {
                lastError = ex;
            }
        }
        throw lastError!;
    }

    /// <summary>
    /// 解码接口返回的加密识别结果
    /// </summary>
    public static T ResolveResult<T>(string payload, string idStr) => DeserializeEncrypted<T>(payload, idStr);

    /// <summary>
    /// 把识别结果编码为接口使用的加密文本（拼写检查等请求的 jsonData）
    /// </summary>
    public static string ResolveResult<T>(T result, string idStr) where T : class => Serialize(result, idStr);

    /// <inheritdoc cref="ResolveResult{T}(T, string)"/>
    public static string ToJson<T>(this T result, string idStr) where T : class => Serialize(result, idStr);

    /// <summary>
    /// 读取并解码 JsonHelper 写的文件
    /// </summary>
    public static async Task<T> DeserializeAsync<T>(string path, string idStr)
        => DeserializeEncrypted<T>(await File.ReadAllTextAsync(path), idStr);

    /// <inheritdoc cref="DeserializeAsync{T}(string, string)"/>
    public static Task<T> AnalyzeOcrResultJsonAsync<T>(string path, string idStr) => DeserializeAsync<T>(path, idStr);

    /// <summary>
    /// 编码后写入文件
    /// </summary>
    public static Task WriteAllTextAsync<T>(string path, T value, string idStr)
        => File.WriteAllTextAsync(path, Serialize(value, idStr));

    /// <summary>
    /// 编码后写入文件，并返回写入的文本
    /// </summary>
    public static async Task<string> SaveAndGetJsonAsync<T>(string path, T value, string idStr)
    {
        var payload = Serialize(value, idStr);
        await File.WriteAllTextAsync(path, payload);
        return payload;
    }

    /// <summary>
    /// 读出 source（idStr 或 otherIdStrs 之一可解），用 idStr 重新编码写到 destination
    /// </summary>
    public static async Task CopyAsync<T>(string source, string destination, string idStr, string[] otherIdStrs)
    {
        var value = DeserializeEncrypted<T>(await File.ReadAllTextAsync(source), idStr, otherIdStrs);
        await WriteAllTextAsync(destination, value, idStr);
    }

    /// <summary>
    /// 检查缓存文件：存在时读出并解码（idStr 或 otherIdStrs 之一可解）；不存在时返回 default
    /// </summary>
    public static async Task<T?> bka<T>(string path, string idStr, string[]? otherIdStrs)
    {
        if (!File.Exists(path))
            return default;

        return DeserializeEncrypted<T>(await File.ReadAllTextAsync(path), idStr, otherIdStrs);
    }

    public static bool IsNullOrEmpty(string? path) => string.IsNullOrEmpty(path);

    /// <summary>
    /// 文件是否已是 PRF v1 格式（SQLite 数据库）。JsonHelper 写的文件是 base64 文本，永远不是。
    /// </summary>
    public static bool IsPrfV1Bytes(string path)
    {
        using var stream = File.OpenRead(path);
        var header = new byte[PrfV1Header.Length];
        return stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
               && header.AsSpan().SequenceEqual(PrfV1Header);
    }
}
