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
/// Starts the stand-in server (stubs/ProofMateServer) on a free port and points the client at it
/// through PROOFMATE_SERVER_URL.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process process;
    public string Url { get; }

    public StandInServer()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ProofMate.slnx"))) dir = dir.Parent!;
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name; // bin/<config>/net10.0
        var dll = Path.Combine(dir.FullName, "stubs", "ProofMateServer", "bin", config, "net10.0", "ProofMateServer.dll");

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable(ProofMateEndPoint.EnvironmentVariable, Url);

        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--urls", Url }) psi.ArgumentList.Add(a);
        process = Process.Start(psi)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var i = 0; i < 150; i++)
        {
            try { http.GetStringAsync(Url + "/software/update/proofmate/latest.json").GetAwaiter().GetResult(); return; }
            catch (HttpRequestException) { Thread.Sleep(200); }
        }
        throw new InvalidOperationException("stand-in server did not start");
    }

    public void Dispose()
    {
        process.Kill(true);
        process.Dispose();
    }
}

/// <summary>
/// One server for every server-backed class: Api reads the server URL once per process.
/// </summary>
[CollectionDefinition("StandInServer")]
public class StandInServerCollection : ICollectionFixture<StandInServer>;

/// <summary>
/// One test per server call. ApiClient, HttpApiClient and EventStreamClient wait for other helpers'
/// types, so most calls go through HttpClient in the shapes the client's DTOs read.
/// </summary>
[Collection("StandInServer")]
public class ServerCallTests(StandInServer server)
{
    private readonly HttpClient http = new();
    private static readonly JsonSerializerOptions Web = JsonSerializerOptions.Web;

