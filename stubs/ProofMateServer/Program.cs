// Stand-in for the ProofMate cloud API (sign-in, user info and config, wallet, points log,
// promotions, payment orders, spell check, OCR) and its update feed. Start it with
//   dotnet run --project stubs/ProofMateServer -- --urls http://127.0.0.1:5080
// and point the program at it (setting "ServerUrl" in proofmate_config.json, or PROOFMATE_SERVER_URL).
//
// Protocol names shared with the client (EditHistoryStrings.TextTable members, read by
// src/Services/HttpApiClient.cs and src/Bindings/EventStreamClient.cs):
//   header pym = "Authorization" (the token), pyn = "Version", pwc / GetClientTypeHeaderName =
//   "ClientType", pyo = "AppName"; query qsf = "version";
//   multipart parts GetEntry287 = "file" (media type qsg = "application/octet-stream"),
//   qsh = "language", qsi = "token"; event stream GetEventStreamMediaType = "text/event-stream",
//   GetDataFieldPrefix = "data:". The sign-in calls send ids and tokens in "Authorization".
// Billing always answers unpaid: only the /test/* endpoints credit points or complete an order.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Peltebex.ProofMate.Storage.Services;

const int Ok = 2000000;
const int OcrCost = 3;

var app = WebApplication.CreateBuilder(args).Build();
var dataDir = AppContext.BaseDirectory;
var users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(dataDir, "users.json")), JsonSerializerOptions.Web)!;
var words = File.ReadAllLines(Path.Combine(dataDir, "words.txt"))
    .Where(l => l.Length > 0 && !l.StartsWith('#')).Select(l => l.Trim().ToLowerInvariant()).ToHashSet();
var cipher = new DatabaseEncryptionService();

var tokens = new ConcurrentDictionary<string, User>();
var streams = new ConcurrentDictionary<string, Channel<object>>();
var scanKeys = new ConcurrentDictionary<string, string>();      // key -> sid
var scanConfirmed = new ConcurrentDictionary<string, User>();   // sid -> user
var captchas = new ConcurrentDictionary<string, string>();      // guid -> answer
var smsCodes = new ConcurrentDictionary<string, string>();      // phone -> code
var smsCounts = new ConcurrentDictionary<string, int>();        // phone|date -> sends
var wallets = new ConcurrentDictionary<string, int>();          // idString -> points
var pointLogs = new ConcurrentDictionary<string, List<object>>();
var orders = new ConcurrentDictionary<string, Order>();
var rules = new[]
{
    new { code = "P100", amount = 10m, originPoints = 100, destPoints = 100, discount = 1m, sort = 1, highlight = false, summary = "100 点" },
    new { code = "P500", amount = 45m, originPoints = 500, destPoints = 500, discount = 0.9m, sort = 2, highlight = true, summary = "500 点" },
};

object Envelope(int code, string msg, object? data = null, object? meta = null) => new { code, msg, data, meta };
IResult Unauthorized() => Results.Json(Envelope(4011001, "登录已失效，请重新登录"));
User? Caller(HttpContext ctx, string? formToken = null)
{
    var t = ctx.Request.Headers["token"].FirstOrDefault() ?? ctx.Request.Headers.Authorization.FirstOrDefault() ?? formToken;
    return t != null && tokens.TryGetValue(t, out var u) ? u : null;
}
string Digits(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => Random.Shared.Next(10)));
void AddPoints(User u, int change, string remark)
{
    wallets.AddOrUpdate(u.IdString, change, (_, p) => p + change);
    var log = pointLogs.GetOrAdd(u.IdString, _ => new List<object>());
    lock (log) log.Add(new { changeType = change > 0 ? 0 : 1, changeValue = Math.Abs(change), relatedType = 0, relatedId = 0, pointId = log.Count + 1, remark, createTime = DateTime.UtcNow });
}
IResult SignIn(HttpContext ctx, User u)
{
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = u;
    ctx.Response.Headers.Authorization = token;
    return Results.Json(Envelope(Ok, "登录成功"));
}

// ---- sign-in ----
app.MapGet("/api/Aide/Sse/Stream", async (HttpContext ctx) =>
{
    var sid = Guid.NewGuid().ToString("N");
    var channel = Channel.CreateUnbounded<object>();
    streams[sid] = channel;
    ctx.Response.ContentType = "text/event-stream";
    async Task Send(object m)
    {
        await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(m, JsonSerializerOptions.Web) + "\n\n");
        await ctx.Response.Body.FlushAsync();
    }
    try
    {
        await Send(new { type = "Connected", msg = sid });
        await foreach (var m in channel.Reader.ReadAllAsync(ctx.RequestAborted)) await Send(m);
    }
    catch (OperationCanceledException) { }
    finally { streams.TryRemove(sid, out _); }
});

