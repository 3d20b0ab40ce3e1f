using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 记录每个请求的方法、地址和状态码（不记录请求头，令牌不会进日志）。
/// </summary>
public sealed class LoggingHandler : DelegatingHandler
{
    public LoggingHandler(HttpMessageHandler innerHandler) : base(innerHandler)
    {
    }

    public bool EnableLogging { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        if (EnableLogging)
            Console.WriteLine($"HTTP {request.Method} {request.RequestUri} -> {(int)response.StatusCode}");
        return response;
    }
}
