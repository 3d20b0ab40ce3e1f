/*
 * Static request helpers that view models call directly, all sent through one HttpClient with a
 * logging handler. JSON calls delegate to an HttpApiClient that wraps that same HttpClient.
 * Header-only POSTs instead build a bare request, copy in the given headers and read the reply as
 * JSON or raw bytes. In those paths any non-success status throws through EnsureSuccessStatusCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Peltebex.ProofMate;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;

namespace Bindings;

/// <summary>
/// 视图模型直接调用的静态请求入口；JSON 请求经同一个 HttpApiClient 发出，
/// 只带 Authorization 等自定义头的 POST 用同一个 HttpClient 直接发送。
/// </summary>
public static class ApiClient
{
    /// <summary>
    /// One HttpClient serves every call from this class, including those made through Client, and
    /// its 180-second timeout applies to all of them.
    /// </summary>
    private static readonly HttpClient Http = new(new LoggingHandler(new HttpClientHandler()) { EnableLogging = true })
    {
        Timeout = TimeSpan.FromSeconds(180)
    };

    private static readonly HttpApiClient Client = new(Http);

    /// <summary>
    /// 把参数拼到地址的查询串上（已有查询串时用 &amp; 连接）。
    /// </summary>
    public static string BuildUrl(string url, Dictionary<string, string> parameters) => url.AppendQueryString(parameters);

    /// <summary>
    /// Gives exactly the same result as BuildUrl.
    /// </summary>
    public static string CreateCompleteUrl(string url, Dictionary<string, string> parameters) => BuildUrl(url, parameters);

    public static Task<T> GetJsonAsync<T>(string url, string token) => Client.GetAsync<T>(url, token);

    public static Task<TResponse> PostAsync<TRequest, TResponse>(string url, TRequest data) => Client.PostAsync<TRequest, TResponse>(url, data);

    /// <summary>
    /// 令牌放在 Authorization 头里，与登录接口的约定一致。
    /// </summary>
    public static Task<T?> PostAsync<T>(string url, string token)
        => PostAsync<T>(url, new Dictionary<string, string> { { "Authorization", token } });

    public static async Task<T?> PostAsync<T>(string url, Dictionary<string, string> headers)
    {
        // The response is disposed when the method returns, so the body has to be read before
        // then.
        using var response = await SendAsync(url, headers);
        response.EnsureSuccessStatusCode();
        // The Web preset matches property names case-insensitively and uses camelCase; a JSON null
        // body gives a null result.
        return await response.Content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web);
    }

    /// <summary>
    /// 返回内存流，可直接交给 Bitmap 解码。
    /// </summary>
    public static async Task<Stream> StreamPostAsync(string url, Dictionary<string, string> headers)
    {
        using var response = await SendAsync(url, headers);
        response.EnsureSuccessStatusCode();
        // The bytes are copied into a new MemoryStream because the response is disposed on return;
        // the caller owns the returned stream.
        return new MemoryStream(await response.Content.ReadAsByteArrayAsync());
    }

    public static Task<ApiResponse<TResponse>> PostAsPerJsonAsync<TRequest, TResponse>(string url, TRequest data, CancellationToken cancellationToken = default)
        => Client.PostWithHeaderAsync<TRequest, TResponse>(url, data, cancellationToken);

    public static Task<ApiResponse<Stream>> PostJsonBinaryResponseAsync<TRequest>(string url, TRequest data, string token)
        => Client.PostStreamWithHeaderAsync(url, data, token);

    private static Task<HttpResponseMessage> SendAsync(string url, Dictionary<string, string> headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url);
        foreach (var (name, value) in headers)
        {
            // Skipping validation lets a raw token value through; a header the request headers
            // refuse, such as a content header, is dropped without an error.
            request.Headers.TryAddWithoutValidation(name, value);
        }

        return Http.SendAsync(request);
    }
}
