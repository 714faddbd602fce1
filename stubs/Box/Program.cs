// Stand-in for the Seltabex box (the boat computer): a plain HTTP server over a data folder, not the box itself.
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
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

    /// <summary>Fields the box owns (it reads them from its devices): a write that sends one empty (null, "", false) keeps
    /// the stored value.</summary>
    static readonly HashSet<string> Owned = new(["id", "mmsi", "isReachable", "isOn", "hasKey"], StringComparer.OrdinalIgnoreCase);

    /// <summary>The api/live parts the box keeps in files of their own: the envelope gives the file when it exists.</summary>
    static readonly (string Part, string File)[] LiveParts =
    [
        ("boatSettings", "api/settings/boat"), ("alarmSettings", "api/alarms/settings"), ("weatherSettings", "api/settings/weather"),
        ("sensorNames", "api/sensor-names"), ("shellyDevices", "api/shelly/devices"), ("shorePower", "api/shorepower"),
        ("solar", "api/victron/solar"), ("media", "api/media"),
    ];

    static async Task Handle(HttpContext ctx, string dir, BoxLog log)
    {
        var req = ctx.Request;
        string path = Uri.UnescapeDataString(req.Path.Value ?? "").Trim('/');
        var form = (req.ContentType ?? "").StartsWith("multipart/") ? await req.ReadFormAsync() : null;
        string body = form is null ? await new StreamReader(req.Body).ReadToEndAsync() : "";
        string shown = form is not null ? $"[{req.ContentType?.Split(';')[0]} {form.Files.Sum(f => f.Length)} bytes]"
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
            bool asked = HttpMethods.IsGet(req.Method) && path.Equals("api/license/status", StringComparison.OrdinalIgnoreCase);
            await Answer(ctx, asked ? 200 : 403, asked ? NotActivated : Refused);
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
            if (!File.Exists(full + ".json"))
            {
                // X/{id} with no file of its own: the item with that id in the list X.json.
                var listed = Read(Path.GetDirectoryName(full) + ".json") is JsonArray items ? Find(items, Path.GetFileName(full)) : null;
                await Answer(ctx, listed is null ? 404 : 200, listed?.ToJsonString(Plain) ?? """{"error":"not found"}""");
                return;
            }
            string json = await File.ReadAllTextAsync(full + ".json");
            if (path.ToLowerInvariant() is "api/weather/forecast" or "api/weather/cached" or "api/weather/warnings") json = Today(json, dir);
            bool isLive = path.Equals("api/live", StringComparison.OrdinalIgnoreCase), isStatus = path.Equals("api/status", StringComparison.OrdinalIgnoreCase),
                isShelly = path.Equals("api/shelly/devices", StringComparison.OrdinalIgnoreCase);
            string? text = req.Query.Where(q => q.Key is "q" or "query" or "search").Select(q => q.Value.ToString()).FirstOrDefault();
            if ((isStatus || isShelly || text is not null) && JsonNode.Parse(json, NodeOptions) is { } read)
            {
                if (text is not null)   // a free-text search: the items holding the text, at most take/limit of them
                    Search(read, text, int.TryParse(req.Query["take"].FirstOrDefault() ?? req.Query["limit"].FirstOrDefault(), out int cap) ? cap : null);
                if (isStatus) Lock(read, dir);
                if (isShelly) Shore(read, dir);
                json = read.ToJsonString(Plain);
            }
            if (isLive && JsonNode.Parse(json, NodeOptions) is JsonObject live)
            {
                live["license"] = JsonNode.Parse(NotActivated);   // the envelope's licence is the box's licence: not activated
                foreach (var (part, partFile) in LiveParts)   // the parts kept in files of their own, as last written
                    if (Read(Path.Combine(dir, partFile + ".json")) is { } kept) live[part] = kept;
                if (live["tanks"] is JsonArray tanks)   // a tank's capacity as set with its name
                    foreach (var tank in tanks.OfType<JsonObject>())
                        if (Item(live["sensorNames"], false, ("sensorType", "tank"), ("instanceKey", tank["instance"]?.ToString()))?["capacityLitres"] is { } litres)
                            tank["capacityLitres"] = litres.DeepClone();
                Lock(live["status"], dir);
                Shore(live["shellyDevices"], dir);
                json = live.ToJsonString(Plain);
            }
            await Answer(ctx, 200, json);
            return;
        }

        // The door lock: a code is right when api/access.json holds none or the same.
        if (path.Equals("api/access/verify", StringComparison.OrdinalIgnoreCase) && Read(Path.Combine(dir, "api/access.json"))?["code"] is { } lockCode
            && JsonNode.Parse(body.Length > 0 ? body : "{}", NodeOptions)?["code"]?.ToString() != lockCode.ToString())
        { await Answer(ctx, 401, """{"message":"forkert kode"}"""); return; }

        // Other methods: a canned answer if the folder has one (path.METHOD.json); a PUT still lands below, the file is its answer.
        string canned = $"{full}.{req.Method.ToUpperInvariant()}.json";
        string? cannedAnswer = File.Exists(canned) ? await File.ReadAllTextAsync(canned) : null;
        if (cannedAnswer is not null && !HttpMethods.IsPut(req.Method)) { await Answer(ctx, 200, cannedAnswer); return; }

        // ... else the write lands where the app reads it back: .../save on its parent path, POST .../delete deletes it.
        bool save = path.EndsWith("/save", StringComparison.OrdinalIgnoreCase);
        bool delete = HttpMethods.IsDelete(req.Method);
        if (save || (HttpMethods.IsPost(req.Method) && path.EndsWith("/delete", StringComparison.OrdinalIgnoreCase)))
        { delete |= !save; path = path[..path.LastIndexOf('/')]; full = Path.GetDirectoryName(full)!; }
        string target = full + ".json";
        string parent = Path.GetDirectoryName(full) + ".json";
        string[] at = path.Split('/');
        JsonNode? sent = null;
        try { if (body.Length > 0) sent = JsonNode.Parse(body, NodeOptions); } catch (JsonException) { }
        var query = new JsonObject(NodeOptions);
        foreach (var (k, v) in req.Query) query[k] = v.ToString();
        var upload = new MemoryStream();
        if (form?.Files.FirstOrDefault() is { } uploaded) await uploaded.CopyToAsync(upload);

        // A starred marina: the star is its isFavorite (merged into the marina below), api/marinas/favorites lists it.
        string? starred = at is ["api", "marinas", var marina, "favorite"] && sent is JsonObject star ? marina : null;
        if (starred is not null) sent = new JsonObject { ["isFavorite"] = sent!["favorite"]?.DeepClone() };

        int status = 200;
        string answer = "{}";
        lock (log)
        {
            if (at is ["api", "live-share"] or ["api", "live-share", "stop"])
            {
                // One live share: POST starts it, DELETE (remote mode: POST .../stop) ends it; GET answers its state.
                var now = DateTime.UtcNow;
                var state = HttpMethods.IsPost(req.Method) && at.Length == 2
                    ? new JsonObject { ["active"] = true, ["url"] = "http://127.0.0.1/live/" + Guid.NewGuid().ToString("N")[..8], ["startedUtc"] = now,
                        ["expiresUtc"] = now.AddHours((double?)sent?["hours"] ?? 24) }
                    : new JsonObject { ["active"] = false };
                Write(Path.Combine(dir, "api/live-share.json"), state);
                answer = state.ToJsonString(Plain);
            }
            else if (at is ["api", "trips", var trip, "merge-previous"]) (status, answer) = MergeTrip(dir, trip);
            else if (at is ["api", "route-weather", "forecast"]) answer = RouteWeather(dir, sent);
            else if (at is ["api", "victron", "chargers"] && !delete && string.IsNullOrWhiteSpace((sent as JsonObject)?["mac"]?.ToString()))
                (status, answer) = (400, """{"message":"Laderen mangler en MAC-adresse"}""");
            else if (Commands(dir, at, sent).ToList() is { Count: > 0 } commands)
            {
                // A command to the box's devices: what it switches is what the box then reports.
                foreach (var (file, place, change) in commands)
                    if (Read(Path.Combine(dir, file + ".json")) is { } data && place(data) is { } device)
                    { change(device); Write(Path.Combine(dir, file + ".json"), data); }
            }
            else if (form is not null)
            {
                // An upload (a trip's photo): a new item of the list X.json with the form's fields, its file kept as X/{id}/image.
                var list = Read(target) as JsonArray ?? new JsonArray();
                var item = new JsonObject { ["id"] = NewId(list), ["uploadedUtc"] = DateTime.UtcNow, ["contentType"] = form.Files.FirstOrDefault()?.ContentType, ["sizeBytes"] = upload.Length };
                foreach (var (k, v) in form) item[k] = v.ToString();
                Directory.CreateDirectory(Path.Combine(full, item["id"]!.ToString()));
                File.WriteAllBytes(Path.Combine(full, item["id"]!.ToString(), "image"), upload.ToArray());
                list.Add(item);
                Write(target, list);
                answer = item.ToJsonString(Plain);
            }
            else if (Part(at, sent as JsonObject ?? query, delete) is ({ } file, { } place, { } change) && Read(Path.Combine(dir, file + ".json")) is { } data
                     && place(data) is { } found)
            {
                // A write the box keeps inside a file of another name: merged into its place there, or the place removed.
                if (delete) (found.Parent as JsonArray)?.Remove(found);
                else Merge(found, change);
                if (file == "api/shorepower" && found["breakerAmps"] is { } amps) data["limitA"] = amps.DeepClone();   // the breaker is the limit
                Write(Path.Combine(dir, file + ".json"), data);
                answer = (delete || found.Parent is JsonArray ? data : found).ToJsonString(Plain);
            }
            else if (delete)
            {
                if (query.Count > 0 && Read(target) is JsonArray matching)   // X?k=v: the items of X with those values
                {
                    foreach (var gone in matching.OfType<JsonObject>().Where(o => query.All(q => o[q.Key]?.ToString() == q.Value?.ToString())).ToList())
                        matching.Remove(gone);
                    Write(target, matching);
                }
                else if (File.Exists(target)) File.Delete(target);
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
                var old = Read(target);
                if (old is JsonArray list && sent is JsonObject item)
                {
                    // One item of a list: updates the item with the same key, or is added with an id in the list's style.
                    var same = Key(item) is { } key ? Find(list, key) : null;
                    if (same is JsonObject kept) Merge(kept, item);
                    else
                    {
                        if (Key(item) is null && (list.Count == 0 || list[0] is JsonObject first && first.ContainsKey("id"))) item["id"] = NewId(list);
                        list.Add(item.DeepClone());
                        same = item;
                    }
                    Write(target, list);
                    answer = same.ToJsonString(Plain);
                }
                else
                {
                    if (old is JsonObject stored && sent is JsonObject changed) { Merge(stored, changed); sent = stored; }   // an object: the change merged in
                    else if (old is JsonArray before && sent is JsonArray whole)   // a whole list: each item keeps what the box owns
                        foreach (var each in whole.OfType<JsonObject>())
                            if (Key(each) is { } key && Find(before, key) is JsonObject had) Keep(had, each);
                            else if (each.ContainsKey("id")) each["id"] = NewId(whole);
                    Write(target, sent);
                    answer = sent.ToJsonString(Plain);
                }
            }

            if (delete && Directory.Exists(full)) Directory.Delete(full, true);   // and what is kept under it (a photo's image, a module's config)

            // What shows elsewhere: a radar module's new name in the module list, a starred marina in the favourites.
            if (at is ["api", "radar", "modules", var serial, "config"] && sent is JsonObject { } config && config["name"] is { } name
                && Read(Path.Combine(dir, "api/radar/modules.json")) is { } modules && Item(modules["modules"], false, ("serial", serial)) is { } module)
            { module["name"] = name.DeepClone(); Write(Path.Combine(dir, "api/radar/modules.json"), modules); }
            if (starred is not null && answer != "{}" && Read(Path.Combine(dir, "api/marinas/favorites.json")) is JsonArray favourites)
            {
                if (Find(favourites, starred) is { } was) favourites.Remove(was);
                if (sent!["isFavorite"]?.GetValueKind() == JsonValueKind.True) favourites.Add(JsonNode.Parse(answer, NodeOptions));
                Write(Path.Combine(dir, "api/marinas/favorites.json"), favourites);
            }
        }
        await Answer(ctx, status, cannedAnswer ?? answer);
    }

    /// <summary>Writes the box keeps inside a file of another name: the file, the object in it the write lands on (a tank's
    /// entry or a charger is made when new) and the change in that file's own field names. A DELETE removes the place.</summary>
    static (string File, Func<JsonNode, JsonObject?> Place, JsonObject Change)? Part(string[] at, JsonObject b, bool delete) => at switch
    {
        ["api", "sensor-names", "tank-capacity"] =>
            ("api/sensor-names", f => Item(f, true, ("sensorType", "tank"), ("instanceKey", b["instanceKey"]?.ToString())), b),
        ["api", "shelly", "devices", var d, "components", var c, "displayname"] =>
            ("api/shelly/devices", f => Component(f, d, c), new() { ["displayName"] = b["name"]?.DeepClone() }),
        ["api", "shelly", "devices", var d, "switch", var c, "auto-off"] =>
            ("api/shelly/devices", f => Component(f, d, c), new() { ["autoOffHours"] = b["hours"]?.DeepClone() }),
        ["api", "shelly", "provisioning", "names"] when b["deviceId"]?.ToString() is { Length: > 0 } relay =>   // a new relay, one switch
            ("api/shelly/devices", f => Item(f, true, ("name", relay)) is { } d ? Relay(d) : null, new() { ["displayName"] = b["name"]?.DeepClone() }),
        ["api", "shorepower", "settings"] => ("api/shorepower", f => Child(f, "settings"), b),
        ["api", "depth-grid", "settings"] => ("api/depth-grid/status", f => Child(f, "settings"), b),
        ["api", "victron", "chargers"] when !delete => ("api/victron/solar", f => Item(f["chargers"], true, ("mac", b["mac"]?.ToString())),
            new() { ["name"] = b["name"]?.DeepClone(), ["hasKey"] = b["key"]?.ToString() is { Length: > 0 } }),
        ["api", "victron", "chargers", var mac] when delete => ("api/victron/solar", f => Item(f["chargers"], false, ("mac", mac)), b),
        ["api", "radar", "modules", var serial] when delete => ("api/radar/modules", f => Item(f["modules"], false, ("serial", serial)), b),
        _ => null,
    };

    static JsonObject? Component(JsonNode f, string? device, string? id) => Item(Item(f, false, ("name", device))?["components"], false, ("id", id));

    static JsonObject Relay(JsonObject device)
    {
        device["components"] ??= new JsonArray(new JsonObject { ["id"] = 0, ["kind"] = "switch", ["output"] = false });
        return device;
    }

    /// <summary>Commands to the box's devices: the file and place of each device a command reaches and what it changes
    /// there (a Shelly output, a switch button, the media player in api/media).</summary>
    static IEnumerable<(string File, Func<JsonNode, JsonObject?> Place, Action<JsonObject> Change)> Commands(string dir, string[] at, JsonNode? b)
    {
        static (string, Func<JsonNode, JsonObject?>, Action<JsonObject>) Shelly(JsonNode? device, JsonNode? id, JsonNode? on, JsonNode? brightness) =>
            ("api/shelly/devices", f => Component(f, device?.ToString(), id?.ToString()), c =>
            {
                if (on is not null) c["output"] = on.DeepClone();
                if (brightness is not null) c["brightnessPercent"] = brightness.DeepClone();
            });
        var o = b as JsonObject;
        switch (at)
        {
            case ["api", "shelly", "devices", var d, "switch", var c, "on" or "off"]: yield return Shelly(d, c, at[^1] == "on", null); break;
            case ["api", "shelly", "devices", var d, "light", var c] when o is not null: yield return Shelly(d, c, o["on"], o["brightnessPercent"]); break;
            case ["api", "shelly", "command"] when o is not null: yield return Shelly(o["deviceName"], o["componentId"], o["on"], o["brightnessPercent"]); break;
            case ["api", "switches", "buttons", var id, "on" or "off"]:
                yield return ("api/switches/buttons", f => Item(f, false, ("id", id)), button => button["isOn"] = at[^1] == "on"); break;
            case ["api", "automations", "scenes", var id, "run"]:   // a scene: its Shelly actions
                foreach (var a in (Item(Read(Path.Combine(dir, "api/automations.json"))?["scenes"], false, ("id", id))?["actions"] as JsonArray ?? []).OfType<JsonObject>())
                    if (a["type"]?.ToString() == "shelly")
                        yield return Shelly(a["device"], a["component"] ?? (JsonNode)0, a["state"]?.ToString() switch { "on" => true, "off" => false, _ => null }, a["brightness"]);
                break;
            case ["api", "media", var source, "command"] when o is not null:
                yield return ("api/media", f => Item(f, false, ("source", source)), p => Play(p, o)); break;
        }
    }

    /// <summary>The media player after an action MediaView sends, within its own fields (a zone's limit, volumeMax, trackCount).</summary>
    static void Play(JsonObject p, JsonObject b)
    {
        string? action = b["action"]?.ToString();
        int? value = (int?)b["value"];
        switch (action)
        {
            case "play" or "pause": p["playStatus"] = action == "play" ? "playing" : "paused"; break;
            case "mute" or "unmute": p["muted"] = action == "mute"; break;
            case "next" or "previous":
                int track = ((int?)p["trackNumber"] ?? 1) + (action == "next" ? 1 : -1);
                p["trackNumber"] = Math.Max(1, Math.Min(track, (int?)p["trackCount"] ?? track));
                p["positionSeconds"] = 0;
                break;
            case "volume" when value is { } v && Item(p["zones"], false, ("zone", b["zone"]?.ToString())) is { } zone:
                zone["volume"] = Math.Clamp(v, 0, (int?)zone["limit"] is int limit and > 0 ? limit : (int?)p["volumeMax"] ?? 24); break;
            case "power-on" or "power-off": p["powerOn"] = action == "power-on"; break;
            case "source" when Item(p["sources"], false, ("id", value?.ToString())) is { } chosen:
                p["currentSourceId"] = value;
                p["currentSourceType"] = chosen["type"]?.DeepClone();
                p["isRadio"] = (int?)chosen["type"] is 0 or 1 or 14 or 15;   // the radio sources (MediaIcons.ForSource)
                break;
        }
    }

    /// <summary>The door lock in a status list: the AccessLock module is connected while api/access holds closed.</summary>
    static void Lock(JsonNode? status, string dir)
    {
        if (Item(status, false, ("module", "AccessLock")) is { } lockModule)
            lockModule["connected"] = Read(Path.Combine(dir, "api/access.json"))?["closed"]?.GetValueKind() == JsonValueKind.True;
    }

    /// <summary>The shore-power relay: the component that the shore-power settings' shellySource names
    /// ("device:switch:id", or "device:id") reports isShorePower, the others not.</summary>
    static void Shore(JsonNode? devices, string dir)
    {
        string? source = Read(Path.Combine(dir, "api/shorepower.json"))?["settings"]?["shellySource"]?.ToString();
        foreach (var device in (devices as JsonArray ?? []).OfType<JsonObject>())
            foreach (var c in (device["components"] as JsonArray ?? []).OfType<JsonObject>())
                c["isShorePower"] = source == $"{device["name"]}:{c["kind"]}:{c["id"]}" || source == $"{device["name"]}:{c["id"]}";
    }

    /// <summary>The sample's weather as fetched today: every date and time in it (a string that begins with a date) moves
    /// by the whole days from the forecast's fetchedAtUtc to today; the values stay the file's.</summary>
    static string Today(string weather, string dir)
    {
        int days = Read(Path.Combine(dir, "api/weather/forecast.json"))?["fetchedAtUtc"] is JsonValue fetched && fetched.TryGetValue(out DateTime at)
            ? (DateTime.UtcNow.Date - at.ToUniversalTime().Date).Days : 0;
        return Regex.Replace(weather, @"""(\d{4}-\d{2}-\d{2})(?=[T""])", m =>
            DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? "\"" + d.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : m.Value);
    }

    /// <summary>A free-text search: a list keeps the items with a field that holds the text (no case), at most cap of
    /// them; an answer object has each of its lists searched (AIS items, localItems) and its total recounted.</summary>
    static void Search(JsonNode found, string text, int? cap)
    {
        List<JsonArray> lists = found is JsonArray one ? [one] : found.AsObject().Select(p => p.Value).OfType<JsonArray>().ToList();
        foreach (var list in lists)
        {
            var hits = list.Where(i => i is JsonObject o && o.Any(f => f.Value is JsonValue v && v.ToString().Contains(text, StringComparison.OrdinalIgnoreCase)))
                .Take(cap ?? int.MaxValue).ToList();
            foreach (var miss in list.Except(hits).ToList()) list.Remove(miss);
        }
        if (found is JsonObject answer && answer.ContainsKey("total") && answer["items"] is JsonArray items) answer["total"] = items.Count;
    }

    /// <summary>POST api/route-weather/forecast: the weather along the route from the box's forecast (api/weather/forecast),
    /// at the departure, each hour after it and the arrival at the speed sent (else 5 kn, assumed); an hour on a day the
    /// forecast does not hold is not covered. Wind, gust and rain from the forecast's hour, else its day.</summary>
    static string RouteWeather(string dir, JsonNode? b)
    {
        var points = (b?["waypoints"] as JsonArray ?? []).Select(w => ((double?)w?["latitude"] ?? 0, (double?)w?["longitude"] ?? 0)).ToList();
        double nm = points.Zip(points.Skip(1), (x, y) => 3440.065 * 2 * Math.Asin(Math.Sqrt(Math.Pow(Math.Sin((y.Item1 - x.Item1) * Math.PI / 360), 2)
            + Math.Cos(x.Item1 * Math.PI / 180) * Math.Cos(y.Item1 * Math.PI / 180) * Math.Pow(Math.Sin((y.Item2 - x.Item2) * Math.PI / 360), 2)))).Sum();
        double? asked = (double?)b?["speedKnots"], standard = (double?)Read(Path.Combine(dir, "api/settings/boat.json"))?["defaultSpeedKnots"];
        double speed = asked is > 0 ? asked.Value : standard is > 0.5 and <= 60 ? standard.Value : 5;   // as the route page: the boat's speed, else 5
        var offset = TimeSpan.FromMinutes((double?)b?["clientUtcOffsetMinutes"] ?? 0);   // the forecast's times are local
        var departure = b?["departureUtc"]?.GetValue<DateTime>().ToUniversalTime() ?? DateTime.UtcNow;
        var arrival = departure.AddHours(nm / speed);
        var forecast = Read(Path.Combine(dir, "api/weather/forecast.json")) is { } read ? JsonNode.Parse(Today(read.ToJsonString(), dir), NodeOptions) : null;
        JsonObject? Day(DateTime utc) => Item(forecast?["days"], false, ("dateLocal", (utc + offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        DateTime? Utc(JsonNode? local) => local is null ? null : DateTime.SpecifyKind(local.GetValue<DateTime>() - offset, DateTimeKind.Utc);
        var hours = new JsonArray();
        for (var t = departure; ; t = t.AddHours(1) < arrival ? t.AddHours(1) : arrival)
        {
            var day = Day(t);
            var hour = (day?["hours"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(h => Utc(h["timeLocal"]) is { } u && u.Date == t.Date && u.Hour == t.Hour);
            double? wind = (double?)(hour?["windSpeedMs"] ?? day?["windSpeedMaxMs"]), gust = (double?)hour?["windGustsMs"];
            hours.Add(new JsonObject
            {
                ["utc"] = t, ["distanceNm"] = Math.Round(Math.Min(nm, speed * (t - departure).TotalHours), 1), ["windMs"] = wind, ["gustMs"] = gust,
                ["windFromDegrees"] = (hour?["windDirectionDeg"] ?? day?["windDirectionDegDominant"])?.DeepClone(),
                ["rainMmH"] = day is null ? (double?)null : Math.Round(((double?)day["precipitationSumMm"] ?? 0) / 24, 2),
                ["level"] = wind >= 14 || gust >= 20 ? 2 : wind >= 10 || gust >= 15 ? 1 : 0, ["covered"] = day is not null,
            });
            if (t == arrival) break;
        }
        var all = hours.OfType<JsonObject>().ToList();
        double? Max(string k) => all.Max(h => (double?)h[k]);
        var worst = all.MaxBy(h => ((int?)h["level"], (double?)h["windMs"]));
        var last = Day(arrival);
        DateTime? sunrise = Utc(last?["sunriseLocal"]), sunset = Utc(last?["sunsetLocal"]);
        return new JsonObject
        {
            ["issuedUtc"] = (forecast?["fetchedAtUtc"] ?? DateTime.UtcNow).DeepClone(), ["departureUtc"] = departure, ["arrivalUtc"] = arrival,
            ["speedKnots"] = speed, ["speedAssumed"] = asked is not > 0, ["covered"] = all.All(h => (bool)h["covered"]!),
            ["coveredShare"] = all.Count(h => (bool)h["covered"]!) / (double)all.Count, ["level"] = all.Max(h => (int)h["level"]!),
            ["maxWindMs"] = Max("windMs"), ["maxGustMs"] = Max("gustMs"), ["maxWaveM"] = null, ["maxRainMmH"] = Max("rainMmH"),
            ["rainHours"] = all.Count(h => (double?)h["rainMmH"] >= 0.1), ["worst"] = worst?.DeepClone(),
            ["sunriseUtc"] = sunrise, ["sunsetUtc"] = sunset, ["arrivesInDark"] = arrival < sunrise || arrival > sunset,
            ["limits"] = new JsonObject { ["redWindMs"] = 14, ["redWaveM"] = 2, ["redGustMs"] = 20 }, ["hours"] = hours, ["alternatives"] = new JsonArray(),
        }.ToJsonString(Plain);
    }

    /// <summary>POST api/trips/{id}/merge-previous: the trip joins the one that started before it, which then ends where
    /// this one ended and holds both tracks, photos and sums; this one goes. Answers the merged trip.</summary>
    static (int Status, string Answer) MergeTrip(string dir, string id)
    {
        string file = Path.Combine(dir, "api/trips.json");
        if (Read(file) is not JsonArray trips || Find(trips, id) is not JsonObject trip) return (404, """{"message":"turen findes ikke"}""");
        static string Start(JsonObject t) => t["startUtc"]?.ToString() ?? "";
        if (trips.OfType<JsonObject>().Where(t => string.CompareOrdinal(Start(t), Start(trip)) < 0).MaxBy(Start) is not { } into)
            return (409, """{"message":"der er ingen tidligere tur"}""");
        foreach (var k in new[] { "endUtc", "isOpen", "endFuelPercent" }) into[k] = trip[k]?.DeepClone();
        foreach (var k in new[] { "durationSeconds", "distanceNm", "fuelUsedPercent", "photoCount" }) into[k] = ((double?)into[k] ?? 0) + ((double?)trip[k] ?? 0);
        into["notes"] = string.Join("\n", new[] { into["notes"], trip["notes"] }.Select(n => n?.ToString()).Where(n => !string.IsNullOrEmpty(n)));
        string from = Path.Combine(dir, "api/trips", id), to = Path.Combine(dir, "api/trips", into["id"]!.ToString());
        foreach (var part in new[] { "points", "photos" })   // the track, and the photos (with new ids, their images along)
            if (Read($"{from}/{part}.json") is JsonArray items)
            {
                var all = Read($"{to}/{part}.json") as JsonArray ?? new JsonArray();
                foreach (var each in items.Select(n => n!.DeepClone()))
                {
                    if (part == "photos" && each["id"]?.ToString() is { } old)
                    {
                        each["id"] = NewId(all);
                        if (Directory.Exists($"{from}/photos/{old}")) { Directory.CreateDirectory($"{to}/photos"); Directory.Move($"{from}/photos/{old}", $"{to}/photos/{each["id"]}"); }
                    }
                    all.Add(each);
                }
                Directory.CreateDirectory(to);
                Write($"{to}/{part}.json", all);
            }
        trips.Remove(trip);
        Write(file, trips);
        if (Read(to + ".json") is JsonObject own) { Merge(own, into); Write(to + ".json", own); }
        File.Delete(from + ".json");
        if (Directory.Exists(from)) Directory.Delete(from, true);
        return (200, into.ToJsonString(Plain));
    }

    static string? Key(JsonObject item) => item["id"]?.ToString() is { Length: > 0 } id ? id
        : item["instanceKey"] is { } k ? $"{item["sensorType"]}|{k}" : null;

    static JsonNode? Find(JsonArray list, string key) => list.FirstOrDefault(n => n is JsonObject o && (o["id"]?.ToString() == key
        || (o["instanceKey"] is { } k && $"{o["sensorType"]}|{k}" == key)));

    /// <summary>The item of a list whose fields have these values; made and added when <paramref name="add"/>.</summary>
    static JsonObject? Item(JsonNode? list, bool add, params (string Key, string? Value)[] match)
    {
        if (list is not JsonArray items) return null;
        var item = items.OfType<JsonObject>().FirstOrDefault(o => match.All(m => o[m.Key]?.ToString() == m.Value));
        if (item is null && add)
        {
            item = new JsonObject(NodeOptions);
            foreach (var (k, v) in match) item[k] = v;
            items.Add(item);
        }
        return item;
    }

    static JsonObject Child(JsonNode node, string name) => node[name] as JsonObject ?? (JsonObject)(node[name] = new JsonObject(NodeOptions));

    /// <summary>A new id in the style of the list's ids: the next number; else the next number after the same prefix
    /// ("dk-1" → "dk-2"); else a short unique string. An empty list starts at 1.</summary>
    static JsonNode NewId(JsonArray list)
    {
        var ids = list.Select(n => n is JsonObject o ? o["id"] : null).OfType<JsonValue>().Where(v => v.ToString().Length > 0).ToList();
        if (ids.Count == 0 || ids[0].GetValueKind() == JsonValueKind.Number)
            return JsonValue.Create(ids.Select(v => v.TryGetValue(out long l) ? l : 0).DefaultIfEmpty().Max() + 1);
        if (Regex.Match(ids[0].ToString(), @"^(\D*)\d+$") is not { Success: true } m) return JsonValue.Create(Guid.NewGuid().ToString("N")[..8]);
        string prefix = m.Groups[1].Value;
        return JsonValue.Create(prefix + (ids.Select(v => v.ToString()).Where(s => s.StartsWith(prefix) && long.TryParse(s[prefix.Length..], out _))
            .Max(s => long.Parse(s[prefix.Length..])) + 1));
    }

    /// <summary>The change written into the item; a field the box owns keeps its stored value when sent empty.</summary>
    static void Merge(JsonObject item, JsonObject change)
    {
        Keep(item, change);
        foreach (var (k, v) in change.ToList()) { item.Remove(k); item[k] = v?.DeepClone(); }   // in the name as sent
    }

    /// <summary>The fields the box owns that the change sends empty (null, "", false) get their stored values back.</summary>
    static void Keep(JsonObject stored, JsonObject change)
    {
        foreach (var (k, v) in change.ToList())
            if (Owned.Contains(k) && (v is null || v.GetValueKind() == JsonValueKind.False || v.ToString() == "") && stored[k] is { } had)
                change[k] = had.DeepClone();
    }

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