app.MapPost("/api/Aide/Sse/Captcha", (HttpContext ctx) =>
{
    var sid = ctx.Request.Headers.Authorization.FirstOrDefault();
    if (sid == null || !streams.ContainsKey(sid)) return Results.Json(Envelope(4011002, "连接已断开"));
    var key = Digits(6);
    scanKeys[key] = sid;
    return Results.Json(Envelope(Ok, "ok", key));
});

app.MapPost("/api/Aide/Sse/CaptchaImage", (HttpContext ctx) =>
{
    var id = ctx.Request.Headers.Authorization.FirstOrDefault() ?? "";
    var answer = Digits(4);
    captchas[id] = answer;
    return Results.File(Png.Text(answer), "image/png");
});

app.MapPost("/api/Aide/Sse/SmsCaptcha", (SmsRequest r) =>
{
    if (string.IsNullOrEmpty(r.CaptchaMd5) || users.All(u => u.Phone != r.ClientId))
        return Results.Json(Envelope(4001002, "手机号未注册"));
    if (smsCounts.AddOrUpdate(r.ClientId + "|" + DateTime.Today.ToString("yyyyMMdd"), 1, (_, n) => n + 1) > 5)
        return Results.Json(Envelope(4291003, "今日短信次数已达上限"));
    var code = Digits(6);
    smsCodes[r.ClientId] = code;
    Console.WriteLine($"[sms] {r.ClientId}: {code}");
    return Results.Json(Envelope(Ok, "已发送"));
});

app.MapPost("/api/Aide/Sse/Login", (HttpContext ctx, LoginBody r) =>
{
    switch (r.LoginType)
    {
        case 5:
            if (!captchas.TryRemove(r.ClientId ?? "", out var answer) || answer != r.Captcha)
                return Results.Json(Envelope(4001001, "验证码错误"));
            var byName = users.FirstOrDefault(u => u.Name == r.Name && u.Password == r.Password);
            return byName == null ? Results.Json(Envelope(4011003, "用户名或密码错误")) : SignIn(ctx, byName);
        case 3:
            var byPhone = users.FirstOrDefault(u => u.Phone == r.Phone);
            if (byPhone == null || !smsCodes.TryGetValue(r.Phone!, out var code) || code != r.Captcha)
                return Results.Json(Envelope(4001003, "短信验证码错误"));
            smsCodes.TryRemove(r.Phone!, out _);
            return SignIn(ctx, byPhone);
        case 11:
            return scanConfirmed.TryRemove(r.ScanCode ?? "", out var scanned)
                ? SignIn(ctx, scanned)
                : Results.Json(Envelope(4011004, "扫码未确认"));
        default:
            return Results.Json(Envelope(4001004, "不支持的登录方式"));
    }
});

app.MapPost("/api/Aide/Sse/UserInfo", (HttpContext ctx) =>
    Caller(ctx) is { } u ? Results.Json(Envelope(Ok, "ok", new { name = u.Name, idString = u.IdString })) : Unauthorized());

app.MapGet("/api/UserConfig", (HttpContext ctx) =>
    Caller(ctx) is { } u ? Results.Json(Envelope(Ok, "ok", u.Config)) : Unauthorized());

// ---- billing: unpaid unless a test says otherwise ----
app.MapGet("/api/Wap/UserWallet/GetAvailable", (HttpContext ctx) =>
    Caller(ctx) is { } u
        ? Results.Json(Envelope(Ok, "ok", new { points = wallets.GetValueOrDefault(u.IdString), adPoints = 0, vipExpireDate = u.VipExpireDate, roleType = u.Role, pointsExpireDay = new Dictionary<string, int>() }))
        : Unauthorized());

app.MapGet("/api/Wap/UserPointsLog/Get", (HttpContext ctx, int? page, int? limit) =>
{
    if (Caller(ctx) is not { } u) return Unauthorized();
    var p = Math.Max(1, page ?? 1);
    var l = Math.Max(1, limit ?? 20);
    var log = pointLogs.GetOrAdd(u.IdString, _ => new List<object>());
    lock (log)
        return Results.Json(Envelope(Ok, "ok", Enumerable.Reverse(log).Skip((p - 1) * l).Take(l).ToList(), new { page = p, limit = l, total = log.Count }));
});

app.MapGet("/api/Wap/Points/Promotions", (HttpContext ctx) =>
    Caller(ctx) is null ? Unauthorized() : Results.Json(Envelope(Ok, "ok", new { code = "POINTS", name = "积分充值", rule = rules })));

