/*
 * Starts a separate server process once per test run on a free loopback port and gives tests three
 * helpers: plain GET, JSON POST, and a password sign-in that returns a token. Every test class
 * that joins this collection shares one instance, because the constructor publishes the URL
 * through an environment variable that the client reads only once. The tests call the server
 * through the program's own client classes for user config, spell check, OCR before and after
 * points are credited, and the update check, download and skip flow. Some tests change server-side
 * state, such as credited points or a skipped version, and later steps depend on it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bindings;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Update;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Storage.Services;
using Xunit;

namespace Peltebex.ProofMate.Tests;

/// <summary>
/// One stand-in server for every server-backed test class: the client reads its base URL once
/// (Api.cs), so the URL must not change within a run.
/// </summary>
[CollectionDefinition(nameof(StandInServer))]
public class StandInServerCollection : ICollectionFixture<StandInServer>;

/// <summary>
/// Starts the stand-in server (stubs/ProofMateServer) on a free port and points the client at it
/// through PROOFMATE_SERVER_URL.
/// </summary>
public sealed class StandInServer : IDisposable
{
    /// <summary>
    /// The dotnet process that hosts the server; Dispose kills it together with any child
    /// processes.
    /// </summary>
    private readonly Process process;
    public string Url { get; }

    public StandInServer()
    {
        // Walks up from the test output folder to the one holding ProofMate.slnx; if no such
        // folder exists, dir.Parent becomes null at the filesystem root and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ProofMate.slnx"))) dir = dir.Parent!;
        // Takes the build configuration from the output path (for example "Debug" from
        // bin/Debug/net10.0), so the server dll comes from the same configuration as the tests.
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name; // bin/<config>/net10.0
        var dll = Path.Combine(dir.FullName, "stubs", "ProofMateServer", "bin", config, "net10.0", "ProofMateServer.dll");

        // Binding to port 0 lets the OS choose a free port, and stopping the listener at once
        // frees it for the server to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        // Must run before any client call in this process, because the client reads this variable
        // a single time.
        Environment.SetEnvironmentVariable(ProofMateEndPoint.EnvironmentVariable, Url);

        // Both output streams are redirected and then drained asynchronously below, so the child
        // never blocks writing to a full pipe.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each item as its own argument, so a dll path containing spaces stays
        // intact.
        foreach (var a in new[] { dll, "--urls", Url }) psi.ArgumentList.Add(a);
        process = Process.Start(psi)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls up to 150 times, 200 ms apart, which is about 30 s, until the update manifest
        // answers. A refused connection or a non-success status both throw HttpRequestException
        // and count as "not ready yet".
        for (var i = 0; i < 150; i++)
        {
            try { http.GetStringAsync(Url + "/software/update/proofmate/latest.json").GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) { Thread.Sleep(200); }
        }
        // Reached only if every poll failed; the fixture then fails, and so does every test in the
        // collection.
        throw new InvalidOperationException("stand-in server did not start");
    }

    /// <summary>
    /// A separate client kept for the helpers; the startup client above is disposed when the
    /// constructor returns.
    /// </summary>
    private readonly HttpClient http = new();

    /// <summary>A stand-in-only endpoint (captcha answer, SMS code, credit, complete order, scan confirm).</summary>
    public Task<string> Get(string path) => http.GetStringAsync(Url + path);

    /// <summary>
    /// Sends no body when body is null, otherwise sends it as JSON; a non-2xx reply throws here, so
    /// the test fails at the call.
    /// </summary>
    public async Task Post(string path, object? body = null)
        => (await http.PostAsync(Url + path, body == null ? null : JsonContent.Create(body))).EnsureSuccessStatusCode();

    /// <summary>
    /// Password sign-in through ApiClient, as LoginViewModel does it; the token comes back in the
    /// Authorization header.
    /// </summary>
    public async Task<string> Token(string name, string password)
    {
        // A fresh 32-hex-digit id links the captcha request to the login: it is sent as the
        // Authorization header on the captcha call and again as the captcha id in the login.
        var id = Guid.NewGuid().ToString("N");
        // The captcha request is made only for its effect on the server; its response stream is
        // disposed unread.
        await (await ApiClient.StreamPostAsync(ApiEndpoints.GetAideSseCaptchaImageUrl(), new() { { "Authorization", id } })).DisposeAsync();
        // The captcha answer comes from the test endpoint for the same id, so the login can pass
        // without reading the image.
        var response = await ApiClient.PostAsPerJsonAsync<LoginRequest, TibetanTongApiResponse<string>>(
            ApiEndpoints.GetAideSseLoginUrl(), new LoginRequest(name, password, id, await Get($"/test/captcha?id={id}")));
        // Single throws if the Authorization header is missing or repeated, so a bad sign-in fails
        // here rather than later.
        return response.Headers!.GetValues("Authorization").Single();
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, not only the dotnet host.
        process.Kill(true);
        process.Dispose();
    }
}

/// <summary>
/// One test per server call, through the program's own client classes. Sign-in, wallet, points
/// log, promotions and payment run through the account view models in AccountTests.
/// </summary>
[Collection(nameof(StandInServer))]
public class ServerCallTests(StandInServer server)
{
    [Fact]
    public async Task UserConfigApi_ReadsTheSignedInUsersConfig_RefusesAForgedToken()
    {
        var api = new UserConfigApi(new HttpApiClient());
        var config = await api.GetUserConfigAsync(await server.Token("alice", "alice123"));
        // A forged token does not throw; it comes back as a response that reports itself
        // unauthorised.
        Assert.True(config!.Data!.PfmGlobalReplace);
        Assert.True((await api.GetUserConfigAsync("forged"))!.IsUnAuthorized());
    }

    [Fact]
    public async Task SpellCheck_ReportsAMisspeltWordWithItsLineAndPosition()
    {
        // Two OCR lines, and the only misspelling is "wrold" on the second. The page goes through
        // JsonHelper.ResolveResult with the same "1001" argument that the request carries.
        var page = new OcrResult { Code = 200, Data = new OcrDocument { Words = [new OcrWord { Words = "hello world", Location = new() }, new OcrWord { Words = "the wrold", Location = new() }] } };
        var response = await ApiClient.PostAsync<TibetSpellCheckRqt, CommonRsp<TibetSpellErrorRsp[]>>(
            ApiEndpoints.SpellChecker(), new TibetSpellCheckRqt("r1", JsonHelper.ResolveResult(page, "1001"), "1001", 2));

        var error = Assert.Single(response.Data);
        Assert.Equal((2, 4, 5, "wrold"), (error.LineNumber, error.PositionInLine, error.ErrorLength, error.ErrorWords));
    }

    [Fact]
    public async Task OcrEngine_StopsWithoutPoints_ThenReturnsWordsWithBoxes()
    {
        var token = await server.Token("alice", "alice123");
        var engine = new OcrEngine(new HttpApiClient(), "en");
        // Opens a new file stream on every call, because the first recognition may consume the
        // stream it was given.
        Task<OcrRecognitionResult?> Recognize() => engine.RecognizeFileAsync(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", "ocr-eng.png")), "page.png", token);

        // With no points, the first call reports IsBreak instead of failing. The credit must come
        // after this call for the second call to succeed.
        Assert.True((await Recognize())!.IsBreak);
        await server.Post("/test/credit", new { name = "alice", points = 3 });
        var result = await Recognize();
        Assert.True(result!.IsSuccess);

        // The success payload is read back into an OcrResult with the same "1001" argument used
        // when sending.
        var line = JsonHelper.ResolveResult<OcrResult>(result.EncryptedPayload!, "1001").Data.Words[0];
        Assert.Equal("hello quick brown fox", line.Words);
        // A width above 100 shows the box holds real pixel sizes rather than a default, empty
        // location.
        Assert.True(line.Location!.Width > 100);
    }

    [Fact]
    public async Task Update_NewVersionIsShownWithNotes_SkipHidesItEvenAfterANormalConfigSave()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Each call builds a fresh container, but every container reads and writes the same config
        // file in dir. Registering the FileConfigStore after ConfigureServices makes it the one
        // GetRequiredService returns, since the last registration wins.
        IServiceProvider Start()
        {
            var services = new ServiceCollection();
            App.ConfigureServices(services);
            services.AddSingleton<IConfigStore>(new FileConfigStore(Path.Combine(dir, "proofmate_config.json")));
            return services.BuildServiceProvider();
        }

        var app = Start();
        var config = app.GetRequiredService<IConfigService>();
        config.Config.UpdateSource = server.Url + "/software/update/proofmate/";
        var updates = app.GetRequiredService<IUpdateService>();

        // Checked with true here but with no argument at the end; only that final check is
        // expected to honour the skip.
        var result = await updates.CheckAsync(true);
        Assert.Equal((true, "1.1.0", "修复若干问题，提升识别速度。"), (result.HasUpdate, result.LatestVersion, result.ReleaseNotes));
        await updates.DownloadAsync();
        // After DownloadAsync, a second check reports the downloaded version as ready to apply.
        Assert.True((await updates.CheckAsync(true)).ReadyToApply);

        var dialog = app.GetRequiredService<UpdateViewModel>();
        dialog.Load(result);
        await dialog.SkipVersionCommand.ExecuteAsync(null);
        // Forces an ordinary config save after the skip; the final check shows this save keeps the
        // skipped version.
        config.AddRecentFolder(dir); // an ordinary save afterwards

        // A new container reads only what reached the file, so this check sees persisted state and
        // nothing held in memory.
        Assert.False((await Start().GetRequiredService<IUpdateService>().CheckAsync()).HasUpdate);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task Update_ManualCheckOffersASkippedVersionAgain()
    {
        var (main, config, dialogs) = AccountTestKit.NewApp();
        config.Config.UpdateSource = server.Url + "/software/update/proofmate/";

        await main.AppCommands.CheckUpdateCommand.ExecuteAsync(null);
        // The first check must show exactly one dialog, and it must be an UpdateViewModel; its
        // skip command marks 1.1.0 as skipped.
        await Assert.IsType<UpdateViewModel>(Assert.Single(dialogs.Shown)).SkipVersionCommand.ExecuteAsync(null);
        await main.AppCommands.CheckUpdateCommand.ExecuteAsync(null);

        // dialogs.Shown records dialogs in order, so index 1 is the dialog from the second manual
        // check, which still offers 1.1.0.
        Assert.Equal("1.1.0", Assert.IsType<UpdateViewModel>(dialogs.Shown[1]).LatestVersion);
    }
}
