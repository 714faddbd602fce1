/*
 * Implements the remaining box calls of ApiClient, mostly as thin wrappers. Each builds a relative
 * path, escapes ids and search text with Uri.EscapeDataString, and passes it to GetAsync,
 * SendAsync, PostEmptyAsync or GetBytesAsync. SendAsync and GetBytesAsync return default or null
 * when the base address is missing, the status is not a success or any exception occurs, and they
 * record the reason in LastError; a successful call clears it. A few calls read the raw response
 * themselves because they need more than a typed body: switch confirmation by status code, the
 * autopilot outcome, the GPX file name and the photo upload's message.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Seltabex.Api.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

// Kaldene fra IApiClient, som ingen af de andre stykker havde: status, alarmer/MOB, kontakter,
// navigation og ruteplaner, havnefotos, autopilot, medier, DSC og AIS.
public sealed partial class ApiClient
{
    /// <summary>DI: boksens adresse fra indstillingerne (null = ingen endnu).</summary>
    public ApiClient(ISettingsService settings) : this() => BaseUrl = settings.GetApiBaseUrl();

    /// <summary>
    /// Read-only view of TalerMedSkyen.
    /// </summary>
    public bool TalksToCloud => TalerMedSkyen;

    /// <summary>
    /// Formats with the invariant culture, so 1.5 becomes "1.5" even under a culture that would
    /// write "1,5".
    /// </summary>
    private static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>Bådens "message" fra en fejlkrop, ellers begyndelsen af kroppen.</summary>
    private static string LaesBesked(string body)
    {
        // A null body is treated as empty, and surrounding whitespace is dropped before parsing
        // and before measuring the length.
        body = (body ?? "").Trim();
        // An empty, HTML or plain-text body makes the parse throw a JsonException. It is
        // swallowed, and the raw text is returned instead.
        try
        {
            using var json = JsonDocument.Parse(body);
            // Only a string "message" on an object root is used. A JSON object without one falls
            // through and is returned as raw text starting with '{', which UploadMarinaPhotoAsync
            // checks for.
            if (json.RootElement.ValueKind == JsonValueKind.Object &&
                json.RootElement.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                return msg.GetString() ?? "";
        }
        catch (JsonException) { }
        // Long bodies are cut: a 200-character body returns its first 160 characters plus an
        // ellipsis.
        return body.Length > 160 ? body[..160] + "…" : body;
    }

    /// <summary>Hvad autopiloten svarede: 200 bekræftet, 202 modtaget men ikke bekræftet, 404/501 kan ikke.</summary>
    private static AutopilotOutcome OutcomeOf(HttpResponseMessage response) => response.StatusCode switch
    {
        HttpStatusCode.OK or HttpStatusCode.NoContent => AutopilotOutcome.Confirmed,
        HttpStatusCode.Accepted => AutopilotOutcome.NotConfirmed,
        HttpStatusCode.NotFound or HttpStatusCode.NotImplemented => AutopilotOutcome.NotSupported,
        _ => AutopilotOutcome.Failed,
    };

    /// <summary>Sender et kald med JSON-krop (eller ingen) og læser svaret som T; null ved fejl (LastError).</summary>
    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Without a base address nothing is sent and LastError is left as it was.
        if (_http.BaseAddress is null) return default;
        try
        {
            // The body is serialized by its runtime type, so every property of an anonymous object
            // reaches the JSON.
            using var request = new HttpRequestMessage(method, path)
            {
                Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: JsonOptions),
            };
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // On failure the status is described into LastError. The caller gets default: false
            // for bool, null for reference types.
            if (!response.IsSuccessStatusCode)
            {
                LastError = HttpFailure.Describe(response);
                return default;
            }

            LastError = null;
            // For bool, any success status counts as true and the body is never read.
            if (typeof(T) == typeof(bool)) return (T)(object)true;
            // A 204 response or an explicit zero Content-Length gives default, so an empty success
            // body never reaches the JSON reader. Without a Content-Length header the body is
            // read.
            return response.StatusCode == HttpStatusCode.NoContent || response.Content.Headers.ContentLength == 0L
                ? default
                : await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every exception ends here, cancellation included, so callers see default rather than
            // a thrown exception.
            LastError = HttpFailure.Describe(ex);
            return default;
        }
    }

    /// <summary>
    /// Uses _longRunningHttp and checks that client's base address, not _http's.
    /// </summary>
    private async Task<byte[]?> GetBytesAsync(string path, CancellationToken ct)
    {
        if (_longRunningHttp.BaseAddress is null) return null;
        try
        {
            using var response = await _longRunningHttp.GetAsync(path, ct).ConfigureAwait(false);
            // A successful response clears LastError; a failed one describes it. The bytes are
            // read only on success.
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false) : null;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    // ---- Status og bådens data ------------------------------------------------------

    public Task<List<ShellyDevice>?> GetShellyDevicesAsync(CancellationToken ct = default) =>
        GetAsync<List<ShellyDevice>>("api/shelly/devices", ct);

    /// <summary>
    /// The GET wrappers that follow return whatever GetAsync gives for their path and type.
    /// </summary>
    public Task<List<ModuleStatus>?> GetStatusAsync(CancellationToken ct = default) =>
        GetAsync<List<ModuleStatus>>("api/status", ct);

    /// <summary>
    /// The device id is escaped into the query string, so characters such as '&amp;' or spaces
    /// cannot split it.
    /// </summary>
    public Task<BoatSettings?> GetBoatSettingsAsync(string deviceId, CancellationToken ct = default) =>
        GetAsync<BoatSettings>("api/settings/boat?deviceId=" + Uri.EscapeDataString(deviceId), ct);

    public Task<PositionInfo?> GetPositionAsync(CancellationToken ct = default) =>
        GetAsync<PositionInfo>("api/nmea2000/position", ct);

    public Task<GnssInfo?> GetGnssAsync(CancellationToken ct = default) =>
        GetAsync<GnssInfo>("api/nmea2000/gnss", ct);

    public Task<BusDataSnapshot?> GetBusDataAsync(CancellationToken ct = default) =>
        GetAsync<BusDataSnapshot>("api/nmea2000/bus-data", ct);

    public Task<WifiStatus?> GetWifiStatusAsync(CancellationToken ct = default) =>
        GetAsync<WifiStatus>("api/system/wifi/status", ct);

    // ---- Alarmer og mand over bord -------------------------------------------------------

    public Task<AlarmSettings?> GetAlarmSettingsAsync(CancellationToken ct = default) =>
        GetAsync<AlarmSettings>("api/alarms/settings", ct);

    public Task<List<ActiveAlarm>?> GetActiveAlarmsAsync(CancellationToken ct = default) =>
        GetAsync<List<ActiveAlarm>>("api/alarms/active", ct);

    public Task<ManOverboardEvent?> GetManOverboardAsync(CancellationToken ct = default) =>
        GetAsync<ManOverboardEvent>("api/alarms/mob", ct);

    /// <summary>
    /// Either coordinate may be null and is sent as is; source travels as declaredBy. Returns true
    /// only when the box answers with a success status.
    /// </summary>
    public Task<bool> DeclareManOverboardAsync(double? latitude, double? longitude, string source, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Post, "api/alarms/mob", new { latitude, longitude, declaredBy = source }, ct);

    public Task<bool> ClearManOverboardAsync(CancellationToken ct = default) =>
        PostEmptyAsync("api/alarms/mob/clear", ct);

    // ---- Kontaktknapper og YD-relæer ----------------------------------------------------------

    public Task<List<SwitchButtonInfo>?> GetSwitchButtonsAsync(CancellationToken ct = default) =>
        GetAsync<List<SwitchButtonInfo>>("api/switches/buttons", ct);

    /// <summary>
    /// Returns the list the box sends back after saving. It is null on failure or on an empty
    /// success body.
    /// </summary>
    public Task<List<SwitchButtonInfo>?> SaveSwitchButtonsAsync(IReadOnlyList<SwitchButtonInfo> buttons, CancellationToken ct = default) =>
        SendAsync<List<SwitchButtonInfo>>(HttpMethod.Put, "api/switches/buttons", buttons, ct);

    /// <summary>null = udført; ConfirmRequired (409) = knappen vil have et ja først; Failed ellers.</summary>
    public async Task<SwitchButtonSetResult?> SetSwitchButtonAsync(string id, bool on, bool confirm = false, CancellationToken ct = default)
    {
        // Example path: id "a b", on true and confirm true give
        // "api/switches/buttons/a%20b/on?confirm=true". The request has no body.
        try
        {
            using var response = await _http.PostAsync(
                $"api/switches/buttons/{Uri.EscapeDataString(id)}/{(on ? "on" : "off")}{(confirm ? "?confirm=true" : "")}", null, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            // Null means done. A 409 means the button wants confirmation, and the caller can
            // repeat the call with confirm set. Any other failure, or an exception, is Failed.
            // LastError is set for the 409 as well.
            return response.IsSuccessStatusCode ? null
                : response.StatusCode == HttpStatusCode.Conflict ? SwitchButtonSetResult.ConfirmRequired
                : SwitchButtonSetResult.Failed;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return SwitchButtonSetResult.Failed;
        }
    }

    public Task<List<YdSwitchDeviceInfo>?> GetYdSwitchDevicesAsync(CancellationToken ct = default) =>
        GetAsync<List<YdSwitchDeviceInfo>>("api/switches/yd", ct);

    /// <summary>
    /// Returns null without a base address, so "not connected" is distinct from false for a
    /// rejected request. The source goes in the path and the bank in the body.
    /// </summary>
    public async Task<bool?> SetYdSwitchBankAsync(int source, int bank, CancellationToken ct = default) =>
        _http.BaseAddress is null ? null : await SendAsync<bool>(HttpMethod.Post, $"api/switches/yd/{source}/bank", new { bank }, ct).ConfigureAwait(false);

    // ---- Navigation, ruteplaner og autopilot ----------------------------------------------------

    private sealed record AltNavState(bool Active);

    /// <summary>
    /// Null when the request fails or the box returns no body; otherwise the box's Active flag.
    /// </summary>
    public async Task<bool?> GetAltNavActiveAsync(CancellationToken ct = default) =>
        (await GetAsync<AltNavState>("api/nmea2000/alt-nav", ct).ConfigureAwait(false))?.Active;

    /// <summary>
    /// The wanted state travels as { on }. True only on a success status.
    /// </summary>
    public Task<bool> SetAltNavAsync(bool on, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Post, "api/nmea2000/alt-nav", new { on }, ct);

    public Task<RouteNavigationStatus?> GetNavigationAsync(CancellationToken ct = default) =>
        GetAsync<RouteNavigationStatus>("api/navigation", ct);

    /// <summary>
    /// The route id goes in the body, and the box answers with the navigation status that results.
    /// </summary>
    public Task<RouteNavigationStatus?> StartNavigationAsync(string routeId, CancellationToken ct = default) =>
        SendAsync<RouteNavigationStatus>(HttpMethod.Post, "api/navigation/start", new { routeId }, ct);

    public Task<bool> StopNavigationAsync(CancellationToken ct = default) =>
        PostEmptyAsync("api/navigation/stop", ct);

    /// <summary>
    /// The index is sent unchanged. The returned status reflects the box's choice of waypoint.
    /// </summary>
    public Task<RouteNavigationStatus?> SetNextWaypointAsync(int index, CancellationToken ct = default) =>
        SendAsync<RouteNavigationStatus>(HttpMethod.Post, "api/navigation/next-waypoint", new { index }, ct);

    /// <summary>
    /// Returns the route-autopilot status the box reports after the switch.
    /// </summary>
    public Task<RouteAutopilotStatus?> SetRouteAutopilotAsync(bool enabled, CancellationToken ct = default) =>
        SendAsync<RouteAutopilotStatus>(HttpMethod.Post, "api/navigation/autopilot", new { enabled }, ct);

    /// <summary>Drejer kursen et antal grader; LastAutopilotOutcome fortæller, hvad autopiloten svarede.</summary>
    public async Task<bool> AdjustAutopilotAsync(int degrees, CancellationToken ct = default)
    {
        // Posts { adjust = degrees } with JsonOptions directly rather than through SendAsync,
        // because the status code itself is needed.
        try
        {
            using var response = await _http.PostAsJsonAsync("api/nmea2000/autopilot/command", new { adjust = degrees }, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            // The outcome is recorded even on failure, so callers can tell 404/501 NotSupported
            // from other errors. The method returns true for 200, 202 and 204 alike, and only
            // LastAutopilotOutcome separates a confirmed 200 from an unconfirmed 202.
            LastAutopilotOutcome = OutcomeOf(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            // A thrown request counts as Failed, with the exception described in LastError.
            LastAutopilotOutcome = AutopilotOutcome.Failed;
            return false;
        }
    }

    public Task<List<PlannedRoute>?> GetRoutePlansAsync(CancellationToken ct = default) =>
        GetAsync<List<PlannedRoute>>("api/routes", ct);

    /// <summary>
    /// The optional cruising speed is sent alongside the name and waypoints in one body.
    /// </summary>
    public Task<PlannedRoute?> CreateRoutePlanAsync(string name, List<RouteWaypoint> waypoints, double? speedKnots = null, CancellationToken ct = default) =>
        SendAsync<PlannedRoute>(HttpMethod.Post, "api/routes", new { name, waypoints, speedKnots }, ct);

    /// <summary>
    /// The optional departure time and queue flag ride in the same body as the name, waypoints and
    /// speed.
    /// </summary>
    public Task<PlannedRoute?> UpdateRoutePlanAsync(string id, string name, List<RouteWaypoint> waypoints, double? speedKnots = null,
        CancellationToken ct = default, DateTime? departureUtc = null, bool? queued = null) =>
        SendAsync<PlannedRoute>(HttpMethod.Put, "api/routes/" + Uri.EscapeDataString(id),
            new { name, waypoints, speedKnots, departureUtc, queued }, ct);

    /// <summary>
    /// Goes through SendAsync&lt;bool&gt; with no body, so any success status yields true and a
    /// failure yields false.
    /// </summary>
    public Task<bool> DeleteRoutePlanAsync(string id, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Delete, "api/routes/" + Uri.EscapeDataString(id), null, ct);

    /// <summary>Ruten som GPX-fil og filnavnet, boksen foreslår.</summary>
    public async Task<(byte[] Data, string FileName)?> DownloadRoutePlanGpxAsync(string id, CancellationToken ct = default)
    {
        // Without a base address, returns null before any request is made.
        if (_http.BaseAddress is null) return null;
        try
        {
            using var response = await _http.GetAsync($"api/routes/{Uri.EscapeDataString(id)}/gpx", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastError = HttpFailure.Describe(response);
                return null;
            }

            LastError = null;
            // The header's file name may be quoted, so the quotes are trimmed: "\"x.gpx\"" becomes
            // x.gpx. A missing or blank name falls back to "rute.gpx".
            var name = response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
            return (await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false),
                string.IsNullOrWhiteSpace(name) ? "rute.gpx" : name);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    // ---- Havne: fotos og apoteker -----------------------------------------------------------------

    public Task<byte[]?> GetMarinaPhotoAsync(string marinaId, CancellationToken ct = default) =>
        GetBytesAsync($"api/marinas/{Uri.EscapeDataString(marinaId)}/photo", ct);

    /// <summary>
    /// The gallery photo id goes in the path, and the bytes come from GetBytesAsync on the
    /// long-running client.
    /// </summary>
    public Task<byte[]?> GetMarinaGalleryImageAsync(int photoId, CancellationToken ct = default) =>
        GetBytesAsync($"api/marinas/gallery/{photoId}", ct);

    /// <summary>Sender et foto til havnen; Besked er bådens tak eller grunden til afvisningen.</summary>
    public async Task<(bool Ok, string? Besked)> UploadMarinaPhotoAsync(string marinaId, Stream indhold, string contentType,
        string? caption, CancellationToken ct = default)
    {
        try
        {
            // Disposing the form also disposes its parts, so the StreamContent and the caller's
            // stream end with it.
            using var form = new MultipartFormDataContent();
            var billede = new StreamContent(indhold);
            billede.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The file part is always named "foto.jpg", whatever contentType says.
            form.Add(billede, "file", "foto.jpg");
            // A caption part is added only when the caption has visible text.
            if (!string.IsNullOrWhiteSpace(caption)) form.Add(new StringContent(caption), "caption");

            // Sent through _longRunningHttp, like the other photo transfers.
            using var response = await _longRunningHttp.PostAsync($"api/marinas/{Uri.EscapeDataString(marinaId)}/photos", form, ct).ConfigureAwait(false);
            // The body is read on both success and failure, because it carries either the box's
            // thanks or its reason.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var besked = LaesBesked(body);
            // On failure, LastError becomes the message followed by the numeric status, such as
            // "reason (413)".
            LastError = response.IsSuccessStatusCode ? null : $"{besked} ({(int)response.StatusCode})";
            // On success, a plain-text or "message" reply is returned. A JSON object without a
            // string message starts with '{' and gives null. On failure, the LastError text is
            // returned.
            return (response.IsSuccessStatusCode, response.IsSuccessStatusCode ? (besked.StartsWith('{') ? null : besked) : LastError);
        }
        catch (Exception ex)
        {
            // Exceptions, cancellation included, give false together with the described error.
            LastError = HttpFailure.Describe(ex);
            return (false, LastError);
        }
    }

    // ---- Medier -------------------------------------------------------------------------------

    public Task<List<MediaPlayerStatus>?> GetMediaPlayersAsync(CancellationToken ct = default) =>
        GetAsync<List<MediaPlayerStatus>>("api/media", ct);

    /// <summary>
    /// The source goes in the path. The action, optional value and optional zone go in the body.
    /// </summary>
    public Task<bool> SendMediaCommandAsync(int source, string action, int? value = null, int? zone = null, CancellationToken ct = default) =>
        SendAsync<bool>(HttpMethod.Post, $"api/media/{source}/command", new { action, value, zone }, ct);

    // ---- DSC -----------------------------------------------------------------------------------

    public Task<List<DscDistressCall>?> GetDscCallsAsync(CancellationToken ct = default) =>
        GetAsync<List<DscDistressCall>>("api/dsc", ct);

    /// <summary>
    /// Dismisses by MMSI in the path; DismissDscCallAsync below dismisses one call by its escaped
    /// id.
    /// </summary>
    public Task<bool> DismissDscAsync(long mmsi, CancellationToken ct = default) =>
        PostEmptyAsync($"api/dsc/{mmsi}/dismiss", ct);

    public Task<bool> DismissDscCallAsync(string id, CancellationToken ct = default) =>
        PostEmptyAsync($"api/dsc/calls/{Uri.EscapeDataString(id)}/dismiss", ct);

    // ---- AIS -----------------------------------------------------------------------------------

    public Task<List<AisTarget>?> GetNearbyAisTargetsAsync(CancellationToken ct = default) =>
        GetAsync<List<AisTarget>>("api/ais/nearby", ct);

    /// <summary>
    /// The search text is escaped; take defaults to 25 and is passed in the query.
    /// </summary>
    public Task<AisVesselSearchResponse?> SearchAisVesselsAsync(string search, int take = 25, CancellationToken ct = default) =>
        GetAsync<AisVesselSearchResponse>($"api/ais/vessels?search={Uri.EscapeDataString(search)}&take={take}", ct);

    /// <summary>
    /// Fetches the latest track points, take defaulting to 500, with no time window.
    /// </summary>
    public Task<AisTrackResponse?> GetAisTrackAsync(long mmsi, int take = 500, CancellationToken ct = default) =>
        GetAsync<AisTrackResponse>($"api/ais/vessels/{mmsi}/track?take={take}", ct);

    /// <summary>
    /// Both ends are converted to UTC and written in the round-trip "O" format, then escaped so
    /// their colons and plus signs survive the query.
    /// </summary>
    public Task<AisTrackResponse?> GetAisTrackAsync(long mmsi, DateTime fromUtc, DateTime toUtc, int take = 2000, CancellationToken ct = default) =>
        GetAsync<AisTrackResponse>($"api/ais/vessels/{mmsi}/track?from={Uri.EscapeDataString(fromUtc.ToUniversalTime().ToString("O"))}" +
                                   $"&to={Uri.EscapeDataString(toUtc.ToUniversalTime().ToString("O"))}&take={take}", ct);

    /// <summary>
    /// Passage list for one MMSI, with take defaulting to 100.
    /// </summary>
    public Task<AisPassageListResponse?> GetAisPassagesAsync(long mmsi, int take = 100, CancellationToken ct = default) =>
        GetAsync<AisPassageListResponse>($"api/ais/vessels/{mmsi}/passages?take={take}", ct);
}
