/*
 * Resolves and opens the customer-service link. A configured value is used only when it trims to
 * an absolute http or https URI, and DefaultUrl is used otherwise. Open passes the result to the
 * operating system's default handler.
 */
using System;
using System.Diagnostics;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 企微客服链接处理
/// 优先使用企微专属地址，确保跳转到指定客服会话入口。
/// </summary>
public static class CustomerServiceLink
{
    /// <summary>
    /// 企微客服专属链接（固定入口）
    /// </summary>
    public const string DefaultUrl = "https://work.weixin.qq.com/kfid/YOUR_KF_ID";

    /// <summary>
    /// 解析客服链接，优先使用配置，配置无效时回退默认值
    /// </summary>
    public static string Resolve(string? configuredUrl)
    {
        if (!string.IsNullOrWhiteSpace(configuredUrl))
        {
            // The trimmed form is both checked and returned; relative paths and other schemes such
            // as mailto or ftp fall back to DefaultUrl.
            var trimmed = configuredUrl.Trim();
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                return trimmed;
            }
        }

        return DefaultUrl;
    }

    /// <summary>
    /// 用系统浏览器打开客服链接
    /// </summary>
    public static void Open(string? configuredUrl)
    {
        var url = Resolve(configuredUrl);

        try
        {
            // UseShellExecute makes the system open the URL with its default handler instead of
            // trying to run it as an executable.
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // A failed launch is only logged and not rethrown.
            AvaloniaLogExt.Warn($"[CustomerServiceLink] 打开客服链接失败: {ex.Message}, URL={url}.");
        }
    }
}