    private async Task<TibetanTongApiResponse<T>> Post<T>(string url, object body, string? auth = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: Web) };
        if (auth != null) request.Headers.TryAddWithoutValidation("Authorization", auth);
        var response = await http.SendAsync(request);
        return (await response.Content.ReadFromJsonAsync<TibetanTongApiResponse<T>>(Web))!;
    }

    private async Task<TibetanTongApiResponse<T>> Get<T>(string url, string token)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("token", token);
        return (await (await http.SendAsync(request)).Content.ReadFromJsonAsync<TibetanTongApiResponse<T>>(Web))!;
    }

    private async Task<string> SignIn(string name, string password)
    {
        var id = Guid.NewGuid().ToString("N");
        var image = await http.SendAsync(new HttpRequestMessage(HttpMethod.Post, ApiEndpoints.GetAideSseCaptchaImageUrl()) { Headers = { { "Authorization", id } } });
        Assert.Equal("image/png", image.Content.Headers.ContentType!.MediaType);
        var answer = await http.GetStringAsync($"{server.Url}/test/captcha?id={id}");
        var response = await http.PostAsJsonAsync(ApiEndpoints.GetAideSseLoginUrl(), new { name, password, clientId = id, captcha = answer, loginType = 5 }, Web);
        Assert.True((await response.Content.ReadFromJsonAsync<TibetanTongApiResponse<string>>(Web))!.IsSuccess());
        return response.Headers.GetValues("Authorization").Single();
    }

    [Fact]
    public async Task PasswordLogin_TokenFromHeaderReadsUserInfo_WrongCaptchaIsRejected()
    {
        var token = await SignIn("alice", "alice123");
        var info = await Post<UserInfo>(ApiEndpoints.GetAideSseUserInfoUrl(), new { }, token);
        Assert.Equal(new UserInfo("alice", "1001"), info.Data);

        var wrong = await Post<string>(ApiEndpoints.GetAideSseLoginUrl(), new { name = "alice", password = "alice123", clientId = "none", captcha = "0000", loginType = 5 });
        Assert.False(wrong.IsSuccess());
        Assert.True((await Post<UserInfo>(ApiEndpoints.GetAideSseUserInfoUrl(), new { }, "forged")).IsUnAuthorized());
    }

    [Fact]
    public async Task SmsLogin_AcceptsOnlyTheCodeSent()
    {
        var sent = await Post<string>(ApiEndpoints.GetAideSseSmsCaptchaUrl(), new CaptchaDto("13800000002", "md5"));
        Assert.True(sent.IsSuccess());
        var code = await http.GetStringAsync($"{server.Url}/test/sms?phone=13800000002");

        Assert.False((await Post<string>(ApiEndpoints.GetAideSseLoginUrl(), new { phone = "13800000002", captcha = "x" + code, loginType = 3 })).IsSuccess());
        var response = await http.PostAsJsonAsync(ApiEndpoints.GetAideSseLoginUrl(), new { phone = "13800000002", captcha = code, loginType = 3 }, Web);
        Assert.NotEmpty(response.Headers.GetValues("Authorization").Single());
    }

    [Fact]
    public async Task ScanLogin_StreamSendsConnectedThenAuthOnceTheKeyIsConfirmed()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var request = new HttpRequestMessage(HttpMethod.Get, ApiEndpoints.GetAideSseStreamUrl());
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cts.Token));
        async Task<SseMessage> Next()
        {
            string? line;
            while (!(line = await reader.ReadLineAsync(cts.Token))!.StartsWith("data:")) { }
            return JsonSerializer.Deserialize<SseMessage>(line.Substring(5).Trim(), Web)!;
        }

        var connected = await Next();
        Assert.Equal(SseMessageTypeEnum.Connected, connected.Type);
        var key = (await Post<string>(ApiEndpoints.GetAideSseCaptchaUrl(), new { }, connected.Msg)).Data;
        Assert.False((await Post<string>(ApiEndpoints.GetAideSseLoginUrl(), new { scanCode = connected.Msg, loginType = 11 })).IsSuccess());

        (await http.PostAsync($"{server.Url}/test/scan-confirm?key={key}&name=bob", null)).EnsureSuccessStatusCode();
        Assert.Equal(SseMessageTypeEnum.Auth, (await Next()).Type);
        Assert.True((await Post<string>(ApiEndpoints.GetAideSseLoginUrl(), new { scanCode = connected.Msg, loginType = 11 })).IsSuccess());
    }

    [Fact]
    public async Task UserConfig_NeedsAValidToken()
    {
        var token = await SignIn("alice", "alice123");
        var config = await Get<JsonObject>(Api.UserConfigApi, token);
        Assert.Equal(1.5m, (decimal)config.Data!["pointRate"]!);
        Assert.True((await Get<JsonObject>(Api.UserConfigApi, "forged")).IsUnAuthorized());
    }

    [Fact]
    public async Task Billing_AnswersUnpaidUntilATestCompletesTheOrder()
    {
        var token = await SignIn("bob", "bob12345");
        Assert.Equal(0, (await Get<PointAggregationDto>(ApiEndpoints.WapUserWalletGetAvailable(), token)).Data!.Points);
        var promotions = await Get<PointsPromotionsDto>(ApiEndpoints.WapPointsPromotions(), token);
        var plan = promotions.Data!.Rule.First();

        var qr = new HttpRequestMessage(HttpMethod.Post, ApiEndpoints.OrderPaymentQrCode) { Content = JsonContent.Create(new OrderRequestDto { PromoItemCode = plan.Code }, options: Web) };
        qr.Headers.Add("token", token);
        var qrResponse = await http.SendAsync(qr);
        var png = await qrResponse.Content.ReadAsByteArrayAsync();
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, png[..4]);
        var orderNo = qrResponse.Headers.GetValues("LString").Single();

        var statusUrl = StatusUrl(orderNo);
        Assert.NotEqual(nameof(OrderStatusDto.Completed), (await Get<string>(statusUrl, token)).Data);
        (await http.PostAsync($"{server.Url}/test/complete-order?orderNo={orderNo}", null)).EnsureSuccessStatusCode();
        Assert.True(Enum.TryParse<OrderStatusDto>((await Get<string>(statusUrl, token)).Data, out var status) && status == OrderStatusDto.Completed);

        Assert.Equal(plan.DestPoints, (await Get<PointAggregationDto>(ApiEndpoints.WapUserWalletGetAvailable(), token)).Data!.Points);
        var log = await Get<List<UserPointsLogDto>>(ApiEndpoints.WapUserPointsLogGet() + "?page=1&limit=10", token);
        Assert.Equal(1, log.Meta!.Total);
        Assert.Equal(plan.DestPoints, log.Data!.Single().ChangeValue);
    }

    private static string StatusUrl(string orderNo)
        => ApiEndpoints.OrderPaymentQueryStatus.AppendQueryString(new Dictionary<string, string> { { "OrderNo", orderNo } });

    [Fact]
    public async Task SpellCheck_ReportsWordsMissingFromTheWordList()
    {
        var page = new JsonObject { ["code"] = 200, ["data"] = new JsonObject { ["words_result"] = new JsonArray(new JsonObject { ["words"] = "hello world" }, new JsonObject { ["words"] = "the wrold" }) } };
        var payload = new DatabaseEncryptionService().EncryptForStorage(page.ToJsonString(), "1001");
        var response = await http.PostAsJsonAsync(ApiEndpoints.SpellChecker(), new TibetSpellCheckRqt("r1", payload, "1001"), Web);
        var errors = (await response.Content.ReadFromJsonAsync<CommonRsp<TibetSpellErrorRsp[]>>(Web))!.Data;

        var error = Assert.Single(errors);
        Assert.Equal((2, 4, 5, "wrold"), (error.LineNumber, error.PositionInLine, error.ErrorLength, error.ErrorWords));
    }

    [Fact]
    public async Task Ocr_StopsWithoutPoints_ThenReturnsEncryptedWordsWithBoxes()
    {
        var token = await SignIn("alice", "alice123");
        async Task<TibetanTongApiResponse<string>> Ocr()
        {
            var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "ocr-eng.png"))), "file", "page.png" },
                { new StringContent("en"), "language" },
                { new StringContent(token), "token" },
            };
            var response = await http.PostAsync(Api.OcrApi + "?encryptedType=2", form);
            return (await response.Content.ReadFromJsonAsync<TibetanTongApiResponse<string>>())!; // default options, as PostMultipartAsync reads
        }

        Assert.True((await Ocr()).IsInsufficient());
        (await http.PostAsJsonAsync($"{server.Url}/test/credit", new { name = "alice", points = 3 })).EnsureSuccessStatusCode();
        var result = await Ocr();
        Assert.True(result.IsSuccess());

        var doc = JsonNode.Parse(new DatabaseEncryptionService().DecryptForStorage(result.Data!, "1001"))!;
        var line = doc["data"]!["words_result"]![0]!;
        Assert.Equal("hello quick brown fox", (string)line["words"]!);
        Assert.True((double)line["location"]!["width"]! > 100);
        Assert.True((await Ocr()).IsInsufficient());
    }

    [Fact]
    public async Task Update_NewVersionIsShownWithNotes_SkipHidesItEvenAfterANormalConfigSave()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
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

        var result = await updates.CheckAsync(true);
        Assert.Equal((true, "1.1.0", "修复若干问题，提升识别速度。"), (result.HasUpdate, result.LatestVersion, result.ReleaseNotes));
        await updates.DownloadAsync();
        Assert.True((await updates.CheckAsync(true)).ReadyToApply);

        var dialog = app.GetRequiredService<UpdateViewModel>();
        dialog.Load(result);
        await dialog.SkipVersionCommand.ExecuteAsync(null);
        config.AddRecentFolder(dir); // an ordinary save afterwards

        Assert.False((await Start().GetRequiredService<IUpdateService>().CheckAsync()).HasUpdate);
    }
}
