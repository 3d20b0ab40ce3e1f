/*
 * Streams the body of an HTTP GET response line by line and hands each line that starts with a
 * configured prefix, stripped and trimmed, to a message callback. Failures in the request, in the
 * stream or in the callback go to an optional error callback. One cancellation source is shared by
 * the read loop, Cancel2 and Dispose, and each read call replaces it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Peltebex.ProofMate;

namespace Bindings;

internal class EventStreamClient : IDisposable
{
    private readonly HttpClient httpClient;
    private readonly bool ownsClient;
    /// <summary>
    /// Created anew by each ReadEventsAsync call, so Cancel2 and Dispose act on the most recent
    /// one.
    /// </summary>
    private CancellationTokenSource cancellationSource;

    public EventStreamClient(HttpClient client = null)
    {
        HttpClient clientToUse = client;
        if (client == null)
        {
            clientToUse = new HttpClient();
            // The infinite timeout lets the read last as long as the stream stays open; a client
            // passed in keeps its own timeout.
            clientToUse.Timeout = Timeout.InfiniteTimeSpan;
        }

        httpClient = clientToUse;
        // Dispose releases only a client created here; a client passed in stays the caller's to
        // dispose.
        ownsClient = client == null;
    }

    public async Task ReadEventsAsync(string url, Func<string, Task> onMessage = null, Func<Exception, Task> onError = null,
        CancellationToken cancellationToken = default)
    {
        string message = default;
        // Linking lets either the caller's token or Cancel2 stop the read.
        cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(EditHistoryStrings.TextTable.GetEventStreamMediaType()));
            request.Headers.Add(EditHistoryStrings.TextTable.GetClientTypeHeaderName(), Utils.GetRequestClientTypeId().ToString());

            // ResponseHeadersRead returns once the headers arrive, so the body is read as it
            // streams in rather than buffered whole.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationSource.Token);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationSource.Token);
            using var reader = new System.IO.StreamReader(stream);
            while (!cancellationSource.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(cancellationSource.Token);
                // A null line means the server closed the stream, which ends the method without an
                // error.
                if (line == null)
                    break;

                if (string.IsNullOrWhiteSpace(line) || !line.StartsWith(EditHistoryStrings.TextTable.GetDataFieldPrefix()))
                    continue;

                // The text after the first five characters, trimmed, becomes the message.
                message = line.Substring(5).Trim();
                if (onMessage != null)
                {
                    // A failing handler is reported to onError and the loop keeps reading; with no
                    // onError the exception is dropped.
                    try
                    {
                        await onMessage(message);
                    }
                    catch (Exception handlerException)
                    {
                        if (onError != null)
                            await onError(handlerException);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (IsCanceled(cancellationSource, cancellationToken))
        {
        }
        catch (Exception ex)
        {
            // Any other failure, including a non-success status from EnsureSuccessStatusCode, ends
            // the read here, while a cancellation that either token requested ends silently.
            if (onError != null)
                await onError(ex);
        }
    }

    private static bool IsCanceled(CancellationTokenSource source, CancellationToken token)
    {
        // Separates a requested stop from other OperationCanceledExceptions, which reach onError
        // instead.
        return source?.IsCancellationRequested == true || token.IsCancellationRequested;
    }

    public void Cancel2()
    {
        // Does nothing before the first read, when no source exists yet.
        cancellationSource?.Cancel();
    }

    public void Dispose()
    {
        cancellationSource?.Dispose();
        if (ownsClient)
            httpClient?.Dispose();
    }
}
