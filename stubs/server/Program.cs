// Stand-in for the outside servers of the assistant: one HTTPS program on 127.0.0.1:443, routed by Host.
//  www.auction-assistant.example  the sync website API, a small working replacement keeping its state in --data
//  www.addon-downloads.example    the addon package that stubs/pack-addon.sh publishes into --addon
//  www.assistant-updates.example, www.updates.example  release manifests for a built Setup.exe (--setup, --version)
//  www.account-service.example    sign-in: start, authorization page, exchange, me, handoff, logout
//  www.ops-service.example        telemetry batches, recorded in --data/ops.jsonl
// Options: --data DIR --addon DIR --setup FILE --version V --cert PEM --key PEM [--require-assistant V] [--queue-seconds N]
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var opt = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
string Opt(string k, string d = "") => opt.TryGetValue(k, out var v) ? v : d;
var data = Directory.CreateDirectory(Opt("data", "data")).FullName;
Directory.CreateDirectory(Path.Combine(data, "scans")); Directory.CreateDirectory(Path.Combine(data, "queue"));
int queueSeconds = int.Parse(Opt("queue-seconds", "0"));
string need = Opt("require-assistant");
var gate = new object();
var recordsFile = Path.Combine(data, "records.json");
var records = File.Exists(recordsFile) ? JsonSerializer.Deserialize<List<Rec>>(File.ReadAllText(recordsFile))! : new List<Rec>();
var devices = new Store(Path.Combine(data, "devices.json"));   // device token -> device id
var accounts = new Store(Path.Combine(data, "accounts.json")); // account token -> user id
var reservations = new ConcurrentDictionary<string, (string Market, long Time, long At)>();
Login? login = null;
var codes = new ConcurrentDictionary<string, (string Challenge, string Redirect)>();
var tickets = new ConcurrentDictionary<string, string>();
var stats = new ConcurrentDictionary<string, Dictionary<long, St>>();
var summaries = new ConcurrentDictionary<string, Func<string, Rec>>(); // queued ss2 summaries: queue id -> commit
var Json = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
const string Sync = "www.auction-assistant.example", Acc = "www.account-service.example";

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.Services.AddRequestDecompression();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Parse(Opt("ip", "127.0.0.1")), int.Parse(Opt("port", "443")),
    l => l.UseHttps(X509Certificate2.CreateFromPemFile(Opt("cert"), Opt("key")))));
