// Stand-in for the Seltabex box (the boat computer): a plain HTTP server over a data folder, not the box itself.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace Seltabex.Box;

/// <summary>Every request the stand-in answered, one line each ("METHOD /path?query body").</summary>
public sealed class BoxLog
{
    public ConcurrentQueue<string> Lines { get; } = new();
    public bool Echo { get; init; } = true;
    public void Add(string line) { Lines.Enqueue(line); if (Echo) Console.WriteLine(line); }
}

public static class BoxServer
{
    static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };
    static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping },
        Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly FileExtensionContentTypeProvider ContentTypes = new();

    /// <summary>The licence as the box reports it: never activated, never valid.</summary>
    public const string NotActivated = """{"isActivated":false,"isValid":false,"hasCompletedOnboarding":false,"isDemo":false,"licenseKey":null,"expiresUtc":null}""";
    /// <summary>The answer (403) to every other api/license call.</summary>
    public const string Refused = """{"success":false,"isActivated":false,"isValid":false,"granted":false,"completed":false,"code":"notActivated","error":"not activated","message":"SELTABEX-licensen er ikke aktiveret"}""";

    /// <summary>The sample data folder next to this project (else the copy in the output folder).</summary>
    public static string SampleDir()
    {
        string dir = Path.Combine(Path.GetDirectoryName(Here()) ?? "", "sample");
        return Directory.Exists(dir) ? dir : Path.Combine(AppContext.BaseDirectory, "sample");
    }

    static string Here([CallerFilePath] string path = "") => path;

    public static async Task Main(string[] args)
    {
        var app = Build(args);
        await app.StartAsync();
        Console.WriteLine($"Seltabex box stand-in on {string.Join(", ", app.Urls)} - data {app.Services.GetRequiredService<BoxData>().Dir}");
        await app.WaitForShutdownAsync();
    }

    /// <summary>Args: <c>--urls URL</c> (default http://127.0.0.1:5080), <c>--data DIR</c> (default the sample folder), <c>--quiet</c>.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args.Where(a => a != "--quiet").ToArray());
        builder.Logging.ClearProviders();
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        string dir = Path.GetFullPath(builder.Configuration["data"] ?? SampleDir());
        builder.Services.AddSingleton(new BoxData(dir));
        builder.Services.AddSingleton(new BoxLog { Echo = !args.Contains("--quiet") });
        var app = builder.Build();
        var log = app.Services.GetRequiredService<BoxLog>();
        app.Run(ctx => Handle(ctx, dir, log));
        return app;
    }

    /// <summary>Starts a stand-in on 127.0.0.1 (port 0 = a free one) over <paramref name="dataDir"/>; for tests.</summary>
    public static (WebApplication App, string BaseUrl) Start(string dataDir, int port = 0, bool quiet = true)
    {
        var args = new List<string> { "--urls", $"http://127.0.0.1:{port}", "--data", dataDir };
        if (quiet) args.Add("--quiet");
        var app = Build(args.ToArray());
        app.StartAsync().GetAwaiter().GetResult();
        return (app, app.Urls.First().TrimEnd('/') + "/");
    }

    /// <summary>The requests a started stand-in has answered so far.</summary>
    public static BoxLog RequestLog(this WebApplication app) => app.Services.GetRequiredService<BoxLog>();

    static async Task Handle(HttpContext ctx, string dir, BoxLog log)
    {
        var req = ctx.Request;
        string path = Uri.UnescapeDataString(req.Path.Value ?? "").Trim('/');
        var raw = new MemoryStream();
        await req.Body.CopyToAsync(raw);
        string body = System.Text.Encoding.UTF8.GetString(raw.ToArray());
        string shown = (req.ContentType ?? "").StartsWith("multipart/") ? $"[{req.ContentType?.Split(';')[0]} {body.Length} chars]"
            : body.Length > 300 ? body[..300] + "..." : body;
        string code = req.Headers["X-Seltabex-Code"].ToString();
        log.Add($"{req.Method} /{path}{req.QueryString} {shown.ReplaceLineEndings(" ")}".TrimEnd() + (code.Length > 0 ? $" [code {code}]" : ""));

        // Remote mode: the cloud passes remote/api/... on to this boat as api/... (the licence rule below still holds).
        if (path.StartsWith("remote/api/", StringComparison.OrdinalIgnoreCase)) path = path["remote/".Length..];

        string full = Path.GetFullPath(Path.Combine(dir, path));
        if (full != dir && !full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.Ordinal)) { await Answer(ctx, 400, """{"error":"bad path"}"""); return; }

        // Licence: refused whatever the data folder holds. So is the cloud sign-in: from the licence gate it opens the app
        // on the boat through the cloud and hides the gate.
        if (path.StartsWith("api/license", StringComparison.OrdinalIgnoreCase) || path.StartsWith("api/app/remote/sign-in", StringComparison.OrdinalIgnoreCase))
        {
            bool status = HttpMethods.IsGet(req.Method) && path.Equals("api/license/status", StringComparison.OrdinalIgnoreCase);
            await Answer(ctx, status ? 200 : 403, status ? NotActivated : Refused);
            return;
        }

        if (HttpMethods.IsGet(req.Method) || HttpMethods.IsHead(req.Method))
        {
            string? file = File.Exists(full) ? full
                : Directory.Exists(full) && File.Exists(Path.Combine(full, "index.html")) ? Path.Combine(full, "index.html") : null;
            if (file is not null)
            {
                ctx.Response.ContentType = ContentTypes.TryGetContentType(file, out var type) ? type : "application/octet-stream";
                await ctx.Response.SendFileAsync(file);
                return;
            }
            if (!File.Exists(full + ".json")) { await Answer(ctx, 404, """{"error":"not found"}"""); return; }
            string json = await File.ReadAllTextAsync(full + ".json");
            if (path.Equals("api/live", StringComparison.OrdinalIgnoreCase) && JsonNode.Parse(json, NodeOptions) is JsonObject live)
            {
                live["license"] = JsonNode.Parse(NotActivated);   // the envelope's licence is the box's licence: not activated
                if (Read(Path.Combine(dir, "api/settings/boat.json")) is JsonObject boat) live["boatSettings"] = boat;   // the boat settings as last saved
                if (Read(Path.Combine(dir, "api/alarms/settings.json")) is JsonObject alarms) live["alarmSettings"] = alarms;   // likewise the alarm settings
                json = live.ToJsonString(Plain);
            }
            await Answer(ctx, 200, json);
            return;
        }

        // The door lock: a code is right when api/access.json holds none or the same.
        if (path.Equals("api/access/verify", StringComparison.OrdinalIgnoreCase) && Read(Path.Combine(dir, "api/access.json"))?["code"] is { } lockCode
            && JsonNode.Parse(body.Length > 0 ? body : "{}", NodeOptions)?["code"]?.ToString() != lockCode.ToString())
        { await Answer(ctx, 401, """{"message":"forkert kode"}"""); return; }

        // Other methods: a canned answer if the folder has one (path.METHOD.json) ...
        string canned = $"{full}.{req.Method.ToUpperInvariant()}.json";
        if (File.Exists(canned)) { await Answer(ctx, 200, await File.ReadAllTextAsync(canned)); return; }
        if ((req.ContentType ?? "").StartsWith("multipart/") && Read(full + ".json") is JsonArray uploads)
        { await Answer(ctx, 200, await Upload(req.ContentType!, raw, full, uploads, log)); return; }

        // ... else the write lands where the app reads it back.
        bool save = path.EndsWith("/save", StringComparison.OrdinalIgnoreCase);
        string target = (save ? full[..^"/save".Length] : full) + ".json";
        string parent = Path.GetDirectoryName(full) + ".json";
        JsonNode? sent = null;
        try { if (body.Length > 0 && !(req.ContentType ?? "").StartsWith("multipart/")) sent = JsonNode.Parse(body, NodeOptions); } catch (JsonException) { }

        string answer = "{}";
        lock (log)
        {
            if (HttpMethods.IsDelete(req.Method))
            {
                if (File.Exists(target)) File.Delete(target);
                else if (Read(parent) is JsonArray list && Find(list, Path.GetFileName(full)) is { } gone) { list.Remove(gone); Write(parent, list); }
            }
            else if (sent is JsonObject update && !save && !File.Exists(target))
            {
                // An update of one item of a list: X/{id} merges into the item in X.json; a part of it (X/{id}/notes) merges
                // into that item wherever it is kept (X/{id}.json, the item in X.json). The answer is the merged item.
                if (update.ContainsKey("voyageId"))   // a trip moved to a voyage reads back that voyage's name
                    update["voyageName"] = Read(Path.Combine(dir, "api/voyages.json")) is JsonArray voyages && update["voyageId"]?.ToString() is { } voyage
                        ? Find(voyages, voyage)?["name"]?.DeepClone() : null;
                if (Read(parent) is JsonArray list && Find(list, Path.GetFileName(full)) is JsonObject item)
                { Merge(item, update); Write(parent, list); answer = item.ToJsonString(Plain); }
                else
                {
                    string owner = Path.GetDirectoryName(full)!, id = Path.GetFileName(owner), owners = Path.GetDirectoryName(owner) + ".json";
                    if (Read(owners) is JsonArray all && Find(all, id) is JsonObject listed) { Merge(listed, update); Write(owners, all); answer = listed.ToJsonString(Plain); }
                    if (Read(owner + ".json") is JsonObject own && own["id"]?.ToString() == id) { Merge(own, update); Write(owner + ".json", own); answer = own.ToJsonString(Plain); }
                }
            }
            else if (sent is not null && (save || File.Exists(target)))
            {
                if (Read(target) is JsonArray list && sent is JsonObject item)
                {
                    var same = Key(item) is { } key ? Find(list, key) : null;
                    if (same is JsonObject old) Merge(old, item);
                    else
                    {
                        if (Key(item) is null && list.FirstOrDefault() is JsonObject { } first && first.ContainsKey("id"))
                            item["id"] = list.Select(n => n?["id"] is JsonValue v && v.TryGetValue(out long l) ? l : 0).DefaultIfEmpty().Max() + 1;
                        list.Add(item.DeepClone());
                        same = item;
                    }
                    Write(target, list);
                    answer = same!.ToJsonString(Plain);
                }
                else
                {
                    if (path.Equals("api/access", StringComparison.OrdinalIgnoreCase) && Read(target) is JsonObject door && sent is JsonObject change)
                    { Merge(door, change); sent = door; }   // the lock keeps the boat's names
                    Write(target, sent); answer = sent.ToJsonString(Plain);
                }
            }
        }
        await Answer(ctx, 200, answer);
    }

    // An upload (multipart) to a list: a new item with the form's fields, its file kept as X/{id}/image.
    static async Task<string> Upload(string contentType, MemoryStream raw, string full, JsonArray list, object gate)
    {
        var item = new JsonObject();
        byte[]? file = null;
        raw.Position = 0;
        var boundary = Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType).Boundary).Value;
        var reader = new Microsoft.AspNetCore.WebUtilities.MultipartReader(boundary!, raw);
        while (await reader.ReadNextSectionAsync() is { } part)
        {
            var disposition = Microsoft.Net.Http.Headers.ContentDispositionHeaderValue.Parse(part.ContentDisposition);
            var data = new MemoryStream();
            await part.Body.CopyToAsync(data);
            if (disposition.FileName.HasValue) { file = data.ToArray(); item["contentType"] = part.ContentType; item["sizeBytes"] = file.Length; }
            else item[disposition.Name.Value!.Trim('"')] = System.Text.Encoding.UTF8.GetString(data.ToArray());
        }
        lock (gate)
        {
            item["id"] = list.Select(n => n?["id"] is JsonValue v && v.TryGetValue(out long l) ? l : 0).DefaultIfEmpty().Max() + 1;
            item["uploadedUtc"] = DateTime.UtcNow.ToString("O");
            if (file != null)
            {
                Directory.CreateDirectory(Path.Combine(full, item["id"]!.ToString()));
                File.WriteAllBytes(Path.Combine(full, item["id"]!.ToString(), "image"), file);
            }
            list.Add(item);
            Write(full + ".json", list);
        }
        return item.ToJsonString(Plain);
    }

    static string? Key(JsonObject item) => item["id"]?.ToString() is { Length: > 0 } id ? id
        : item["instanceKey"] is { } k ? $"{item["sensorType"]}|{k}" : null;

    static JsonNode? Find(JsonArray list, string key) => list.FirstOrDefault(n => n is JsonObject o && (o["id"]?.ToString() == key
        || (o["instanceKey"] is { } k && $"{o["sensorType"]}|{k}" == key)));

    static void Merge(JsonObject item, JsonObject change) { foreach (var (k, v) in change.ToList()) item[k] = v?.DeepClone(); }

    static JsonNode? Read(string file) { try { return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file), NodeOptions) : null; } catch (JsonException) { return null; } }

    // Whole or not at all: a read while the box writes (the app polls api/live every 2 s) must not see half a file.
    static void Write(string file, JsonNode node)
    {
        var temp = $"{file}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, node.ToJsonString(Pretty));
        File.Move(temp, file, true);
    }

    static Task Answer(HttpContext ctx, int status, string json)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(json);
    }
}

/// <summary>The data folder the stand-in serves.</summary>
public sealed record BoxData(string Dir);
