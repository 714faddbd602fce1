/*
 * Wraps the backend's HTTP endpoints for cellular and NMEA 2000 status, uplink and simulation
 * settings, licence links, weather, marinas, place search, automatic routing, route checks, setup
 * download and map-data updates, and turns each reply into a typed result. Most methods build a
 * relative URL, format coordinates with the invariant culture, send through either _http or
 * _longRunningHttp, and deserialize the JSON body with the shared JsonOptions. Most failures are
 * caught and come back as null or default, and many methods record a description in the shared
 * LastError property. Because later calls overwrite or clear LastError, a caller should read it
 * right after a null result. ViaBaadenAsync adds a polling loop for requests answered with 202,
 * and GetAllMarinasAsync pages through the full marina list with retries.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Seltabex.Api.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// Klient-side implementering af <see cref="IApiClient"/> – taler med SELTABEX-API.
/// </summary>
public sealed partial class ApiClient : IApiClient
{
    /// <summary>
    /// Sender et kald og venter, så længe serveren svarer 202 (Accepted), til svaret
    /// er klart – dog højst <paramref name="max"/>.
    ///
    /// RUT'en har ikke alt selv: noget ligger i skyen, og den henter det ind, når den
    /// bliver spurgt. Imens svarer den 202, og vi spørger igen med korte pauser.
    /// </summary>
    private async Task<HttpResponseMessage> ViaBaadenAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> send, TimeSpan max,
        CancellationToken ct)
    {
        // Vi giver først op, når fristen er nået.
        DateTime frist = DateTime.UtcNow + max;
        // The loop ends on the first answer that is not 202, or when the deadline has passed. With
        // max at 10 seconds and quick replies, sends go out at about 0, 2, 4, 6, 8 and 10 seconds,
        // and the sixth 202 finds the deadline reached. With max at zero, only one send is made.
        while (true)
        {
            // The delegate gets the token so that every repeat can be cancelled the same way. It
            // has to build a new request on each call, because an HttpRequestMessage cannot be
            // sent twice.
            HttpResponseMessage svar = await send(ct).ConfigureAwait(false);
            // Any status other than 202, error statuses included, goes straight back to the
            // caller, who then owns and disposes the response.
            if (svar.StatusCode != System.Net.HttpStatusCode.Accepted) return svar;
            // The 202 response is disposed before the pause so its connection is released before
            // the next send.
            svar.Dispose();
            if (DateTime.UtcNow >= frist)
            {
                // Stadig ikke klar, da fristen udløb.
                LastError = "SELTABEX har ikke hentet kaldet fra skyen endnu";
                // This null means "not ready in time" rather than an error reply, and LastError
                // carries the reason.
                return null;
            }
            // The pause is a fixed two seconds. Cancelling ct during it throws
            // OperationCanceledException out of this method.
            await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Adds status and JSON handling on top of ViaBaadenAsync. A deadline timeout, a non-success
    /// status and any exception all collapse into default(T), and LastError says which one
    /// happened.
    /// </summary>
    private async Task<T> GetViaBaadenAsync<T>(string path, TimeSpan max,
        CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage svar =
                await ViaBaadenAsync(c => _http.GetAsync(path, c), max, ct)
                    .ConfigureAwait(false);
            // ViaBaadenAsync returns null only after its deadline, and it has already set
            // LastError.
            if (svar is null) return default;
            if (!svar.IsSuccessStatusCode)
            {
                // For example, a 404 reply is recorded as "HTTP 404 Not Found".
                LastError = $"HTTP {(int)svar.StatusCode} {svar.ReasonPhrase}";
                return default;
            }
            return await svar.Content.ReadFromJsonAsync<T>(JsonOptions, ct)
                             .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // This catch also covers cancellation, so a cancelled call returns default instead of
            // throwing.
            LastError = HttpFailure.Describe(ex);
            return default;
        }
    }

    #region Baad / omgivelser

    public Task<CellularInfo> GetCellularAsync(CancellationToken ct = default)
        => GetCellularCoreAsync(ct);

    private async Task<CellularInfo> GetCellularCoreAsync(CancellationToken ct)
    {
        // Without a base address a relative URL cannot be resolved, so nothing is sent. Null comes
        // back and LastError is left as it was.
        if (_http.BaseAddress is null) return null;
        try
        {
            using HttpResponseMessage response = await _http.GetAsync("api/cellular", ct).ConfigureAwait(false);
            // Only 200 counts as an answer. A 204 and every error status both give null, and none
            // of them sets LastError.
            if (response.StatusCode != System.Net.HttpStatusCode.OK) return null; // 204 = ikke inde for radiodækning
            return await response.Content.ReadFromJsonAsync<CellularInfo>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch
        {
            // API'en er ikke tilgængelig, eller svaret kom ikke hele vejen (fx hvis appen lukkes
            // midt i kaldet) – det er helt som intet mobilnetværk. Dialogen nedskalerer sig.
            return null;
        }
    }

    public async Task<Nmea2000BusStatus> GetNmea2000BusStatusAsync(CancellationToken ct = default)
    {
        // Uses the same base-address guard and null-on-anything-else rule as the cellular call.
        if (_http.BaseAddress is null) return null;
        try
        {
            using HttpResponseMessage response =
                await _http.GetAsync("api/nmea2000/bus-status", ct).ConfigureAwait(false);
            // As with cellular, anything but 200 becomes null, so "no telegram yet" and a server
            // error look the same to the caller.
            if (response.StatusCode != System.Net.HttpStatusCode.OK) return null; // 204 = CAN-busen endnu stille
            return await response.Content
                                 .ReadFromJsonAsync<Nmea2000BusStatus>(JsonOptions, ct)
                                 .ConfigureAwait(false);
        }
        catch
        {
            // Ikke tilgængelig eller svaret kom ikke hele vejen – busstatus nedskalerer sig
            // til "endnu intet telegram" i stedet for at smadre dialogen.
            return null;
        }
    }

    public Task<Models.UplinkChannel> GetUplinkChannelAsync(CancellationToken ct = default)
        => this.GetAsync<Models.UplinkChannel>("api/system/wifi/uplink", ct);

    /// <summary>
    /// A null object from GetAsync becomes a null bool?, so null means the setting could not be
    /// read, not that it is off.
    /// </summary>
    public async Task<bool?> GetSimulateCellularAsync(CancellationToken ct = default)
        => (await this.GetAsync<Models.SimulateCellularResult>(
            "api/system/wifi/dev/simulate-cellular", ct).ConfigureAwait(false))?.Enabled;

    public async Task<bool> SetSimulateCellularAsync(bool enabled, CancellationToken ct = default)
    {
        try
        {
            // The anonymous object is serialized with JsonOptions into a body holding a single
            // enabled flag.
            HttpResponseMessage response = await _http.PostAsJsonAsync(
                "api/system/wifi/dev/simulate-cellular", new { enabled }, JsonOptions, ct).ConfigureAwait(false);
            // A success clears LastError, so a message from an earlier call does not linger.
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return false;
        }
    }

    #endregion

    #region Licens

    public Task<Models.LicenseStatus> GetLicenseStatusAsync(CancellationToken ct = default)
        => this.GetAsync<Models.LicenseStatus>("api/license/status", ct);

    public async Task<Models.LicenseStatus> RefreshLicenseAsync(CancellationToken ct = default)
    {
        // Uses the same base-address guard as the other calls; no request is made without it.
        if (_http.BaseAddress is null) return null;
        try
        {
            // The POST has no body, and the reply is read as a LicenseStatus.
            HttpResponseMessage response = await _longRunningHttp.PostAsync("api/license/refresh", null, ct).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<Models.LicenseStatus>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    public Task<Models.RenewalLink> GetRenewalLinkAsync(string language, CancellationToken ct = default)
        => FetchLinkAsync("api/license/renewal-link", language, path: null, ct);

    public Task<Models.RenewalLink> GetPortalLinkAsync(string language, string path = null,
        CancellationToken ct = default)
        => FetchLinkAsync("api/license/portal-link", language, path, ct);

    /// <summary>
    /// Shared by the renewal and portal link calls. Blank or whitespace parameters are left out,
    /// and the rest are escaped. For example, language "da" with path "a b" gives
    /// "?lang=da&amp;path=a%20b", and two blank values leave the endpoint bare.
    /// </summary>
    private async Task<Models.RenewalLink> FetchLinkAsync(string endpoint, string language,
        string path, CancellationToken ct)
    {
        if (_http.BaseAddress is null) return null;

        var query = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(language))
            query.Add("lang=" + System.Uri.EscapeDataString(language));
        if (!string.IsNullOrWhiteSpace(path))
            query.Add("path=" + System.Uri.EscapeDataString(path));
        // The "?" is added only when at least one parameter survived, so the URL never ends in a
        // dangling question mark.
        string url = query.Count == 0 ? endpoint : endpoint + "?" + string.Join("&", query);

        try
        {
            HttpResponseMessage response = await _longRunningHttp.GetAsync(url, ct).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<Models.RenewalLink>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    #endregion

    #region Vejr

    /// <summary>
    /// InvariantCulture keeps "." as the decimal separator, so 55.5 is sent as "55.5" even under a
    /// culture that writes "55,5". A null locationName leaves the parameter out, but an empty
    /// string sends it empty.
    /// </summary>
    public Task<WeatherForecast> GetWeatherForecastAsync(double lat, double lon, string locationName = null, CancellationToken ct = default)
        => this.GetAsync<WeatherForecast>(
            "api/weather/forecast?lat=" + lat.ToString(System.Globalization.CultureInfo.InvariantCulture) + "&lon=" + lon.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (locationName is null ? "" : "&locationName=" + System.Uri.EscapeDataString(locationName)), ct);

    /// <summary>
    /// language is escaped without a null check. Uri.EscapeDataString throws ArgumentNullException
    /// for null, and since this expression has no try, that exception reaches the caller.
    /// </summary>
    public Task<List<MaritimeWarning>> GetMaritimeWarningsAsync(double lat, double lon, string language, CancellationToken ct = default)
        => this.GetAsync<List<MaritimeWarning>>(
            $"api/weather/warnings?lat={lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}&lon={lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}&lang={System.Uri.EscapeDataString(language)}", ct);

    /// <summary>
    /// Same rule as above: query must not be null, or the escape call throws before any request is
    /// made.
    /// </summary>
    public Task<List<WeatherLocationSearchResult>> SearchWeatherLocationsAsync(string query, CancellationToken ct = default)
        => this.GetAsync<List<WeatherLocationSearchResult>>(
            "api/weather/search?query=" + System.Uri.EscapeDataString(query), ct);

    /// <summary>
    /// maxAgeHours goes out as a plain integer and defaults to 48.
    /// </summary>
    public Task<List<CachedWeatherLocation>> GetCachedWeatherLocationsAsync(int maxAgeHours = 48, CancellationToken ct = default)
        => this.GetAsync<List<CachedWeatherLocation>>(
            $"api/weather/cached?maxAgeHours={maxAgeHours}", ct);

    /// <summary>
    /// deviceId is escaped too, so it must not be null.
    /// </summary>
    public Task<WeatherDisplaySettings> GetWeatherDisplaySettingsAsync(string deviceId, CancellationToken ct = default)
        => this.GetAsync<WeatherDisplaySettings>(
            "api/settings/weather?deviceId=" + System.Uri.EscapeDataString(deviceId), ct);

    /// <summary>
    /// Reads the body as text rather than typed JSON, so both a JSON string and bare text are
    /// accepted as the place name.
    /// </summary>
    public async Task<string> GetWeatherLocationNameAsync(double lat, double lon, CancellationToken ct = default)
    {
        if (_http.BaseAddress is null) return null;
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(
                "api/weather/reverse-geocode?lat=" + lat.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "&lon=" + lon.ToString(System.Globalization.CultureInfo.InvariantCulture), ct).ConfigureAwait(false);
            // A non-success reply is described from the response itself, and null is returned.
            if (!response.IsSuccessStatusCode)
                {
                    LastError = HttpFailure.Describe(response);
                    return null;
                }

            // LastError is cleared only once the status is known to be good, before the body is
            // parsed.
            LastError = null;
            // Trimming comes before the quote check, so surrounding whitespace cannot hide a
            // leading quote.
            string json = (await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
            // A quoted body is decoded as a JSON string: "\"Northport\"" becomes Northport, with
            // escapes resolved. A JSON string that deserializes to null becomes an empty string.
            if (json.StartsWith('"')) json = System.Text.Json.JsonSerializer.Deserialize<string>(json) ?? "";
            // Blank text and the bare word null both give null, so a caller only ever sees a real
            // name or null.
            return string.IsNullOrWhiteSpace(json) || json == "null" ? null : json;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    #endregion

    #region Havne

    /// <summary>
    /// near packs latitude, longitude and radius into one comma list, for example
    /// near=55.5,10.2,25&amp;limit=20, all formatted with the invariant culture.
    /// </summary>
    public Task<List<Marina>> GetNearbyMarinasAsync(double lat, double lon, double radiusKm, int limit,
        CancellationToken ct = default)
        => this.GetAsync<List<Marina>>(
            $"api/marinas?near={lat.ToString(System.Globalization.CultureInfo.InvariantCulture)},{lon.ToString(System.Globalization.CultureInfo.InvariantCulture)},{radiusKm.ToString(System.Globalization.CultureInfo.InvariantCulture)}&limit={limit}", ct);

    public Task<Marina> GetMarinaAsync(string id, CancellationToken ct = default)
        => this.GetAsync<Marina>("api/marinas/" + Uri.EscapeDataString(id), ct);

    /// <summary>
    /// Henter ALLE havne i skyen til den lokale kopi.
    ///
    /// Der hentes side for side, sorteret på id, i stedet for i ét hug.
    /// </summary>
    public async Task<List<Marina>> GetAllMarinasAsync(CancellationToken ct = default)
    {
        // Collects every page. The list is returned only if each page succeeded.
        var all = new List<Marina>();
        // Siderne hentes med _longRunningHttp.
        int offset = 0;
        // Keyset-pagination: hver side fortsætter efter det sidste id fra forrige side.
        string? afterId = null;
        // For example, 450 marinas are fetched as pages of 200, 200 and 50, and the 50 ends the
        // loop. With exactly 400 marinas, a third request is needed, and its empty page ends the
        // loop.
        while (true)
        {
            // Fejler en side, prøver vi tre gange med korte pauser.
            List<Marina>? page = null;
            // Up to three tries per page. The loop stops as soon as one try yields a non-null
            // page.
            for (int forsoeg = 0; forsoeg < 3 && page is null; forsoeg++)
            {
                // There is no pause before the first try, one second before the second and two
                // seconds before the third. Cancelling ct during a pause throws.
                if (forsoeg > 0) await Task.Delay(TimeSpan.FromSeconds(forsoeg), ct).ConfigureAwait(false);
                // Hver side har sin egen tidsbegrænsning: efter 30 sek. opgiver vi siden.
                using var sideCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source is cancelled either by the caller's ct or after 30 seconds.
                // The using disposes it at the end of each try, so every retry gets a fresh 30
                // seconds.
                sideCts.CancelAfter(TimeSpan.FromSeconds(30));
                // "order=id" giver en fast rækkefølge at fortsætte fra.
                string afterIdParam = afterId is null ? "" : "&afterId=" + Uri.EscapeDataString(afterId);
                // Both offset and afterId are sent. The first page has no afterId, and later pages
                // carry the last id of the page before. fields=summary asks for the short form of
                // each marina.
                page = await this.GetAsync<List<Marina>>(_longRunningHttp,
                    $"api/marinas?limit={200}&offset={offset}&order=id{afterIdParam}&fields=summary",
                    sideCts.Token).ConfigureAwait(false);
            }
            // One page that fails all three tries throws away everything gathered so far, so a
            // partial list is never returned.
            if (page is null)
            {
                DebugLog.Write("Havne", $"Side ved offset {offset} fejlede tre gange: {LastError}");
                return null;
            }
            DebugLog.Write("Havne", $"Side offset {offset}: {page.Count} havne (første {page.FirstOrDefault()?.Id}, sidste {page.LastOrDefault()?.Id})");
            // An empty page ends paging even when the page before was full.
            if (page.Count == 0) break;
            all.AddRange(page);
            // A short page means the end was reached, so no further request is made.
            if (page.Count < 200) break;
            offset += 200;
            // The last id of this page becomes the cursor for the next request, and the offset
            // also moves on by 200.
            afterId = page[^1].Id;
        }
        // The log line shows the total, the number of distinct ids (lower than the total if pages
        // overlapped) and a count per country code, sorted by code.
        DebugLog.Write("Havne", $"Hentet {all.Count} havne fra {DebugLog.Url(_longRunningHttp.BaseAddress?.ToString())}, {all.Select(m => m.Id).Distinct().Count()} forskellige id'er; pr. land: {string.Join(", ", all.GroupBy(m => m.CountryCode).OrderBy(g => g.Key).Select(g => $"{g.Key} {g.Count()}"))}");
        return all;
    }

    /// <summary>
    /// near is added only when both coordinates are given. The limit is fixed at 6 hits.
    /// </summary>
    public Task<List<PlaceHit>> SearchPlacesAsync(string query, double? nearLat, double? nearLon, CancellationToken ct = default)
        => this.GetAsync<List<PlaceHit>>(
            "api/maps/places?limit=6&q=" + System.Uri.EscapeDataString(query)
            + (nearLat is null || nearLon is null ? "" : "&near="
                + nearLat.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                + nearLon.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)), ct);

    public Task<AutoRouteStatus> GetAutoRouteStatusAsync(double? lat = null, double? lon = null, CancellationToken ct = default)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The at parameter is sent only when both lat and lon have values. Otherwise the plain
        // status URL is used.
        string url = lat is null || lon is null
            ? "api/routes/auto/status"
            : $"api/routes/auto/status?at={lat.Value.ToString(inv)},{lon.Value.ToString(inv)}";
        return GetAsync<AutoRouteStatus>(url, ct);
    }

    public async Task<AutoRouteJobStart> StartAutoRouteJobAsync(double fromLat, double fromLon, double toLat, double toLon, double minDepth, double draft, CancellationToken ct = default, double? speedKnots = null)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // All inputs travel in the query string, formatted with the invariant culture. speed is
        // appended only when speedKnots has a value.
        string url = $"api/routes/auto/jobs?from={fromLat.ToString(inv)},{fromLon.ToString(inv)}&to={toLat.ToString(inv)},{toLon.ToString(inv)}&minDepth={minDepth.ToString(inv)}&draft={draft.ToString(inv)}"
            + (speedKnots is null ? "" : "&speed=" + speedKnots.Value.ToString(inv));
        try
        {
            using HttpResponseMessage response = await _http.PostAsync(url, null, ct).ConfigureAwait(false);
            // A non-success reply returns null without touching LastError, so LastError may still
            // hold an earlier message.
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<AutoRouteJobStart>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    public Task<AutoRouteJobStatus> GetAutoRouteJobAsync(string id, CancellationToken ct = default)
        => this.GetAsync<AutoRouteJobStatus>("api/routes/auto/jobs/" + System.Uri.EscapeDataString(id), ct);

    /// <summary>
    /// Takes no token, and every exception is swallowed. The call is best effort and reports
    /// nothing back.
    /// </summary>
    public async Task CancelAutoRouteJobAsync(string id)
    {
        // Taler vi med skyen, annulleres jobbet med /cancel; ellers slettes det på RUT'en.
        string url = "api/routes/auto/jobs/" + Uri.EscapeDataString(id);
        // TalerMedSkyen chooses between a POST to .../cancel and a DELETE of the job. The response
        // is disposed unread.
        try
        {
            using HttpResponseMessage _ = TalerMedSkyen
                ? await _http.PostAsync(url + "/cancel", null).ConfigureAwait(false)
                : await _http.DeleteAsync(url).ConfigureAwait(false);
        }
        catch { }
    }

    public async Task<List<bool>> OnIslandAsync(double lat, double lon,
        IReadOnlyList<(double lat, double lon)> punkter,
        CancellationToken ct = default)
    {
        try
        {
            // Sends the reference position together with every point, renamed to Latitude and
            // Longitude.
            var body = new
            {
                lat,
                lon,
                punkter = punkter.Select(p => new { Latitude = p.lat, Longitude = p.lon })
            };
            using HttpResponseMessage response = await _longRunningHttp.PostAsJsonAsync(
                "api/routes/island-marinas", body, JsonOptions, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            List<bool> liste = await response.Content.ReadFromJsonAsync<List<bool>>(JsonOptions, ct)
                .ConfigureAwait(false);
            // The list is accepted only when it holds exactly one bool per point. For example,
            // three points and two bools give null.
            return liste is { Count: int n } && n == punkter.Count ? liste : null;
        }
        catch (Exception ex) { LastError = HttpFailure.Describe(ex); return null; }
    }

    public async Task<List<RouteWarning>> CheckRouteAsync(
        IReadOnlyList<RouteWaypoint> waypoints, double minDepth, double draft,
        CancellationToken ct = default)
    {
        try
        {
            // Each waypoint is reduced to latitude and longitude, and avoidPlanning is always sent
            // as true.
            var body = new
            {
                waypoints = waypoints.Select(w => new { w.Latitude, w.Longitude }),
                minDepth,
                draft,
                avoidPlanning = true
            };
            using HttpResponseMessage response = await _longRunningHttp.PostAsJsonAsync(
                "api/routes/check", body, JsonOptions, ct).ConfigureAwait(false);
            // As with the auto-route job start, a non-success status returns null without setting
            // LastError.
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content
                .ReadFromJsonAsync<List<RouteWarning>>(JsonOptions, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) { LastError = HttpFailure.Describe(ex); return null; }
    }

    public async Task<RouteSailTime> GetRouteSailTimeAsync(
        IReadOnlyList<RouteWaypoint> waypoints, double? speedKnots,
        CancellationToken ct = default)
    {
        try
        {
            var body = new
            {
                waypoints = waypoints.Select(w => new { w.Latitude, w.Longitude }),
                speedKnots
            };
            using HttpResponseMessage response = await _http.PostAsJsonAsync(
                "api/routes/sail-time", body, JsonOptions, ct).ConfigureAwait(false);
            // A 204 counts as success, so it is excluded here explicitly, since it has no body to
            // read.
            if (!response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NoContent)
                return null;
            return await response.Content
                .ReadFromJsonAsync<RouteSailTime>(JsonOptions, ct)
                .ConfigureAwait(false);
        }
        catch
        {
            // Sejltiden er kun en hjælp; fejler den, må den ikke vælte appen.
            return null;
        }
    }

    /// <summary>
    /// Builds the same query as StartAutoRouteJobAsync but sends a GET to api/routes/auto, so the
    /// route comes back in this same response.
    /// </summary>
    public async Task<AutoRouteResult> PlanAutoRouteAsync(double fromLat, double fromLon, double toLat, double toLon, double minDepth, double draft, CancellationToken ct = default, double? speedKnots = null)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string url = $"api/routes/auto?from={fromLat.ToString(inv)},{fromLon.ToString(inv)}&to={toLat.ToString(inv)},{toLon.ToString(inv)}&minDepth={minDepth.ToString(inv)}&draft={draft.ToString(inv)}"
            + (speedKnots is null ? "" : "&speed=" + speedKnots.Value.ToString(inv));
        try
        {
            using HttpResponseMessage response = await _longRunningHttp.GetAsync(url, ct).ConfigureAwait(false);
            // A success clears LastError, and any other reply records its description before null
            // is returned.
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<AutoRouteResult>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    public Task<List<Marina>> GetFavoriteMarinasAsync(CancellationToken ct = default)
        => this.GetAsync<List<Marina>>("api/marinas/favorites", ct);

    #endregion

    #region Opsætning og baggrundsopgaver

    public Task<SetupDownloadStatus> GetSetupDownloadAsync(CancellationToken ct = default)
        => this.GetAsync<SetupDownloadStatus>("api/setup/download", ct);

    public async Task<SetupDownloadStatus> StartSetupDownloadAsync(CancellationToken ct = default)
    {
        try
        {
            HttpResponseMessage response = await _http.PostAsync("api/setup/download/start", null, ct).ConfigureAwait(false);
            // A failed start leaves its description in LastError and returns null.
            if (!response.IsSuccessStatusCode)
            {
                LastError = HttpFailure.Describe(response);
                return null;
            }

            LastError = null;
            // Deserialized without JsonOptions, so the library defaults of System.Net.Http.Json
            // apply here: web defaults with camelCase names and case-insensitive matching.
            return await response.Content.ReadFromJsonAsync<SetupDownloadStatus>(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    public Task<MapDataUpdateStatus> GetMapDataUpdateStatusAsync(CancellationToken ct = default)
        => this.GetAsync<MapDataUpdateStatus>("api/maps/update/status", ct);

    /// <summary>
    /// Check, start and cancel all go through PostForStatusAsync and differ only in the endpoint.
    /// Each yields a MapDataUpdateStatus, like the plain GET above.
    /// </summary>
    public Task<MapDataUpdateStatus> CheckMapDataUpdateAsync(CancellationToken ct = default)
        => PostForStatusAsync("api/maps/update/check", ct);

    public Task<MapDataUpdateStatus> StartMapDataUpdateAsync(CancellationToken ct = default)
        => PostForStatusAsync("api/maps/update/start", ct);

    public Task<MapDataUpdateStatus> CancelMapDataUpdateAsync(CancellationToken ct = default)
        => PostForStatusAsync("api/maps/update/cancel", ct);

    #endregion
}