var app = builder.Build();
app.Use(async (c, next) => { await next(); Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.Method} {c.Request.Host}{c.Request.Path}{c.Request.QueryString} -> {c.Response.StatusCode}"); });
app.UseRequestDecompression();
// Client update requirement (HTTP 426) for assistants older than --require-assistant (version from the X-MeltaTo-Assistant-Version header or a ValsaVio/x.y.z User-Agent).
app.Use(async (c, next) =>
{
    var p = c.Request.Path.Value ?? "";
    if (need.Length > 0 && c.Request.Host.Host == Sync && p.StartsWith("/api/contributions/") && p != "/api/contributions/receipts")
    {
        var m = Regex.Match("ValsaVio/" + c.Request.Headers["X-MeltaTo-Assistant-Version"] + " " + c.Request.Headers.UserAgent, @"ValsaVio/(\d+\.\d+\.\d+)");
        if (!m.Success || Version.Parse(m.Groups[1].Value) < Version.Parse(need))
        {
            await R(new { code = "version_too_low", detail = "版本过低", minimum_assistant_version = need, message = "网站已更新订单簿格式，请更新同步器" }, 426).ExecuteAsync(c);
            return;
        }
    }
    await next();
});

// ---- sync website API ----
var sync = app.MapGroup("").RequireHost(Sync);
sync.MapGet("/", () => Results.Content("<!doctype html><meta charset=utf-8><title>咕咕交易所（本机替身）</title><pre>" + WebUtility.HtmlEncode(string.Join("\n",
    Snapshot().GroupBy(r => r.Key ?? r.Market).Select(g => $"{g.Key}: {g.Count()} 次扫描，最新 {DateTimeOffset.FromUnixTimeSeconds(g.Max(r => r.Time)):u}"))) + "</pre>", "text/html; charset=utf-8"));
sync.MapPost("/api/contributors/enroll", () =>
{
    string token = "gugc_" + Hex(RandomNumberGenerator.GetBytes(24)), id = "device-" + Hex(RandomNumberGenerator.GetBytes(8));
    devices.Set(token, id);
    return R(new { token, device_id = id, expires_at = Now() + 365 * 86400 });
});
sync.MapGet("/api/contributions/scan-summary-capabilities", () => R(new { formats = new[] { "ss2" }, summary_only = true }));
sync.MapGet("/api/contributions/receipts", (HttpRequest q) =>
{
    var dev = Device(q); if (dev == null) return NoDevice();
    var ids = q.Query["ids"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
    return R(new { receipts = Snapshot().Where(r => ids.Count > 0 ? ids.Contains(r.Id) : r.Device == dev).TakeLast(500).Select(r => new {
        contribution_id = r.Id, transfer_id = r.Id, snapshot_id = r.Snapshot, market = r.Market, timestamp = r.Time, count = r.Count, accepted_at = r.AcceptedAt }) });
});
sync.MapPost("/api/contributions/preflight", async (HttpRequest q) =>
{
    if (Device(q) == null) return NoDevice();
    string market; long time;
    try { var m = JsonNode.Parse(await Body(q))!; market = (string)m["market"]!; time = (long)m["timestamp"]!; }
    catch (Exception e) when (e is not IOException) { return Detail("扫描元数据格式无效", 422); }
    if (market.Length == 0 || time <= 0 || time > Now() + 300) return Detail("扫描市场或时间无效", 422);
    var last = Snapshot().Where(r => r.Market == market).MaxBy(r => r.Time);
    if (last != null && (last.Time >= time || Now() - last.Time <= 300))
        return R(new { action = "skip", quality_sufficient = true, can_update_reference = last.Key != null,
            reason = last.Time >= time ? "superseded_public_book" : "fresh_public_book", snapshot_id = last.Snapshot,
            source_market = market, source_timestamp = time, timestamp = last.Time, age_seconds = Math.Max(0, Now() - last.Time) });
    foreach (var (k, r) in reservations) if (Now() - r.At > 120) reservations.TryRemove(k, out _);
    if (reservations.Values.Any(r => r.Market == market && r.Time != time)) return R(new { action = "wait", retry_after = 15 });
    var reservation = Hex(RandomNumberGenerator.GetBytes(24));
    reservations[reservation] = (market, time, Now());
    return R(new { action = "upload", reservation });
});
sync.MapPost("/api/contributions/scans", async (HttpRequest q) =>
{
    var dev = Device(q); if (dev == null) return NoDevice();
    var text = await Body(q);
    try { if (JsonNode.Parse(text) is JsonObject o && o["payload"] is JsonValue p) text = (string)p!; } catch (JsonException) { }
    var t = Table(text);
    if (t == null) return Detail("扫描格式无效", 422);
    if (N(t, "timestamp") > Now() + 300) return Detail("扫描时间无效", 422);
    reservations.TryRemove(q.Headers["X-MeltaTo-Upload-Reservation"].ToString(), out _);
    if (Find(ScanId(t)) is { } old) return R(Accepted(old, false));
    if (queueSeconds <= 0) return R(Accepted(CommitRaw(t, dev, ""), true));
    var queueId = Hex(RandomNumberGenerator.GetBytes(32));
    File.WriteAllText(Path.Combine(data, "queue", queueId), dev + "\n" + t);
    return R(new { accepted = true, status = "queued", queue_id = queueId }, 202);
});
sync.MapGet("/api/contributions/queue/{id}", (string id, HttpRequest q) =>
{
    if (Device(q) == null) return NoDevice();
    lock (gate)
    {
        if (Snapshot().FirstOrDefault(r => r.QueueId == id) is { } done) return R(Accepted(done, true));
        var file = Path.Combine(data, "queue", id);
        if (!Regex.IsMatch(id, "\\A[a-f0-9]{64}\\z") || !File.Exists(file)) return Detail("未知的入库编号", 404);
        if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(file)).TotalSeconds < queueSeconds) return R(new { status = "queued", queue_id = id }, 202);
        var parts = File.ReadAllText(file).Split('\n', 2);
        var rec = summaries.TryRemove(id, out var summary) ? summary(id) : parts[1].Length > 0 ? CommitRaw(parts[1], parts[0], id) : null;
        File.Delete(file);
        return rec != null ? R(Accepted(rec, true)) : Detail("未知的入库编号", 404); // a summary queued before a restart is gone
    }
});
// ss2 summary in place of the raw scan: {"summary":{ss2}, "contribution_id":transfer id (optional)}
sync.MapPost("/api/contributions/scan-summary", async (HttpRequest q) =>
{
    var dev = Device(q); if (dev == null) return NoDevice();
    try
    {
        var body = JsonNode.Parse(await Body(q))!; var s = body["summary"]!;
        if ((string?)s["f"] != "ss2") return Detail("仅接受 ss2 摘要", 422);
        string market = (string)s["m"]!, sha = (string)s["sha"]!; long time = (long)s["ts"]!, count = (long)s["lc"]!;
        if (market.Length == 0 || time <= 0 || time > Now() + 300 || SummaryLots(s).Sum(l => l.N) != count) return Detail("摘要内容不一致", 422);
        var id = (string?)(body["contribution_id"] ?? body["transfer_id"]) ?? Sha(market + "|" + time + "|" + sha);
        if (!Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{1,128}\z")) return Detail("扫描编号无效", 422);
        if (Find(id) is { } old) return R(Accepted(old, false));
        string Field(string k) => (string?)(k switch { "realm" => s["r"], "faction" => s["fc"], "region" => s["rg"], _ => s["id"]?[k] }) ?? "";
        Rec Save(string queueId) => Commit(id, market, Key(Field), time, (int)count, dev, queueId, ".json", s.ToJsonString());
        if (queueSeconds <= 0) return R(Accepted(Save(""), true));
        var queued = Hex(RandomNumberGenerator.GetBytes(32)); summaries[queued] = Save;
        File.WriteAllText(Path.Combine(data, "queue", queued), dev + "\n");
        return R(new { accepted = true, status = "queued", queue_id = queued }, 202);
    }
    catch (Exception e) when (e is not IOException) { return Detail("摘要格式无效", 422); }
});
// Shadow summary checked against the raw scan it is bound to: {"queue_id" or "contribution_id", "summary":{ss1 or ss2}}
sync.MapPost("/api/contributions/scan-summaries", async (HttpRequest q) =>
{
    if (Device(q) == null) return NoDevice();
    try
    {
        var body = JsonNode.Parse(await Body(q))!; var s = body["summary"]!;
        string qid = (string?)body["queue_id"] ?? "", id = (string?)(body["contribution_id"] ?? body["transfer_id"]) ?? "";
        var rec = Snapshot().FirstOrDefault(r => qid.Length > 0 && r.QueueId == qid || r.Id == id);
        var pending = Path.Combine(data, "queue", Regex.IsMatch(qid, "\\A[a-f0-9]{64}\\z") ? qid : "-");
        var raw = rec != null && rec.Stored.EndsWith(".lua") ? File.ReadAllText(Path.Combine(data, "scans", rec.Stored)) : File.Exists(pending) ? File.ReadAllText(pending) : null;
        if (raw == null) return Detail("未找到对应的原始扫描", 404);
        return (string?)s["m"] == F(raw, "market") && (long)s["ts"]! == N(raw, "timestamp") && (string?)s["sha"] == Sha(F(raw, "data")) &&
            (long)s["lc"]! == F(raw, "data").Split(';', StringSplitOptions.RemoveEmptyEntries).Length
            ? R(new { inserted = true }) : Detail("摘要与原始扫描不一致", 422);
    }
    catch (Exception e) when (e is not IOException) { return Detail("摘要格式无效", 422); }
});
// Reference prices of the stored scans: ?market=forever.RULE.SIDE.REGION or a scan's market string; none = every market.
sync.MapGet("/api/addon-market-prices", (HttpContext c) =>
{
    var all = Snapshot(); string want = c.Request.Query["market"].ToString();
    var keys = IsKey(want) ? [want] : want.Length > 0 ? all.Where(r => r.Market == want && r.Key != null).Select(r => r.Key!).TakeLast(1).ToArray()
        : all.Select(r => r.Key).OfType<string>().Distinct().ToArray();
    var markets = new SortedDictionary<string, object>(StringComparer.Ordinal); long generated = 0;
    foreach (var key in keys)
    {
        var recs = all.Where(r => r.Key == key).ToArray(); if (recs.Length == 0) continue;
        long asOf = recs.Max(r => r.Time), gen = Math.Max(asOf, recs.Max(r => r.AcceptedAt)); generated = Math.Max(generated, gen);
        var seen = recs.Where(r => r.Time > asOf - 7 * 86400).SelectMany(r => Stats(r).Select(p => (Item: p.Key, r.Time, p.Value.Median)));
        markets[key] = new { as_of = asOf, generated_at = gen, items = seen.GroupBy(x => x.Item).OrderBy(g => g.Key).ToDictionary(g => g.Key.ToString(),
            g => new object[] { MedianOf(g.Select(x => x.Median)), Math.Min(7, g.Select(x => x.Time / 86400).Distinct().Count()), g.Max(x => x.Time) }) };
    }
    var json = JsonSerializer.Serialize(new { version = 1, generated_at = generated > 0 ? generated : Now(), markets });
    var etag = "\"" + Sha(json) + "\"";
    if (c.Request.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
    c.Response.Headers.ETag = etag;
    return Results.Content(json, "application/json");
});
// Tiered history (version 2) of the stored scans: GET ?market=KEY&items=1,2 or POST {"market":KEY,"items":"1,2" or [1,2]}.
sync.MapMethods("/api/addon-market-history", ["GET", "POST"], async (HttpRequest q) =>
{
    string market = q.Query["market"].ToString(), items = q.Query["items"].ToString();
    if (q.Method == "POST")
        try { var b = JsonNode.Parse(await Body(q))!; market = (string?)b["market"] ?? ""; items = b["items"] is JsonArray a ? string.Join(",", a) : (string?)b["items"] ?? ""; }
        catch (Exception e) when (e is not IOException) { return Detail("历史请求格式无效", 422); }
    var ids = items.Split(',', StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
    if (!IsKey(market) || ids.Length is 0 or > 210 || ids.Any(i => !Regex.IsMatch(i, @"\A[1-9][0-9]{0,9}\z"))) return Detail("历史请求无效", 422);
    long now = Now(); var recs = Snapshot().Where(r => r.Key == market && r.Time <= now).OrderBy(r => r.Time).ToArray();
    var series = new Dictionary<string, object>();
    foreach (var (period, age) in new[] { (300L, 86400L), (3600L, 604800L), (86400L, 2592000L) })
    {
        long from = (now - age) / period * period;
        series[period.ToString()] = ids.ToDictionary(id => id, id => recs.Where(r => r.Time >= from)
            .Select(r => (r.Time, St: Stats(r).GetValueOrDefault(long.Parse(id)))).Where(x => x.St != null).GroupBy(x => x.Time / period * period)
            .Select(g => { var (t, s) = g.Last(); return new object[] { g.Key, t, s!.Min, s.P25, s.Median, s.Qty, s.Auctions }; }).ToArray());
    }
    return R(new { version = 2, market, generated_at = now, series });
});

// ---- addon package, release manifests ----
app.MapGet("/downloads/{name}", (string name) => Serve(Opt("addon"), name)).RequireHost("www.addon-downloads.example");
foreach (var host in new[] { "www.assistant-updates.example", "www.updates.example" })
{
    var g = app.MapGroup("/downloads").RequireHost(host);
    g.MapGet("/assistant-latest.json", () => Release(host, "lite"));
    g.MapGet("/assistant-standalone-latest.json", () => Release(host, "standalone"));
    g.MapGet("/{name}.exe", () => File.Exists(Opt("setup")) ? Results.File(Path.GetFullPath(Opt("setup")), "application/octet-stream", enableRangeProcessing: true) : Detail("Setup.exe 尚未构建", 404));
}

// ---- sign-in ----
var acc = app.MapGroup("").RequireHost(Acc);
acc.MapGet("/", () => Results.Content("<!doctype html><meta charset=utf-8><title>账户（本机替身）</title><p>账户服务替身", "text/html; charset=utf-8"));
acc.MapPost("/auth/native/start", async (HttpRequest q) =>
{
    string challenge, state, redirect;
    try { var b = JsonNode.Parse(await Body(q))!; challenge = (string)b["code_challenge"]!; state = (string)b["state"]!; redirect = (string)b["redirect_uri"]!; }
    catch (Exception e) when (e is not IOException) { return Detail("登录请求格式无效", 400); }
    if (!Regex.IsMatch(redirect, @"\Ahttp://127\.0\.0\.1:\d+/callback/\z") || challenge.Length != 43 || state.Length == 0) return Detail("登录请求无效", 400);
    login = new Login(challenge, state, redirect);
    return R(new { authorization_url = $"https://{Acc}/authorize" });
});
// The authorization page (one fixed address, see start.sh): signs the stand-in's one user in to the latest started login
// at once and sends the browser back to its callback.
acc.MapGet("/authorize", () =>
{
    if (Interlocked.Exchange(ref login, null) is not { } l) return Results.Content("登录请求已失效", "text/plain; charset=utf-8", statusCode: 400);
    var code = Base64Url(RandomNumberGenerator.GetBytes(32)); codes[code] = (l.Challenge, l.Redirect);
    return Results.Redirect(l.Redirect + "?code=" + code + "&state=" + Uri.EscapeDataString(l.State));
});
acc.MapPost("/auth/native/exchange", async (HttpRequest q) =>
{
    string code, verifier, redirect;
    try { var b = JsonNode.Parse(await Body(q))!; code = (string)b["code"]!; verifier = (string)b["code_verifier"]!; redirect = (string)b["redirect_uri"]!; }
    catch (Exception e) when (e is not IOException) { return Detail("登录凭据格式无效", 400); }
    if (!codes.TryRemove(code, out var c) || c.Redirect != redirect || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != c.Challenge) return Detail("登录凭据无效", 400);
    var token = "acct_" + Hex(RandomNumberGenerator.GetBytes(24)); accounts.Set(token, "user-1");
    return R(new { token, user = User("user-1") });
});
acc.MapGet("/auth/me", (HttpRequest q) => Account(q) is { } u ? R(new { user = User(u) }) : Detail("未登录", 401));
acc.MapPost("/auth/handoff", (HttpRequest q) =>
{
    if (Account(q) is not { } u) return Detail("未登录", 401);
    var ticket = Hex(RandomNumberGenerator.GetBytes(16)); tickets[ticket] = u;
    return R(new { url = $"https://{Acc}/account?ticket={ticket}" });
});
acc.MapGet("/account", (string? ticket) => ticket != null && tickets.TryRemove(ticket, out var u)
    ? Results.Content("<!doctype html><meta charset=utf-8><title>账户</title><p>已登录：player@example.com（" + u + "）", "text/html; charset=utf-8") : Results.Redirect("/"));
acc.MapPost("/auth/logout", (HttpRequest q) =>
{
    if (Account(q) == null) return Detail("未登录", 401);
    accounts.Set(q.Headers.Authorization.ToString()[7..], null);
    return R(new { ok = true });
});

// ---- telemetry ----
app.MapPost("/ops/{kind}", async (string kind, HttpRequest q) =>
{
    var auth = q.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ")) return Detail("缺少设备凭证", 401);
    JsonNode? body;
    try { body = JsonNode.Parse(await Body(q)); } catch (JsonException) { return Detail("格式无效", 400); }
    lock (gate) File.AppendAllText(Path.Combine(data, "ops.jsonl"), JsonSerializer.Serialize(new { at = Now(), kind, device = devices.Get(auth[7..]) ?? "unknown", body }) + "\n");
    return R(new { ok = true });
}).RequireHost("www.ops-service.example");

Console.WriteLine("stand-in servers on https://" + Opt("ip", "127.0.0.1") + ":" + Opt("port", "443") + ", data " + data);
app.Run();

IResult R(object o, int code = 200) => Results.Json(o, Json, statusCode: code);
IResult Detail(string d, int code) => R(new { detail = d }, code);
IResult NoDevice() => Detail("设备凭证无效，请重新登记设备", 401);
object Accepted(Rec r, bool inserted) => new { inserted, snapshot_id = r.Snapshot, contribution_id = r.Id, received_at = r.AcceptedAt };
string? Device(HttpRequest q) { var a = q.Headers.Authorization.ToString(); return a.StartsWith("Bearer ") ? devices.Get(a[7..]) : null; }
string? Account(HttpRequest q) { var a = q.Headers.Authorization.ToString(); return a.StartsWith("Bearer ") ? accounts.Get(a[7..]) : null; }
Rec[] Snapshot() { lock (gate) return records.ToArray(); }
Rec? Find(string id) { lock (gate) return records.FirstOrDefault(r => r.Id == id); }
Rec Commit(string id, string market, string? key, long time, int count, string dev, string queueId, string ext, string content)
{
    lock (gate)
    {
        if (Find(id) is { } old) return old;
        File.WriteAllText(Path.Combine(data, "scans", id + ext), content);
        var rec = new Rec(id, market, key, time, count, Now(), records.Count + 1, dev, id + ext, queueId);
        records.Add(rec); File.WriteAllText(recordsFile, JsonSerializer.Serialize(records));
        return rec;
    }
}
Rec CommitRaw(string t, string dev, string queueId) => Commit(ScanId(t), F(t, "market"), Key(k => F(t, k)), N(t, "timestamp"),
    (int)(N(t, "listingCount") is > 0 and var n ? n : F(t, "data").Split(';', StringSplitOptions.RemoveEmptyEntries).Length), dev, queueId, ".lua",
    "AuctionArbitrageDB = { [\"scans\"] = { " + t + " } }");
Dictionary<long, St> Stats(Rec r) => stats.GetOrAdd(r.Id, _ =>
{
    var text = File.ReadAllText(Path.Combine(data, "scans", r.Stored));
    return Summarize(r.Stored.EndsWith(".json") ? SummaryLots(JsonNode.Parse(text)!) : RawLots(text));
});
IResult Serve(string dir, string name)
{
    var f = Path.GetFullPath(Path.Combine(dir, name));
    return name == Path.GetFileName(name) && File.Exists(f) ? Results.File(f, name.EndsWith(".json") ? "application/json" : "application/octet-stream", enableRangeProcessing: true) : Detail("文件不存在", 404);
}
IResult Release(string host, string channel)
{
    var setup = Opt("setup"); if (!File.Exists(setup)) return Detail("Setup.exe 尚未构建", 404);
    using var s = File.OpenRead(setup); var version = Opt("version", "0.0.0");
    return R(new { version, executable = $"https://{host}/downloads/ValsaVio-{version}-Setup.exe", sha256 = Hex(SHA256.HashData(s)), size = s.Length, channel });
}
static object User(string id) => new { id, email = "player@example.com" };
static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
static async Task<string> Body(HttpRequest q) { using var r = new StreamReader(q.Body); return await r.ReadToEndAsync(); }
static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();
static string Sha(string s) => Hex(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
static bool IsKey(string k) => Regex.IsMatch(k, @"\Aforever\.(normal|pvp|rp|rppvp)\.(horde|alliance|neutral)\.(cn|us|eu|kr|tw)\z");
// Scan tables as the assistant's ScanReader finds them in SavedVariables, and their fields.
static string F(string t, string k) => Regex.Match(t, "\\[\"" + Regex.Escape(k) + "\"\\]\\s*=\\s*\"([^\"\\\\]*)\"").Groups[1].Value;
static long N(string t, string k) => long.TryParse(Regex.Match(t, "\\[\"" + Regex.Escape(k) + "\"\\]\\s*=\\s*(\\d+)").Groups[1].Value, out var v) ? v : 0;
static string? Table(string text)
{
    var m = Regex.Match(text, @"\{[^{}]*\[""data""\]\s*=\s*""[^""\\]*""[^{}]*\}");
    return m.Success && F(m.Value, "market").Length > 0 && N(m.Value, "timestamp") > 0 ? m.Value : null;
}
static string ScanId(string t) => Sha(F(t, "market") + "|" + N(t, "timestamp") + "|" + F(t, "data"));
// The website's market key forever.RULE.SIDE.REGION from a scan's identity fields (realm name and faction when they are absent).
static string? Key(Func<string, string> f)
{
    if (f("gameFlavor") is { Length: > 0 } flavor && flavor != "forever") return null;
    bool Rule(string name, string word) => f(name) is { Length: > 0 } v ? v == "true" : Regex.IsMatch(f("realm"), word);
    bool pvp = Rule("rulePvP", "PvP"), rp = Rule("ruleRP", @"\bRP\b");
    var side = f("identityAuctionMethod").Contains("neutral") ? "neutral" : f("identitySide") is { Length: > 0 } s ? s : f("faction");
    var region = f("identityRegion") is { Length: > 0 } r ? r : f("region");
    var key = $"forever.{(pvp && rp ? "rppvp" : pvp ? "pvp" : rp ? "rp" : "normal")}.{side.ToLowerInvariant()}.{region.ToLowerInvariant()}";
    return IsKey(key) ? key : null;
}
// Listings ITEM:QTY:BID:BUYOUT:TIMELEFT; the unit price is the buyout, or the bid when there is none.
static IEnumerable<(long Item, decimal Unit, long Qty, int N)> RawLots(string t)
{
    foreach (var row in F(t, "data").Split(';', StringSplitOptions.RemoveEmptyEntries))
    {
        var p = row.Split(':');
        if (p.Length != 5 || !long.TryParse(p[0], out var item) || !long.TryParse(p[1], out var qty) || qty <= 0) continue;
        long.TryParse(p[2], out var bid); long.TryParse(p[3], out var buyout);
        yield return (item, (decimal)(buyout > 0 ? buyout : bid) / qty, qty, 1);
    }
}
// ss2 lots [bid, qty, timeLeft, count, link, complete, buyout] per item.
static IEnumerable<(long Item, decimal Unit, long Qty, int N)> SummaryLots(JsonNode s)
{
    foreach (var item in s["i"]!.AsArray())
        foreach (var l in item![1]!.AsArray())
        {
            long bid = (long)l![0]!, qty = (long)l[1]!, n = (long)l[3]!, buyout = (long)l[6]!;
            if (qty > 0) yield return ((long)item[0]!, (decimal)(buyout > 0 ? buyout : bid) / qty, qty * n, (int)n);
        }
}
static Dictionary<long, St> Summarize(IEnumerable<(long Item, decimal Unit, long Qty, int N)> lots) =>
    lots.Where(l => l.Unit > 0).GroupBy(l => l.Item).ToDictionary(g => g.Key, g =>
    {
        var s = g.OrderBy(l => l.Unit).ToArray(); long total = s.Sum(l => l.Qty);
        decimal At(decimal part) { long target = Math.Max(1, (long)Math.Ceiling(total * part)), seen = 0; foreach (var l in s) if ((seen += l.Qty) >= target) return Math.Round(l.Unit, 4); return Math.Round(s[^1].Unit, 4); }
        return new St(At(0), At(0.25m), At(0.5m), total, s.Sum(l => l.N));
    });
static decimal MedianOf(IEnumerable<decimal> values) { var v = values.Order().ToArray(); return Math.Round((v[(v.Length - 1) / 2] + v[v.Length / 2]) / 2, 4); }

record Rec(string Id, string Market, string? Key, long Time, int Count, long AcceptedAt, long Snapshot, string Device, string Stored, string QueueId);
record Login(string Challenge, string State, string Redirect);
record St(decimal Min, decimal P25, decimal Median, long Qty, int Auctions);
sealed class Store(string file)
{
    readonly ConcurrentDictionary<string, string> map = File.Exists(file) ? JsonSerializer.Deserialize<ConcurrentDictionary<string, string>>(File.ReadAllText(file))! : new();
    internal string? Get(string k) => map.TryGetValue(k, out var v) ? v : null;
    internal void Set(string k, string? v) { lock (map) { if (v == null) map.TryRemove(k, out _); else map[k] = v; File.WriteAllText(file, JsonSerializer.Serialize(map)); } }
}
