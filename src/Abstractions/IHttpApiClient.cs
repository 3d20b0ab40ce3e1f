using Peltebex.ProofMate.Models;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// HTTP API 客户端服务接口
/// </summary>
public interface IHttpApiClient
{
    /// <summary>
    /// 发送带 Bearer token 认证的 GET 请求
    /// </summary>
    /// <typeparam name="T">响应类型</typeparam>
    /// <param name="url">请求URL</param>
    /// <param name="token">认证 Token</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>响应数据</returns>
    Task<T?> GetWithTokenAsync<T>(string url, string token, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送 GET 请求（无认证, 可选查询参数）
    /// </summary>
    /// <typeparam name="T">响应类型</typeparam>
    /// <param name="url">请求URL</param>
    /// <param name="queryParameters">查询参数, 为空时不追加</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>响应数据</returns>
    Task<T?> GetAsync<T>(string url, IReadOnlyDictionary<string, string>? queryParameters = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送 GET 请求拿原始流（用于非 JSON 响应）。
    /// </summary>
    Task<Stream?> GetStreamAsync(
        string url,
        IReadOnlyDictionary<string, string> queryParameters,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送 POST 请求（JSON 响应）
    /// </summary>
    /// <typeparam name="TRequest">请求数据类型</typeparam>
    /// <typeparam name="TResponse">响应数据类型</typeparam>
    /// <param name="url">请求URL</param>
    /// <param name="data">请求数据</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>响应结果</returns>
    Task<TResponse?> PostAsync<TRequest, TResponse>(string url, TRequest data, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送 POST 请求并返回原始 ApiResponse 头（JSON 响应, 保留 Msg 诊断）
    /// </summary>
    /// <typeparam name="TRequest">请求数据类型</typeparam>
    /// <typeparam name="TResponse">响应数据类型</typeparam>
    /// <param name="url">请求URL</param>
    /// <param name="data">请求数据</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>原始响应头</returns>
    Task<ApiResponse<TResponse>?> PostWithHeaderAsync<TRequest, TResponse>(string url, TRequest data, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送带 Bearer 鉴权的 POST 请求，解析 ApiResponse 头并返回响应流。
    /// </summary>
    Task<ApiResponse<Stream>?> PostStreamWithHeaderAsync<TRequest>(
        string url,
        TRequest data,
        string token,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送带 Bearer 鉴权和 query string 加密状态的 multipart 文件上传请求，并解析 ApiResponse 头。
    /// </summary>
    /// <typeparam name="TResponse">响应数据类型</typeparam>
    /// <param name="url">请求URL</param>
    /// <param name="fileStream">文件内容流</param>
    /// <param name="fileName">文件名</param>
    /// <param name="language">识别语言表单字段</param>
    /// <param name="token">Bearer token</param>
    /// <param name="encryptedType">查询参数 encryptedType</param>
    /// <param name="cancellationToken">取消令牌</param>
    Task<ApiResponse<TResponse>?> PostFileWithHeaderAsync<TResponse>(
        string url,
        Stream fileStream,
        string fileName,
        string language,
        string token,
        string encryptedType = "2",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送 GET 请求返回原始字符串
    /// </summary>
    /// <param name="url">请求URL</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>响应字符串</returns>
    Task<string?> GetStringAsync(string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// 发送自定义内容（Content）的 POST 请求，返回原始 HttpResponseMessage。
    /// 业务层需自行处理响应解析（如 JSON 反序列化、Header 读取等）。
    /// </summary>
    /// <param name="url">请求URL</param>
    /// <param name="content">HTTP 请求内容（如 FormUrlEncodedContent, JsonContent, MultipartFormDataContent 等）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>HttpResponseMessage</returns>
    Task<HttpResponseMessage?> PostRawAsync(string url, HttpContent content, CancellationToken cancellationToken = default);
}
