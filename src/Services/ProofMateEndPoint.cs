using System;
using System.IO;
using System.Text.Json;
using Peltebex.ProofMate.Abstractions;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 服务器地址：环境变量 PROOFMATE_SERVER_URL 优先，其次是配置文件（proofmate_config.json）里的 ServerUrl。
/// 代码里不写死任何地址；两处都没有设置时返回空串，请求会以无效地址失败。
/// </summary>
public static class ProofMateEndPoint
{
    public const string EnvironmentVariable = "PROOFMATE_SERVER_URL";
    public const string SettingName = "ServerUrl";

    public static string GetHostEndpoint()
    {
        var url = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (string.IsNullOrWhiteSpace(url))
            url = ReadSetting(new FileConfigStore());
        return (url ?? string.Empty).Trim().TrimEnd('/');
    }

    /// <summary>
    /// 校对（拼写检查）服务与主服务同一地址。
    /// </summary>
    public static string GetProofAssistEndpoint() => GetHostEndpoint();

    private static string? ReadSetting(IConfigStore store)
    {
        try
        {
            if (!store.Exists())
                return null;

            using var doc = JsonDocument.Parse(store.ReadAllText());
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, SettingName, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
                    return property.Value.GetString();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            Console.WriteLine("读取服务器地址失败: " + ex.Message);
        }

        return null;
    }
}