app.MapPost("/api/Order/Payment/QrCode", (HttpContext ctx, OrderBody r) =>
{
    if (Caller(ctx) is not { } u) return Results.StatusCode(401);
    var rule = rules.FirstOrDefault(x => x.code == r.PromoItemCode);
    if (rule == null) return Results.StatusCode(404);
    var orderNo = DateTime.Now.ToString("yyyyMMddHHmmss") + Digits(4);
    orders[orderNo] = new Order(u, rule.destPoints);
    ctx.Response.Headers["LString"] = orderNo;
    return Results.File(Png.Text(orderNo), "image/png");
});

app.MapGet("/api/Order/Payment/QueryStatus", (HttpContext ctx, string? orderNo) =>
{
    if (Caller(ctx) is not { } u) return Unauthorized();
    if (orderNo == null || !orders.TryGetValue(orderNo, out var order) || order.User != u)
        return Results.Json(Envelope(4041001, "订单不存在"));
    return Results.Json(Envelope(Ok, "ok", order.Completed ? "Completed" : "AwaitingPayment"));
});

// ---- stand-in-only endpoints, called by tests ----
app.MapPost("/test/credit", (CreditBody r) =>
{
    var u = users.FirstOrDefault(x => x.Name == r.Name);
    if (u == null) return Results.NotFound();
    AddPoints(u, r.Points, "测试充值");
    return Results.Ok();
});
app.MapPost("/test/complete-order", (string orderNo) =>
{
    if (!orders.TryGetValue(orderNo, out var order) || order.Completed) return Results.NotFound();
    order.Completed = true;
    AddPoints(order.User, order.Points, "充值");
    return Results.Ok();
});
app.MapPost("/test/scan-confirm", async (string key, string name) =>
{
    var u = users.FirstOrDefault(x => x.Name == name);
    if (u == null || !scanKeys.TryRemove(key, out var sid) || !streams.TryGetValue(sid, out var channel)) return Results.NotFound();
    scanConfirmed[sid] = u;
    await channel.Writer.WriteAsync(new { type = "Auth", msg = "" });
    return Results.Ok();
});
app.MapGet("/test/captcha", (string id) => captchas.TryGetValue(id, out var a) ? Results.Text(a) : Results.NotFound());
app.MapGet("/test/sms", (string phone) => smsCodes.TryGetValue(phone, out var c) ? Results.Text(c) : Results.NotFound());

// ---- spell check: words of the page not in words.txt ----
app.MapPost("/api/Spell/Check", (SpellBody r) =>
{
    var json = r.EncryptedType == 2 ? cipher.DecryptForStorage(r.JsonData, r.IdStr) : r.JsonData;
    // The save path sends a bare OcrDocument, the open path and the proof assist the {code,data,msg} envelope.
    var page = JsonNode.Parse(json);
    var lines = (page?["data"] ?? page)?["words_result"]?.AsArray().Select(w => (string?)w?["words"] ?? "").ToList() ?? new();
    var errors = new List<object>();
    for (var i = 0; i < lines.Count; i++)
    {
        foreach (Match m in Regex.Matches(lines[i], @"[\p{L}\p{M}]+"))
        {
            if (Regex.IsMatch(m.Value, @"\p{IsCJKUnifiedIdeographs}") || words.Contains(m.Value.ToLowerInvariant())) continue;
            errors.Add(new { line_number = i + 1, error_message = "词表中没有该词", error_words = m.Value, correct_words = "", context = lines[i], position_in_line = m.Index, error_length = m.Length, blocking_alert = false, error_type = 0 });
        }
    }
    return Results.Json(new { code = Ok, data = errors });
});

// ---- OCR through tesseract ----
app.MapPost("/api/Ocr/Ocr", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    // This reply is read with System.Text.Json's default (PascalCase, case-sensitive) options.
    IResult Reply(int code, string msg, string? data = null) => Results.Json(new Dictionary<string, object?> { ["Code"] = code, ["Msg"] = msg, ["Data"] = data });
    if (Caller(ctx, form["token"].FirstOrDefault()) is not { } u) return Reply(4011001, "登录已失效，请重新登录");
    if (form.Files.GetFile("file") is not { } file) return Reply(4001005, "缺少文件");
    if (wallets.GetValueOrDefault(u.IdString) < OcrCost) return Reply(4031001, "点数不足，请充值");
    var lang = (string?)form["language"] switch
    {
        "en" => "eng",
        "zh-hans-cn" => "chi_sim",
        "bo-cn-zh" => "bod+chi_sim",
        null or "" or "bo-cn" => "bod+eng",
        var other => other,
    };
    var path = Path.GetTempFileName();
    try
    {
        await using (var fs = File.Create(path)) await file.CopyToAsync(fs);
        var psi = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
        // One thread a page: tesseract's threads compete on a loaded machine and a page took minutes.
        psi.Environment["OMP_THREAD_LIMIT"] = "1";
        foreach (var a in new[] { path, "stdout", "-l", lang, "tsv" }) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi)!;
        var tsv = await proc.StandardOutput.ReadToEndAsync();
        var err = await proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync();
        if (proc.ExitCode != 0) return Reply(5000001, "识别失败：" + err.Trim());
        var result = new { code = 200, msg = "ok", data = Ocr.Document(tsv, lang == "chi_sim" ? "" : " ", file.FileName) };
        AddPoints(u, -OcrCost, "OCR识别");
        return Reply(Ok, "ok", cipher.EncryptForStorage(JsonSerializer.Serialize(result), u.IdString));
    }
    finally { File.Delete(path); }
});

