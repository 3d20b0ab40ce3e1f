using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 读取配置 UpdateSource 指向的更新源（其下的 latest.json：version、releaseNotes、url），
/// 更新包下载到临时目录，应用时交给系统打开。
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private const string FeedFileName = "latest.json";
    private readonly IConfigService _configService;
    private readonly HttpClient _httpClient;
    private UpdateFeed? _latest;

    public UpdateService(IConfigService configService, HttpClient? httpClient = null)
    {
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    public bool IsUpdateSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();

    private static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task<UpdateCheckResult> CheckAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        try
        {
            var config = _configService.Config;
            var feed = await _httpClient.GetFromJsonAsync<UpdateFeed>(SourceUrl(config.UpdateSource) + FeedFileName, JsonSerializerOptions.Web, cancellationToken);
            _latest = feed;
            var hasUpdate = feed != null
                            && Version.TryParse(feed.Version, out var latest)
                            && latest > Version.Parse(CurrentVersion)
                            && feed.Version != config.SkippedVersion;
            return new UpdateCheckResult(hasUpdate, hasUpdate && File.Exists(PackagePath(feed!)), CurrentVersion, feed?.Version, feed?.ReleaseNotes);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or IOException or UriFormatException)
        {
            return new UpdateCheckResult(false, false, CurrentVersion, CheckFailureReason: "检查更新失败：" + ex.Message);
        }
    }

    public async Task DownloadAsync(IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        var feed = _latest ?? throw new InvalidOperationException("请先检查更新");
        var url = new Uri(new Uri(SourceUrl(_configService.Config.UpdateSource)), feed.Url);
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        var path = PackagePath(feed);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var total = response.Content.Headers.ContentLength ?? 0;
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            done += read;
            if (total > 0)
                progress?.Report((double)done / total);
        }

        progress?.Report(1d);
    }

    public Task ApplyAndRestartAsync(CancellationToken cancellationToken = default)
    {
        var path = _latest == null ? null : PackagePath(_latest);
        if (path == null || !File.Exists(path))
            throw new InvalidOperationException("更新包尚未下载");

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    public Task SkipVersionAsync(string version, CancellationToken cancellationToken = default)
        => WriteSkippedVersionAsync(version, cancellationToken);

    public Task ClearSkippedVersionAsync(CancellationToken cancellationToken = default)
        => WriteSkippedVersionAsync(null, cancellationToken);

    /// <summary>
    /// 跳过的版本记在设置里（本机部分），随设置一起保存，之后的保存不会把它丢掉。
    /// </summary>
    private Task WriteSkippedVersionAsync(string? version, CancellationToken cancellationToken)
    {
        _configService.Config.SkippedVersion = version;
        return _configService.SaveConfigAsync(cancellationToken);
    }

    /// <summary>
    /// 设置页显示的更新通道：按运行平台区分
    /// </summary>
    public static string GetUpdateChannel(string runtimeIdentifier) => "正式版 " + runtimeIdentifier;

    private static string SourceUrl(string? updateSource)
        => (string.IsNullOrWhiteSpace(updateSource) ? AppDefaults.UpdateSourceRoot : updateSource).TrimEnd('/') + "/";

    private static string PackagePath(UpdateFeed feed)
        => Path.Combine(Path.GetTempPath(), "ProofMate", "update", Path.GetFileName(feed.Url));

    private sealed record UpdateFeed(string Version, string? ReleaseNotes, string Url);
}
