// Stand-in for the PELNOLIN club backend (which can't be had here): it serves exactly the routes the
// MiroRio client calls, from data.json (read on every request, so editing it changes what the app
// shows). Tokens it issues are kept in state/tokens.json; reports land in state/reports/.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var root = app.Environment.ContentRootPath;
var dataPath = Path.Combine(root, "data.json");
var statePath = Path.Combine(root, "state");
var tokensPath = Path.Combine(statePath, "tokens.json");
Directory.CreateDirectory(Path.Combine(statePath, "reports"));
var tokens = File.Exists(tokensPath)
    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(tokensPath))!
    : new Dictionary<string, string>();

JsonObject Data() => JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
JsonArray Accounts() => Data()["accounts"]!.AsArray();
JsonArray Events() => Data()["events"]!.AsArray();

// The plan's hash changes whenever its steps change in data.json.
string ConfigurationHash(JsonNode steps) =>
    Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(steps.ToJsonString())))[..16];

JsonNode? Account(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
    lock (tokens)
    {
        return tokens.TryGetValue(header["Bearer ".Length..], out var clubId)
            ? Accounts().FirstOrDefault(account => (string?)account!["club_id"] == clubId)
            : null;
    }
}

app.MapGet("/auth/pelnolin", (string redirect_uri) =>
{
    var buttons = string.Concat(Accounts().Select(account => $"""
        <form method="post" action="/auth/pelnolin/confirm">
          <input type="hidden" name="redirect_uri" value="{Html(redirect_uri)}">
          <input type="hidden" name="club_id" value="{Html((string)account!["club_id"]!)}">
          <button type="submit">以 {Html((string)account["name"]!)}（{Html((string)account["email"]!)}）登入</button>
        </form>
        """));
    return Results.Content($"""
        <!doctype html><html lang="zh-Hant"><meta charset="utf-8"><title>PELNOLIN 登入</title>
        <body style="font-family:sans-serif;margin:40px"><h2>PELNOLIN 帳號登入</h2>
        <p>確認要讓「環境安裝器」使用以下帳號：</p>{buttons}</body></html>
        """, "text/html; charset=utf-8");
});

// The pre-camp checklist that 說明 → 行前準備清單 opens in the browser (no sign-in): each camp's plan.
app.MapGet("/checklist", () =>
{
    var camps = string.Concat(Events().Where(e => e!["steps"] is not null).Select(camp => $"""
        <h3>{Html((string)camp!["name"]!)}</h3><p>{Html((string?)camp["start_date"] ?? "")} – {Html((string?)camp["end_date"] ?? "")}</p>
        <ol>{string.Concat(camp["steps"]!.AsArray().OrderBy(step => (int?)step!["position"]).Select(step =>
            $"<li>{Html((string)step!["id"]!)}（{((bool?)step["required"] == true ? "必要" : "選用")}）</li>"))}</ol>
        """));
    return Results.Content($"""
        <!doctype html><html lang="zh-Hant"><meta charset="utf-8"><title>PELNOLIN 行前準備清單</title>
        <body style="font-family:sans-serif;margin:40px"><h2>行前準備清單</h2>{camps}</body></html>
        """, "text/html; charset=utf-8");
});

app.MapPost("/auth/pelnolin/confirm", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var account = Accounts().FirstOrDefault(a => (string?)a!["club_id"] == form["club_id"]);
    if (account is null) return Results.BadRequest("unknown account");
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    lock (tokens)
    {
        tokens[token] = (string)account["club_id"]!;
        File.WriteAllText(tokensPath, JsonSerializer.Serialize(tokens));
    }
    var callback = $"{form["redirect_uri"]}?token={token}&club_id={Uri.EscapeDataString((string)account["club_id"]!)}" +
                   $"&name={Uri.EscapeDataString((string)account["name"]!)}&email={Uri.EscapeDataString((string)account["email"]!)}";
    Console.WriteLine($"sign-in: {account["club_id"]} issued a new token");
    return Results.Redirect(callback);
});

app.MapGet("/api/client/profile", (HttpRequest request) =>
    Account(request) is { } account ? Results.Json(account) : Results.Unauthorized());

app.MapGet("/api/client/events", (HttpRequest request) =>
{
    if (Account(request) is null) return Results.Unauthorized();
    return Results.Json(new { data = Events().Select(e => new JsonObject
    {
        ["id"] = e!["id"]!.DeepClone(), ["name"] = e["name"]!.DeepClone(), ["start_date"] = e["start_date"]?.DeepClone(),
        ["end_date"] = e["end_date"]?.DeepClone(), ["location"] = e["location"]?.DeepClone(),
    }) });
});

app.MapGet("/api/client/setup/events", (HttpRequest request) =>
{
    if (Account(request) is null) return Results.Unauthorized();
    return Results.Json(new { data = Events().Where(e => e!["steps"] is not null).Select(e =>
    {
        var setupEvent = e!.DeepClone().AsObject();
        setupEvent["configuration_hash"] = ConfigurationHash(e["steps"]!);
        return setupEvent;
    }) });
});

app.MapPost("/api/client/setup-report", async (HttpRequest request) =>
{
    if (Account(request) is not { } account) return Results.Unauthorized();
    var report = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    var eventId = (int?)report["event_id"];
    var camp = Events().FirstOrDefault(e => (int?)e!["id"] == eventId && e["steps"] is not null);
    if (camp is not null && (string?)report["configuration_hash"] != ConfigurationHash(camp["steps"]!))
    {
        Console.WriteLine($"setup-report: {account["club_id"]} sent an outdated plan of event {eventId} (409)");
        return Results.Conflict(new { message = "configuration changed" });
    }
    var machineId = new string(((string?)report["machine_id"] ?? "unknown").Where(char.IsLetterOrDigit).ToArray());
    await File.WriteAllTextAsync(Path.Combine(statePath, "reports", $"{machineId}.json"), report.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    var steps = report["steps"]?.AsArray().Select(s => $"{s!["id"]}={s["state"]}") ?? [];
    Console.WriteLine($"setup-report: {account["club_id"]} event {eventId?.ToString() ?? "-"} machine {machineId[..Math.Min(12, machineId.Length)]}: {string.Join(' ', steps)}");
    return Results.Ok(new { received = true });
});

app.MapPost("/api/client/heartbeat", async (HttpRequest request) =>
{
    if (Account(request) is not { } account) return Results.Unauthorized();
    var body = await JsonNode.ParseAsync(request.Body);
    Console.WriteLine($"heartbeat: {account["club_id"]} machine {((string?)body?["machine_id"])?[..12]} event {body?["event_id"]?.ToString() ?? "-"} version {body?["client_version"]}");
    return Results.Ok();
});

app.Run();

static string Html(string text) => System.Net.WebUtility.HtmlEncode(text);