// ---- update feed ----
var feed = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "update.json")))!;
app.MapGet("/software/update/proofmate/{file}", (string file) =>
{
    if (file == "latest.json") return Results.Text(feed.ToJsonString(), "application/json");
    if (file != (string?)feed["url"]) return Results.NotFound();
    var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
    using (var w = new StreamWriter(zip.CreateEntry("README.txt").Open()))
        w.Write("ProofMate " + feed["version"]);
    return Results.File(ms.ToArray(), "application/zip");
});

app.Run();

record User(string Name, string Password, string Phone, string IdString, string Role, DateTime? VipExpireDate, JsonObject? Config);
record SmsRequest(string ClientId, string CaptchaMd5);
record LoginBody(string? Name, string? Password, string? ClientId, string? Captcha, string? ScanCode, string? Phone, int LoginType);
record OrderBody(string PromoItemCode);
record CreditBody(string Name, int Points);
record SpellBody(string RequestID, string JsonData, string IdStr, int EncryptedType);

class Order(User user, int points)
{
    public User User { get; } = user;
    public int Points { get; } = points;
    public bool Completed { get; set; }
}

static class Ocr
{
    /// <summary>Groups tesseract's word rows (level 5) into lines: OcrDocument's words_result.</summary>
    public static object Document(string tsv, string joiner, string fileName)
    {
        var rows = tsv.Split('\n').Skip(1).Select(l => l.Split('\t'))
            .Where(c => c.Length >= 12 && c[0] == "5" && c[11].Trim().Length > 0).ToList();
        var lines = rows.GroupBy(c => (c[2], c[3], c[4])).Select(g =>
        {
            var box = g.Select(c => c[6..10].Select(int.Parse).ToArray()).ToList();
            int left = box.Min(b => b[0]), top = box.Min(b => b[1]);
            return new
            {
                words = string.Join(joiner, g.Select(c => c[11].Trim())),
                line_id = Guid.NewGuid(),
                is_paragraph_start = g.Key.Item3 == "1",
                location = new { left, top, width = box.Max(b => b[0] + b[2]) - left, height = box.Max(b => b[1] + b[3]) - top },
                probability = g.Average(c => double.Parse(c[10], System.Globalization.CultureInfo.InvariantCulture)) / 100,
            };
        }).ToList();
        return new { words_result = lines, words_result_num = lines.Count, file_name = fileName };
    }
}

static class Png
{
    // 3x5 digit glyphs, rows top to bottom.
    private static readonly string[] Glyphs =
    [
        "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
        "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111",
    ];

    /// <summary>A grey-scale PNG of the digits in <paramref name="text"/>, drawn 6 pixels to a dot.</summary>
    public static byte[] Text(string text)
    {
        const int s = 6;
        int w = (text.Length * 4 + 1) * s, h = 7 * s;
        var raw = new byte[(w + 1) * h];
        for (var y = 0; y < h; y++)
        {
            raw[y * (w + 1)] = 0;
            for (var x = 0; x < w; x++)
            {
                int cx = x / s - 1, cy = y / s - 1, ch = cx / 4, col = cx % 4;
                var on = cx >= 0 && cy is >= 0 and < 5 && ch < text.Length && col < 3 && char.IsDigit(text[ch])
                         && Glyphs[text[ch] - '0'][cy * 3 + col] == '1';
                raw[y * (w + 1) + 1 + x] = on ? (byte)0 : (byte)255;
            }
        }
        using var ms = new MemoryStream();
        ms.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8; // 8-bit grey
        Chunk(ms, "IHDR", ihdr);
        using (var z = new MemoryStream())
        {
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            Chunk(ms, "IDAT", z.ToArray());
        }
        Chunk(ms, "IEND", []);
        return ms.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        Encoding.ASCII.GetBytes(type, head.AsSpan(4));
        s.Write(head);
        s.Write(data);
        var crc = Crc(head.AsSpan(4).ToArray().Concat(data).ToArray());
        var tail = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(tail, crc);
        s.Write(tail);
    }

    private static uint Crc(byte[] bytes)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            c ^= b;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
