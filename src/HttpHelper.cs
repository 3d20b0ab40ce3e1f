/*
 * Wraps one shared HttpClient, set up in the static constructor, in extension methods on URL
 * strings. BuildQueryString encodes the parameters that AppendQueryString attaches before GetAsync
 * sends them, and the GET and POST helpers raise HttpRequestException on a non-success status.
 */
using System.Net.Http;
using Peltebex.ProofMate.Services;

namespace Peltebex.ProofMate;

public static class HttpHelper
{
    private static readonly HttpClient HttpClient;

    private static readonly System.Text.Json.JsonSerializerOptions JsonSerializerOptions;

    /// <summary>
    /// Pairs whose key or value is null, empty or whitespace are dropped, so {a:"1", b:" "} yields
    /// "a=1".
    /// </summary>
    public static string BuildQueryString(Dictionary<string, string> parameters)
    {
        if (parameters.Count == 0)
        {
            return string.Empty;
        }

        var queryBuilder = new System.Text.StringBuilder();
        foreach (var (key, value) in parameters)
        {
            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
            {
                queryBuilder.Append(Uri.EscapeDataString(key));
                queryBuilder.Append('=');
                queryBuilder.Append(Uri.EscapeDataString(value));
                queryBuilder.Append('&');
            }
        }

        if (queryBuilder.Length > 0)
        {
            // Removes the trailing '&'. If every pair was dropped, the length is already zero and
            // an empty string is returned.
            queryBuilder.Length--;
        }

        return queryBuilder.ToString();
    }

    public static string AppendQueryString(this string url, Dictionary<string, string> parameters)
    {
        var queryString = BuildQueryString(parameters);
        if (string.IsNullOrEmpty(queryString))
        {
            return url;
        }

        // An existing '?' means the URL already has a query, so "x?p=1" plus {q:"2"} gives
        // "x?p=1&q=2".
        return url.Contains('?') ? url + "&" + queryString : url + "?" + queryString;
    }

    public static async Task<Stream> GetAsync(this string url, Dictionary<string, string> para,
        CancellationToken cancellationToken = default)
    {
        var response = await HttpClient.GetAsync(url.AppendQueryString(para), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // The caller owns the returned stream, and the response itself is not disposed here.
        return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    }


    public static async Task<string> GetStringAsync(this string url, CancellationToken cancellationToken = default)
    {
        var response = await HttpClient.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
        return response;
    }


    public static async Task<HttpResponseMessage> PostRawAsync(this string url, HttpContent content,
        CancellationToken cancellationToken = default)
    {
        var response = await HttpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);

        // The successful response is handed back whole, so the caller reads and disposes it.
        response.EnsureSuccessStatusCode();

        return response;
    }

    /// <summary>
    /// Logging is switched off on the handler, and the 180-second timeout applies to every request
    /// made through these helpers.
    /// </summary>
    static HttpHelper()
    {
        var httpHandle = new HttpClientHandler();
        var loggingHandler = new LoggingHandler(httpHandle);
        loggingHandler.EnableLogging = false;
        HttpClient = new HttpClient(loggingHandler)
        {
            Timeout = TimeSpan.FromSeconds(180)
        };
        JsonSerializerOptions = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }
}
