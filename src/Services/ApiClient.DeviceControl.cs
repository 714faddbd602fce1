/*
 * Wraps device control, settings, automation, chart, update and route-weather endpoints as typed
 * calls over two HttpClient instances: _http for most requests, and _longRunningHttp for license
 * reset, diagnostics, charts, update install and the route-weather test. Most methods follow one
 * shape: they send the request, record the outcome in the shared LastError property (null on
 * success, a HttpFailure description otherwise), and return true/false or a deserialized body,
 * with caught exceptions turned into false or null instead of being thrown. When TalerMedSkyen is
 * set, boat and alarm settings go to POST .../save routes, and the route-weather test and Wi-Fi
 * switch go through ViaBaadenAsync. Because LastError is shared, read it right after the call it
 * should describe.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

public sealed partial class ApiClient : IApiClient
{
    // Sender et tomt kald over den langsomme forbindelse og læser status-svaret. Et mislykket
    // kald giver null, og grunden ligger i LastError.
    private async Task<MapDataUpdateStatus?> PostForStatusAsync(string path, CancellationToken ct)
    {
        // LastError is cleared before the body is read, so a body that fails to parse still
        // reaches the catch, which sets LastError again and returns null.
        try
        {
            var response = await _longRunningHttp.PostAsync(path, null, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastError = Seltabex.Api.Core.HttpFailure.Describe(response);
                return null;
            }
            LastError = null;
            return await response.Content.ReadFromJsonAsync<MapDataUpdateStatus>(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return null;
        }
    }

    // Sender en kommando til køen for fjern-funktion.
    public async Task<bool> QueueShellyCommandAsync(string deviceName, int componentId, string kind,
        bool? on, double? brightnessPercent, CancellationToken ct = default)
    {
        try
        {
            // The property names of the anonymous object become the JSON field names, shaped by
            // JsonOptions. on and brightnessPercent may each be null, so the same call can carry
            // only a state, only a level, or both.
            var content = JsonContent.Create(new
            {
                deviceName,
                componentId,
                kind,
                on,
                brightnessPercent
            }, options: JsonOptions);
            // Unlike the SetShelly methods, which put the device in the URL, this posts everything
            // to one queue endpoint and reports only whether the server answered with a success
            // status.
            var response = await _http.PostAsync("api/shelly/command", content, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return false;
        }
    }

    // Alle ventende kommandoer for bådens Shelly-enheder på én gang.
    public Task<ShellyPendingCommands?> GetPendingShellyCommandsAsync(CancellationToken ct = default) =>
        GetAsync<ShellyPendingCommands>("api/shelly/pending", ct);

    /// <summary>
    /// Puts the whole request into the URL and sends no body. deviceName is escaped so that spaces
    /// or slashes stay inside one path segment: "Deck light", id 2, on and confirm true give
    /// api/shelly/devices/Deck%20light/switch/2/on?confirm=true, and with confirm false the query
    /// is left off.
    /// </summary>
    public async Task<bool> SetShellySwitchAsync(string deviceName, int id, bool on, CancellationToken ct = default, bool confirm = false)
    {
        try
        {
            var response = await _http.PostAsync($"api/shelly/devices/{Uri.EscapeDataString(deviceName)}/switch/{id}/{(on ? "on" : "off")}{(confirm ? "?confirm=true" : "")}", null, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) { LastError = Seltabex.Api.Core.HttpFailure.Describe(ex); return false; }
    }

    /// <summary>
    /// Sends on and brightnessPercent as a JSON body to the light component. For example, on null
    /// with 40 sends a body whose on field is null and whose brightnessPercent is 40; how the null
    /// is written is up to JsonOptions.
    /// </summary>
    public async Task<bool> SetShellyLightAsync(string deviceName, int id, bool? on, double? brightnessPercent, CancellationToken ct = default)
    {
        try
        {
            var content = JsonContent.Create(new { on, brightnessPercent }, options: JsonOptions);
            var response = await _http.PostAsync($"api/shelly/devices/{Uri.EscapeDataString(deviceName)}/light/{id}", content, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) { LastError = Seltabex.Api.Core.HttpFailure.Describe(ex); return false; }
    }

    /// <summary>
    /// Uses PUT to the component's auto-off route with hours wrapped in an object, so a null hours
    /// still sends a body.
    /// </summary>
    public async Task<bool> SetShellyAutoOffAsync(string deviceName, int componentId, int? hours, CancellationToken ct = default)
    {
        try
        {
            var response = await _http.PutAsJsonAsync($"api/shelly/devices/{Uri.EscapeDataString(deviceName)}/switch/{componentId}/auto-off", new { hours }, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) { LastError = Seltabex.Api.Core.HttpFailure.Describe(ex); return false; }
    }

    /// <summary>
    /// name may be null and is still sent wrapped in an object. The device name is escaped into the
    /// path, and the component id is written as a plain integer.
    /// </summary>
    public async Task<bool> SetShellyComponentNameAsync(string deviceName, int componentId, string? name, CancellationToken ct = default)
    {
        try
        {
            var response = await _http.PutAsJsonAsync($"api/shelly/devices/{Uri.EscapeDataString(deviceName)}/components/{componentId}/displayname", new { name }, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) { LastError = Seltabex.Api.Core.HttpFailure.Describe(ex); return false; }
    }

    /// <summary>
    /// These read-only lookups delegate to GetAsync, so their error handling is whatever that
    /// helper does.
    /// </summary>
    public Task<ShellyProvisioningWifi?> GetShellyProvisioningWifiAsync(CancellationToken ct = default) =>
        GetAsync<ShellyProvisioningWifi>("api/shelly/provisioning/wifi", ct);

    /// <summary>
    /// ssid is escaped into the query string, so an &amp; or a space in a network name can't split
    /// it into extra parameters.
    /// </summary>
    public Task<ShellyMoveCheck?> CheckShellyMoveAsync(string ssid, CancellationToken ct = default) =>
        GetAsync<ShellyMoveCheck>("api/shelly/provisioning/move-check?ssid=" + Uri.EscapeDataString(ssid), ct);

    /// <summary>
    /// Reads the rollout body only on a success status. On failure nothing is parsed and LastError
    /// carries the reason. The password travels in the JSON body, not in the URL.
    /// </summary>
    public async Task<ShellyWifiRollout?> AddShellyWifiAsync(string ssid, string password, CancellationToken ct = default)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("api/shelly/provisioning/additional-wifi", new { ssid, password }, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<ShellyWifiRollout>(JsonOptions, ct).ConfigureAwait(false)
                : null;
        }
        catch (Exception ex) { LastError = Seltabex.Api.Core.HttpFailure.Describe(ex); return null; }
    }

    /// <summary>
    /// Posts a deviceId and name pair. true only means the server returned a success status.
    /// </summary>
    public async Task<bool> RememberShellyNameAsync(string deviceId, string name, CancellationToken ct = default)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("api/shelly/provisioning/names", new { deviceId, name }, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) { LastError = Seltabex.Api.Core.HttpFailure.Describe(ex); return false; }
    }

    public async Task<bool> SetBoatSettingsAsync(BoatSettings settings, string deviceId, CancellationToken ct = default)
    {
        try
        {
            // TalerMedSkyen picks the route. When it is set, the settings go by POST to
            // api/settings/boat/save and deviceId is not sent at all; otherwise they go by PUT
            // with deviceId escaped into the query string.
            var response = TalerMedSkyen
                ? await _http.PostAsJsonAsync("api/settings/boat/save", settings, JsonOptions, ct).ConfigureAwait(false)
                : await _http.PutAsJsonAsync("api/settings/boat?deviceId=" + Uri.EscapeDataString(deviceId), settings, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return false;
        }
    }

    // Returnerer serverens gemte tilstand når lagringen lykkedes. Kan svaret ikke læses,
    // gives de sendte indstillinger tilbage.
    public async Task<AlarmSettings?> SetAlarmSettingsAsync(AlarmSettings settings, CancellationToken ct = default)
    {
        try
        {
            var response = TalerMedSkyen
                ? await _http.PostAsJsonAsync("api/alarms/settings/save", settings, JsonOptions, ct).ConfigureAwait(false)
                : await _http.PutAsJsonAsync("api/alarms/settings", settings, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            // A failed status returns null, so callers can tell "not saved" apart from "saved but
            // the reply was unreadable", which returns the sent settings.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            // The inner try stops a body that fails to parse from reaching the outer catch. That
            // catch would overwrite the cleared LastError and return null even though the server
            // accepted the save. A JSON null body also falls back to settings.
            try
            {
                return await response.Content.ReadFromJsonAsync<AlarmSettings>(JsonOptions, ct).ConfigureAwait(false) ?? settings;
            }
            catch (Exception)
            {
                return settings;
            }
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return null;
        }
    }

    public async Task<bool> SetMarinaFavoriteAsync(string marinaId, bool favorite, CancellationToken ct = default)
    {
        try
        {
            // marinaId is escaped into the path and the flag goes in the body, so the same call
            // both sets and clears a favorite.
            var response = await _http.PostAsJsonAsync(
                    "api/marinas/" + Uri.EscapeDataString(marinaId) + "/favorite", new { favorite }, JsonOptions, ct)
                .ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return false;
        }
    }

    public Task<AutomationSettings?> GetAutomationsAsync(CancellationToken ct = default) =>
        GetAsync<AutomationSettings>("api/automations", ct);

    /// <summary>
    /// Follows the same pattern as SetAlarmSettingsAsync, but always uses one route whatever
    /// TalerMedSkyen is: null on a failed status, the server's copy on success, and the sent
    /// settings when the reply is null or can't be parsed.
    /// </summary>
    public async Task<AutomationSettings?> SaveAutomationsAsync(AutomationSettings settings, CancellationToken ct = default)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("api/automations/save", settings, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            try
            {
                return await response.Content.ReadFromJsonAsync<AutomationSettings>(JsonOptions, ct).ConfigureAwait(false) ?? settings;
            }
            catch (Exception)
            {
                return settings;
            }
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return null;
        }
    }

    public Task<List<AutomationLogEntry>?> GetAutomationLogAsync(CancellationToken ct = default) =>
        GetAsync<List<AutomationLogEntry>>("api/automations/log", ct);

    /// <summary>
    /// Scene and flow ids are escaped into the path. Both runs share PostEmptyAsync and send no
    /// body.
    /// </summary>
    public Task<bool> RunSceneAsync(string id, CancellationToken ct = default) =>
        PostEmptyAsync("api/automations/scenes/" + Uri.EscapeDataString(id) + "/run", ct);

    public Task<bool> RunFlowAsync(string id, CancellationToken ct = default) =>
        PostEmptyAsync("api/automations/flows/" + Uri.EscapeDataString(id) + "/run", ct);

    /// <summary>
    /// Shared helper for body-less POSTs on _http: true on a success status, false on a failure
    /// status or a caught exception, with LastError set to match.
    /// </summary>
    private async Task<bool> PostEmptyAsync(string path, CancellationToken ct)
    {
        try
        {
            var response = await _http.PostAsync(path, null, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return false;
        }
    }

    public async Task<bool> RescanNmea2000Async(CancellationToken ct = default)
    {
        try
        {
            // Posts with no body. The result only says whether the rescan request got a success
            // status.
            var response = await _http.PostAsync("api/nmea2000/rescan", null, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return false;
        }
    }

    public async Task<bool> ResetLicenseAsync(CancellationToken ct = default)
    {
        try
        {
            // Uses _longRunningHttp, as the chart, update, diagnostics and route-weather test
            // calls do.
            var response = await _longRunningHttp.PostAsync("api/license/reset", null, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return false;
        }
    }

    public Task<BoatDataSyncStatus?> GetBoatDataSyncStatusAsync(CancellationToken ct = default) =>
        GetAsync<BoatDataSyncStatus>("api/boatdata/status", ct);

    public async Task<DiagnosticsSendResult?> SendDiagnosticsReportAsync(string boatName, string? appLog = null, CancellationToken ct = default)
    {
        // Without a base address on _longRunningHttp, the method returns null at once and leaves
        // LastError as it was.
        if (_longRunningHttp.BaseAddress is null) return null;
        try
        {
            var response = await _longRunningHttp
                .PostAsJsonAsync("api/diagnostics/send-report?boatName=" + Uri.EscapeDataString(boatName), new { appLog }, JsonOptions, ct)
                .ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            // The body is read whatever the status, so a failure reply that carries a
            // DiagnosticsSendResult still reaches the caller. A body that is not valid JSON ends
            // in the catch and gives null.
            return await response.Content.ReadFromJsonAsync<DiagnosticsSendResult>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return null;
        }
    }

    public Task<AvailableUpdatesResult?> GetAvailableUpdatesAsync(CancellationToken ct = default) =>
        GetAsync<AvailableUpdatesResult>("api/system/available-updates", ct);

    public Task<OfficialChartsStatus?> GetOfficialChartsAsync(CancellationToken ct = default) =>
        GetAsync<OfficialChartsStatus>("api/charts", ct);

    public async Task<OfficialChartCheckoutResult?> CheckoutOfficialChartsAsync(string country, string language, CancellationToken ct = default)

    {
        try
        {
            // Posts done = true together with the language. country is escaped into the path.
            var response = await _longRunningHttp.PostAsJsonAsync("api/charts/" + Uri.EscapeDataString(country) + "/checkout", new { done = true, language }, JsonOptions, ct)
                .ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);

            // Reads the raw text first because success and failure bodies have different shapes.
            // An empty or whitespace body returns null, and for a failed status LastError already
            // describes it.
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // A success reply is an envelope whose Result holds the outcome, while a failure reply
            // is the OfficialChartCheckoutResult itself. This way the caller gets the server's
            // failure details instead of just null.
            return response.IsSuccessStatusCode
                ? JsonSerializer.Deserialize<OfficialChartCheckoutResponse>(json, JsonOptions)?.Result
                : JsonSerializer.Deserialize<OfficialChartCheckoutResult>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return null;
        }
    }

    public async Task<OfficialChartsSyncResponse?> SyncOfficialChartsAsync(CancellationToken ct = default)
    {
        try
        {
            var response = await _longRunningHttp.PostAsync("api/charts/sync", null, ct).ConfigureAwait(false);
            // Returns null on a failure status without changing LastError; here only exceptions
            // update it.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<OfficialChartsSyncResponse>(JsonOptions, ct).ConfigureAwait(false) : null;
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return null;
        }
    }

    public async Task<bool?> GetDeviceInternetAsync(CancellationToken ct = default)
    {
        // Returns true or false from the server's Online value, and null when GetAsync returns no
        // status.
        var status = await GetAsync<DeviceInternetStatus>("api/system/internet", ct).ConfigureAwait(false);
        return status?.Online;
    }

    public async Task<bool> RebootDeviceAsync(CancellationToken ct = default)
    {
        try
        {
            // Sent on _http with no body. true only means the reboot request got a success status.
            var response = await _http.PostAsync("api/system/reboot", null, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return false;
        }
    }

    public async Task<string?> GetDeviceVersionAsync(CancellationToken ct = default)
    {
        // Gives null when GetAsync returns nothing, otherwise the server's Version exactly as
        // sent.
        var info = await GetAsync<DeviceVersionInfo>("api/system/version", ct).ConfigureAwait(false);
        return info?.Version;
    }

    public async Task<UpdateInstallResult?> InstallUpdateAsync(string version, CancellationToken ct = default)
    {
        // Returns null without touching LastError when _longRunningHttp has no base address.
        if (_longRunningHttp.BaseAddress is null) return null;
        try
        {
            var response = await _longRunningHttp.PostAsync("api/system/pull-update?version=" + Uri.EscapeDataString(version), null, ct).ConfigureAwait(false);
            // The status code is not checked. The body is parsed as an UpdateInstallResult in
            // every case, so a failure reply that carries such a body reaches the caller. An
            // unparseable body goes to the last catch.
            return await response.Content.ReadFromJsonAsync<UpdateInstallResult>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            // A timeout or a cancellation of ct surfaces as TaskCanceledException. It becomes a
            // failed result with the text looked up under Api_InstallNoAnswer rather than null,
            // and LastError is left unchanged.
            return new UpdateInstallResult { Success = false, Message = Core.Strings.Get("Api_InstallNoAnswer") };
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return null;
        }
    }

    public async Task<BoatDataSyncStatus?> TriggerBoatDataSyncAsync(CancellationToken ct = default)
    {
        // Returns null without sending anything when _http has no base address. It also returns
        // null on a failure status without changing LastError; on success the reply is parsed as
        // the resulting sync status.
        if (_http.BaseAddress is null) return null;
        try
        {
            var response = await _http.PostAsync("api/boatdata/upload-now", null, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<BoatDataSyncStatus>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return null;
        }
    }

    /// <summary>
    /// days goes into the query as a plain integer; the default gives api/alarms/history?days=30.
    /// </summary>
    public Task<List<AlarmHistoryItem>?> GetAlarmHistoryAsync(int days = 30, CancellationToken ct = default)
        => GetAsync<List<AlarmHistoryItem>>($"api/alarms/history?days={days}", ct);

    public async Task<bool> DismissAlarmAsync(string key, CancellationToken ct = default)
    {
        try
        {
            // The alarm key goes in a JSON body rather than the path, so it needs no escaping.
            var response = await _http.PostAsJsonAsync("api/alarms/dismiss", new { key }, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return false;
        }
    }

    public async Task<RouteForecast?> GetRouteForecastAsync(IReadOnlyList<RouteWaypoint> waypoints, DateTime departureUtc, double? speedKnots, CancellationToken ct = default)
    {
        // LastError is cleared up front. After a null return it is therefore non-null only when an
        // exception was caught, since a missing base address, a failure status and 204 all leave
        // it null.
        LastError = null;
        if (_http.BaseAddress is null) return null;
        try
        {
            using var response = await _http.PostAsJsonAsync("api/route-weather/forecast", new
            {
                waypoints = waypoints.Select(w => new { latitude = w.Latitude, longitude = w.Longitude }),
                departureUtc = DateTime.SpecifyKind(departureUtc, DateTimeKind.Utc),
                speedKnots,
                clientUtcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(departureUtc).TotalMinutes
            }, JsonOptions, ct).ConfigureAwait(false);
            // 204 counts as a success status, so it is checked on its own. Parsing its empty body
            // would throw and land in the catch with LastError set.
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent || !response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<RouteForecast>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return null;
        }
    }

    public async Task<RouteWeatherWarning?> GetRouteWeatherWarningAsync(CancellationToken ct = default)
    {
        if (_http.BaseAddress is null) return null;
        try
        {
            // Same 204 handling as the forecast, but LastError is not cleared first, so a null
            // return without an exception keeps whatever value it had. using disposes the response
            // after the body is read.
            using var response = await _http.GetAsync("api/route-weather/warning", ct).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent || !response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<RouteWeatherWarning>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return null;
        }
    }

    public async Task<bool> TestRouteWeatherAsync(CancellationToken ct = default)
    {
        try
        {
            // frist is linked to the caller's token and adds a 90-second cap, so either one
            // cancels the request.
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(ct);
            frist.CancelAfter(TimeSpan.FromSeconds(90));
            HttpResponseMessage? response = null;
            try
            {
                // With TalerMedSkyen set, the post goes through ViaBaadenAsync with an 85-second
                // value, five seconds under the cap, and may come back null. Otherwise it goes
                // straight to _longRunningHttp under frist.Token.
                response = TalerMedSkyen
                    ? await ViaBaadenAsync(c => _longRunningHttp.PostAsync("api/route-weather/test", null, c),
                        TimeSpan.FromSeconds(85), frist.Token).ConfigureAwait(false)
                    : await _longRunningHttp.PostAsync("api/route-weather/test", null, frist.Token).ConfigureAwait(false);
                // A null response returns false without changing LastError.
                if (response == null) return false;
                LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
                return response.IsSuccessStatusCode;
            }
            finally
            {
                // The response is disposed on every path out of the inner try, including the early
                // returns. A cancellation is caught below and becomes false.
                response?.Dispose();
            }
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return false;
        }
    }

    public async Task<bool> AnswerRouteWeatherAsync(string id, bool accepted, CancellationToken ct = default)
    {
        try
        {
            // The answer id is escaped into the path and the accepted flag goes in the body.
            var response = await _http.PostAsJsonAsync("api/route-weather/warning/" + Uri.EscapeDataString(id) + "/answer", new { accepted }, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = Seltabex.Api.Core.HttpFailure.Describe(ex);
            return false;
        }
    }

    public async Task<bool> SetGeofenceToCurrentPositionAsync(CancellationToken ct = default)
    {
        try
        {
            // Body-less post on _http; true only reports a success status.
            var response = await _http.PostAsync("api/alarms/geofence/use-current-position", null, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : Seltabex.Api.Core.HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) { LastError = Seltabex.Api.Core.HttpFailure.Describe(ex); return false; }
    }

    public async Task<WifiSwitchResult?> SwitchWifiAsync(string ssid, string password, string token, CancellationToken ct = default)
    {
        try
        {
            // The same JSON body with ssid, password and token is sent either way. With
            // TalerMedSkyen set it goes through ViaBaadenAsync with a three-minute value, and only
            // that path can yield a null response, which using accepts.
            using var response = TalerMedSkyen
                ? await ViaBaadenAsync(c => _http.PostAsJsonAsync("api/system/wifi/switch", new { ssid, password, token }, JsonOptions, c),
                                       TimeSpan.FromMinutes(3), ct).ConfigureAwait(false)
                : await _http.PostAsJsonAsync("api/system/wifi/switch", new { ssid, password, token }, JsonOptions, ct).ConfigureAwait(false);
            // Null covers both a missing response and a failure status, and neither one updates
            // LastError; only a caught exception does.
            if (response == null || !response.IsSuccessStatusCode) return null;
            // The body is read before using disposes the response at the end of the method.
            return await response.Content.ReadFromJsonAsync<WifiSwitchResult>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { LastError = Seltabex.Api.Core.HttpFailure.Describe(ex); return null; }
    }
}
