using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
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
    private static readonly JsonSerializerOptions ConfigReadOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IConfigStore _configStore;
    private readonly HttpClient _httpClient;
    private UpdateFeed? _latest;

    public UpdateService(IConfigStore configStore, HttpClient? httpClient = null)
    {
        _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    public bool IsUpdateSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();

    private static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task<UpdateCheckResult> CheckAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        try
        {
            var machine = ReadMachineConfig();
            var feed = await _httpClient.GetFromJsonAsync<UpdateFeed>(SourceUrl(machine) + FeedFileName, JsonSerializerOptions.Web, cancellationToken);
            _latest = feed;
            var hasUpdate = feed != null
                            && Version.TryParse(feed.Version, out var latest)
                            && latest > Version.Parse(CurrentVersion)
                            && feed.Version != machine.SkippedVersion;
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
        var url = new Uri(new Uri(SourceUrl(ReadMachineConfig())), feed.Url);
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

    private MachineConfig ReadMachineConfig()
    {
        if (!_configStore.Exists())
            return new MachineConfig();
        return JsonSerializer.Deserialize<MachineConfig>(_configStore.ReadAllText(), ConfigReadOptions) ?? new MachineConfig();
    }

    /// <summary>
    /// 只改配置文件里的 SkippedVersion 一项，其余内容原样保留。
    /// </summary>
    private async Task WriteSkippedVersionAsync(string? version, CancellationToken cancellationToken)
    {
        var root = (_configStore.Exists() ? JsonNode.Parse(_configStore.ReadAllText()) as JsonObject : null) ?? new JsonObject();
        var key = root.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, nameof(MachineConfig.SkippedVersion), StringComparison.OrdinalIgnoreCase))
                  ?? nameof(MachineConfig.SkippedVersion);
        root[key] = version;
        await _configStore.WriteAllTextAsync(root.ToJsonString(), cancellationToken);
    }

    private static string SourceUrl(MachineConfig machine)
        => (string.IsNullOrWhiteSpace(machine.UpdateSource) ? AppDefaults.UpdateSourceRoot : machine.UpdateSource).TrimEnd('/') + "/";

    private static string PackagePath(UpdateFeed feed)
        => Path.Combine(Path.GetTempPath(), "ProofMate", "update", Path.GetFileName(feed.Url));

    private sealed record UpdateFeed(string Version, string? ReleaseNotes, string Url);
}
