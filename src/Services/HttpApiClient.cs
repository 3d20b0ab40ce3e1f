/*
 * Wraps one HttpClient to call a JSON web API with GET and POST requests and to deserialize
 * replies with a single shared set of serializer options. Query strings are built from
 * dictionaries through ApiClient.BuildUrl. AddAuthHeaders stamps requests with the app version, a
 * client type id, a fixed header and an optional token. GetAsync without a token, GetStreamAsync,
 * PostAsync and PostRawAsync throw on a non-success status. The ApiResponse-returning methods
 * instead hand back the status code and headers so the caller decides what to do.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bindings;
using EditHistoryStrings;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Abstractions;

namespace Peltebex.ProofMate.Services;

public sealed class HttpApiClient : IHttpApiClient
{
    /// <summary>
    /// Shared by every call, so timeout and handler settings apply to all requests.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _jsonOptions;

    public HttpApiClient(HttpClient? client = null)
    {
        // Without an injected client, one is built whose LoggingHandler wraps a plain
        // HttpClientHandler with logging switched on.
        var c = client ?? new HttpClient(new LoggingHandler(new HttpClientHandler()) { EnableLogging = true });
        // The 180-second timeout is set only on the self-built client; a caller-supplied client
        // keeps whatever timeout it already has.
        if (client == null) c.Timeout = TimeSpan.FromSeconds(180);
        _httpClient = c;
        // Writes camelCase names and reads them case-insensitively. Numbers may arrive as strings:
        // a JSON value "42" still fills an int property.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy       = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            NumberHandling             = JsonNumberHandling.AllowReadingFromString,
            WriteIndented              = false,
        };
    }

    public async Task<T> GetAsync<T>(
        string url,
        IReadOnlyDictionary<string, string>? queryParameters = null,
        CancellationToken cancellationToken = default)
    {
        // Copying into a new Dictionary gives ApiClient.BuildUrl a mutable map and turns a null
        // argument into an empty query.
        var q = queryParameters is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(queryParameters);

        using var request = new HttpRequestMessage(HttpMethod.Get, ApiClient.BuildUrl(url, q));
        
        // These are the same three headers AddAuthHeaders adds, but no token header is sent.
        request.Headers.Add(TextTable.pyn(), MachineIdentifier.MachineInfoInstance.AppVersion);
        request.Headers.Add(TextTable.pwc(), Utils.GetRequestClientTypeId().ToString());
        request.Headers.Add(TextTable.pyo(), TextTable.ohq());
        
        var response = await _httpClient.SendAsync(request, cancellationToken);
        // Throws HttpRequestException on a non-2xx reply before the body is read.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken);
    }

    public async Task<T> GetAsync<T>(
        string url,
        string? token,
        IReadOnlyDictionary<string, string>? queryParameters = null,
        CancellationToken cancellationToken = default)
    {
        // This overload adds the app version to the given query parameters.
        var q = queryParameters is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(queryParameters);
        // Indexer assignment replaces any caller value already stored under the same key.
        q[TextTable.qsf()] = MachineIdentifier.MachineInfoInstance.AppVersion;

        using var request = new HttpRequestMessage(HttpMethod.Get, ApiClient.BuildUrl(url, q));

        AddAuthHeaders(request, token);

        // There is no status check here. The body is parsed as T whatever the status, so an error
        // body that does not fit T fails in the JSON reader instead.
        var response = await _httpClient.SendAsync(request, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken);
    }

    public Task<T> GetWithTokenAsync<T>(string url, string token, CancellationToken cancellationToken = default)
        => GetAsync<T>(url, token, null, cancellationToken);

    public async Task<Stream> GetStreamAsync(
        string url,
        IReadOnlyDictionary<string, string>? queryParameters,
        CancellationToken cancellationToken = default)
    {
        // queryParameters must be non-null, because the Dictionary copy constructor throws
        // ArgumentNullException on null. This request carries no custom headers.
        var q = new Dictionary<string, string>(queryParameters);
        var response = await _httpClient.GetAsync(ApiClient.BuildUrl(url, q), cancellationToken);
        response.EnsureSuccessStatusCode();
        // The returned stream reads the response content, and the caller is responsible for
        // disposing it.
        return await response.Content.ReadAsStreamAsync(cancellationToken);
    }

    public Task<string> GetStringAsync(string url, CancellationToken cancellationToken = default)
        => _httpClient.GetStringAsync(url, cancellationToken);

    public async Task<TResponse> PostAsync<TRequest, TResponse>(
        string url,
        TRequest? payload,
        CancellationToken cancellationToken = default)
    {
        // The payload is serialized with _jsonOptions, so a property named OrderId goes out as
        // orderId.
        var response = await _httpClient.PostAsJsonAsync(url, payload, _jsonOptions, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<TResponse>(_jsonOptions, cancellationToken);
    }

    public async Task<ApiResponse<T>> PostMultipartAsync<T>(string url, Stream fileStream, string contentType, string fileName, string p1, string p2, string? token,
        CancellationToken cancellationToken = default)
    {
        using var content = new MultipartFormDataContent();

        var streamContent = new StreamContent(fileStream);
        // The file part's media type is taken from TextTable.qsg().
        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(TextTable.qsg());

        // fileName becomes the filename of the file part in the form data.
        content.Add(streamContent, TextTable.GetEntry287(), fileName);


        content.Add(new StringContent(p1), TextTable.qsh());
        content.Add(new StringContent(p2), TextTable.qsi());

        using var request = new HttpRequestMessage(HttpMethod.Post, url);

        request.Content = content;
        AddAuthHeaders(request, token);
        var response = await _httpClient.SendAsync(request, cancellationToken);

        // Uses ReadFromJsonAsync's default web options rather than _jsonOptions. The status is not
        // checked, and is returned to the caller alongside the headers.
        var data = await response.Content.ReadFromJsonAsync<T>(cancellationToken);
        var data2 = new ApiResponse<T>()
        {
            Data = data,
            Headers = response.Headers,
            StatusCode = response.StatusCode
        };
        return data2;

    }

    public Task<ApiResponse<T>> PostFileWithHeaderAsync<T>(string url, Stream fileStream, string fileName, string language, string token, string encryptedType = "2", CancellationToken cancellationToken = default)
        => PostMultipartAsync<T>(ApiClient.BuildUrl(url, new Dictionary<string, string> { ["encryptedType"] = encryptedType }), fileStream, string.Empty, fileName, language, token, token, cancellationToken);

    public async Task<HttpResponseMessage> PostRawAsync(string url, HttpContent content, CancellationToken cancellationToken = default)
    {
        // The content is sent as given, and a non-success status throws.
        var response = await _httpClient.PostAsync(url, content, cancellationToken);
        response.EnsureSuccessStatusCode();
        return response;
    }

    public async Task<ApiResponse<Stream>> PostStreamWithHeaderAsync<T>(
        string url,
        T? payload, string token, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(payload, options: _jsonOptions)
        };

        AddAuthHeaders(request, token);

        // Whatever the status, the content stream is returned together with the response and
        // content headers for the caller to inspect.
        var response = await _httpClient.SendAsync(request, cancellationToken);
        return new ApiResponse<Stream>()
        {
            Data = await response.Content.ReadAsStreamAsync(cancellationToken),
            Headers = response.Headers,
            ContentHeaders = response.Content.Headers,
            StatusCode = response.StatusCode
        };
    }

    public async Task<ApiResponse<TResponse>> PostWithHeaderAsync<TRequest, TResponse>(
     string url,
     TRequest? payload,
     CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(payload, options: _jsonOptions)
        };

        // No token is passed, so only the version, client type and fixed headers are added.
        AddAuthHeaders(request);

        var response = await _httpClient.SendAsync(request, cancellationToken);
        return new ApiResponse<TResponse>()
        {
            Data = await response.Content.ReadFromJsonAsync<TResponse>(_jsonOptions, cancellationToken),
            Headers = response.Headers,
            ContentHeaders = response.Content.Headers,
            StatusCode = response.StatusCode
        };
    }

    private static void AddAuthHeaders(HttpRequestMessage request, string? token = null)
    {
        // A null or empty token skips only the token header; the other three headers are always
        // added.
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Add(TextTable.pym(), token);
        }
        
        request.Headers.Add(TextTable.pyn(), MachineIdentifier.MachineInfoInstance.AppVersion);
        request.Headers.Add(TextTable.pwc(), Utils.GetRequestClientTypeId().ToString());
        request.Headers.Add(TextTable.pyo(), TextTable.ohq());
    }
}
