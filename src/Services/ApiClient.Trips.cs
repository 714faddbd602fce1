/*
 * Sends the display's requests to its boat's board over HTTP: live data, trips and their photos
 * and notes, voyages, an assistant credit checkout, live sharing, sensor names and weather
 * settings. Almost every call runs on `_http`. Photo transfer, the checkout and live sharing run
 * on `_longRunningHttp`. Most methods catch their failures and hand back null, false or a short
 * error string, and many of them write the shared `LastError`. `LastError` holds whatever the most
 * recent such call left behind. Read endpoints share the generic `GetAsync` helper.
 * `RejectionWatch` sits inside the handler chain and raises `RemoteKeyRejected` when a 401 comes
 * back for the token this client currently holds.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Seltabex.Api.Core;
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// The display's talks to its vessel's Raspberry Pi, on board or through the cloud.
/// Every failure is swallowed and reported as <c>null</c>/<c>false</c> — the display must carry on
/// without the Pi, and the next poll will retry. <see cref="LastError"/> holds a human-readable
/// sentence describing what went wrong.
/// </summary>
public sealed partial class ApiClient : IApiClient
{
    private sealed record AccessInfo(bool Closed, string BoatName, string DeviceName);

    private static readonly TimeSpan LongRunningTimeout = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan AccessViaBoatMax = TimeSpan.FromSeconds(90);

    private static readonly TimeSpan VictronViaBoatMax = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Case-insensitive property matching lets camelCase JSON bind to the model properties; every
    /// typed read and JSON body in this class goes through these options, and being internal it can
    /// be shared within the assembly.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions RadarJson = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan ActivationWait = TimeSpan.FromSeconds(40);

    /// <summary>
    /// Watches every HTTP response for a cloud rejection of this display's own key.
    /// </summary>
    private sealed class RejectionWatch : DelegatingHandler
    {
        /// <summary>
        /// Gives the handler access to the owning client's `TalerMedSkyen` flag, its current bearer
        /// value and its `RemoteKeyRejected` event.
        /// </summary>
        private readonly ApiClient _owner;

        public RejectionWatch(HttpMessageHandler inner, ApiClient owner) : base(inner) => _owner = owner;

        /// <summary>
        /// The request is always forwarded first and the reply returned unchanged, so callers still
        /// see the 401 and handle it like any other failed status.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var reply = await base.SendAsync(request, ct).ConfigureAwait(false);

            // A 401 from the cloud for the token this display currently holds means the key is no
            // longer accepted.
            if (reply.StatusCode == HttpStatusCode.Unauthorized && _owner.TalerMedSkyen)
            {
                // `Parameter` is the token after the scheme; it is null when the request carried
                // no Authorization header, and then nothing is raised.
                var bearer = request.Headers.Authorization?.Parameter;
                // Matching the token actually sent against the current value means a 401 for a
                // request that carried a different, older token does not report the current key as
                // rejected.
                if (bearer != null && bearer == _owner.BearerTokenValue)
                    _owner.RemoteKeyRejected?.Invoke(_owner, EventArgs.Empty);
            }

            return reply;
        }
    }

    private sealed class DeviceInternetStatus
    {
        public bool Online { get; init; }
    }

    private sealed class DeviceVersionInfo
    {
        public string Version { get; init; }
    }

    /// <returns>
    /// The live envelope, <see cref="LiveSvar.UkendtKald"/> for an installation that doesn't carry [/api/live], or null
    /// when the board can't be reached or misbehaves.
    /// </returns>
    public async Task<LiveSvar> GetLiveAsync(string deviceId, bool canWake = false,
        CancellationToken ct = default, bool includeAis = true)
    {
        // Returns before any request, leaving `LastError` untouched.
        if (_http.BaseAddress == null) return null;   // no route to the boat at all (or no board)
        try
        {
            // Example: deviceId "a b", canWake true, includeAis false gives
            // "api/live?deviceId=a%20b&canWake=true&ais=false"; with the defaults only the
            // deviceId parameter is sent.
            var query = $"api/live?deviceId={Uri.EscapeDataString(deviceId)}"
                      + (canWake ? "&canWake=true" : "")
                      + (includeAis ? "" : "&ais=false");
            using var response = await _http.GetAsync(query, ct).ConfigureAwait(false);
            // 404 and 405 are mapped to `UkendtKald` rather than null, so callers can tell an
            // installation without this route from one that can't be reached; `LastError` keeps
            // its previous value on this path.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
                return LiveSvar.UkendtKald;
            if (!response.IsSuccessStatusCode)
            {
                LastError = HttpFailure.Describe(response);
                return null;
            }

            LastError = null;
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
            // `Clone` is required because the `JsonDocument` is disposed when the method returns,
            // which would invalidate its `RootElement`; the clone owns its own copy of the data.
            return new LiveSvar(document.RootElement.Clone());
        }
        catch (Exception exception)
        {
            // `catch (Exception)` also takes `OperationCanceledException`, so a cancelled call
            // returns null instead of throwing.
            LastError = HttpFailure.Describe(exception);
            return null;
        }
    }

    // ----- Trips -----------------------------------------------------------------------------

    public Task<List<TripSummary>?> GetTripsAsync(CancellationToken ct = default)
        => GetAsync<List<TripSummary>>("api/trips", ct);

    /// <summary>One trip by id; null when offline, unpaired, or the id isn't there (404). See <see cref="GetAsync{T}(string, CancellationToken)"/>.</summary>
    public Task<TripSummary> GetTripAsync(int id, CancellationToken ct = default)
        => GetAsync<TripSummary>($"api/trips/{id}", ct);

    /// <summary>The GPS track of one trip. Null when offline / unpaired / not in the log.</summary>
    public Task<List<TripPoint>?> GetTripPointsAsync(int id, CancellationToken ct = default)
        => GetAsync<List<TripPoint>>($"api/trips/{id}/points", ct);

    /// <summary>
    /// Returns the merged trip with a null error, or null with an error that is also stored in
    /// `LastError`, so both always agree.
    /// </summary>
    public async Task<(TripSummary Trip, string Error)> MergeTripWithPreviousAsync(int id, CancellationToken ct = default)
    {
        try
        {
            // No body: the id in the URL is all the boat needs.
            using var response = await _http.PostAsync($"api/trips/{id}/merge-previous", null, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var message = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The error body goes through `LaesBesked` and the numeric status is appended; a
                // 409 reply ends in " (409)".
                LastError = $"{LaesBesked(message)} ({(int)response.StatusCode})";
                return (null, LastError);
            }

            LastError = null;
            // A body that can't be deserialized throws into the catch below, so the result is then
            // (null, error) and not a partial trip.
            return (await response.Content.ReadFromJsonAsync<TripSummary>(JsonOptions, ct).ConfigureAwait(false), null);
        }
        catch (Exception exception)
        {
            LastError = HttpFailure.Describe(exception);
            return (null, LastError);
        }
    }

    /// <summary>
    /// The trip's pictures — the bytes come from <see cref="GetTripPhotoBytesAsync"/>.
    /// Null when offline, unpaired or the trip isn't in the log.
    /// </summary>
    public Task<List<TripPhoto>?> GetTripPhotosAsync(int id, CancellationToken ct = default)
        => GetAsync<List<TripPhoto>>($"api/trips/{id}/photos", ct);

    /// <summary>
    /// Fetches one photo's raw bytes through `_longRunningHttp`, the same client the upload uses,
    /// not `_http`.
    /// </summary>
    public async Task<byte[]?> GetTripPhotoBytesAsync(int tripId, int photoId,
        CancellationToken ct = default)
    {
        try
        {
            using var response = await _longRunningHttp.GetAsync($"api/trips/{tripId}/photos/{photoId}/image", ct).ConfigureAwait(false);
            // `LastError` is set from the status before the body is read; if reading the bytes
            // then throws, the catch overwrites it.
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false) : null;
        }
        catch (Exception caught)
        {
            LastError = HttpFailure.Describe(caught);
            return null;   // a picture that can't be fetched is a blank space, not a broken page
        }
    }

    /// <summary>
    /// Uploads a picture to the trip over the long-running client. A failure comes back as a
    /// message, not thrown.
    /// </summary>
    public async Task<(bool Ok, string Message)> UploadTripPhotoAsync(int tripId, Stream image,
        string contentType, DateTime? takenUtc, CancellationToken ct = default)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            // The form owns this content, and disposing `StreamContent` disposes the caller's
            // stream, so `image` can't be used after this call returns.
            var image1 = new StreamContent(image);
            image1.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The part name "file" and the fixed file name are sent whatever `contentType` says.
            form.Add(image1, "file", "billede.jpg");
            if (takenUtc is { } taken)
                form.Add(new StringContent(taken.ToUniversalTime().ToString("O")), "takenUtc");

            using var response = await _longRunningHttp.PostAsync($"api/trips/{tripId}/photos", form, ct).ConfigureAwait(false);
            // The body is read on success too. A successful upload returns an empty message, not
            // null.
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var message = response.IsSuccessStatusCode
                ? ""
                : $"{LaesBesked(body)} ({(int)response.StatusCode})";
            LastError = response.IsSuccessStatusCode ? null : message;
            return (response.IsSuccessStatusCode, message);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return (false, LastError);
        }
    }

    public async Task<bool> DeleteTripPhotoAsync(int tripId, int photoId,
        CancellationToken ct = default)
    {
        try
        {
            // Deletion here is a POST to a ".../delete" path, unlike voyages, which use the DELETE
            // verb.
            using var response = await _http.PostAsync($"api/trips/{tripId}/photos/{photoId}/delete", null, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return false;
        }
    }

    /// <summary>
    /// Sets the trip's notes.
    /// </summary>
    public async Task<bool> SetTripNotesAsync(int id, string? notes, CancellationToken ct = default)
    {
        try
        {
            // The anonymous object serializes as {"notes": ...}; passing null sends a JSON null.
            using var response = await _http.PutAsJsonAsync($"api/trips/{id}/notes", new { notes }, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex); return false;
        }
    }

    /// <summary>
    /// Moves a trip into a voyage (null = taken out of one).
    /// </summary>
    public async Task<bool> SetTripVoyageAsync(int id, long? voyageId, CancellationToken ct = default)
    {
        try
        {
            // Sends {"voyageId": null} to take the trip out of its voyage.
            using var response = await _http.PutAsJsonAsync($"api/trips/{id}/voyage", new { voyageId }, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return false;
        }
    }

    public async Task<bool> EndOpenTripAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.PostAsync("api/trips/end-open", null, ct).ConfigureAwait(false);
            // Both a 2xx status and a body whose `Success` is true are needed; a 2xx with an empty
            // body or `Success` false yields false.
            return response.IsSuccessStatusCode &&
                   (await response.Content.ReadFromJsonAsync<EndTripResult>(JsonOptions, ct).ConfigureAwait(false))?.Success == true;
        }
        catch (Exception exception)
        {
            LastError = HttpFailure.Describe(exception);
            return false;
        }
    }

    public Task<List<Voyage>?> GetVoyagesAsync(CancellationToken ct = default)
        => GetAsync<List<Voyage>>("api/voyages", ct);

    /// <summary>
    /// Starts a new voyage and returns its id. Failures come back as Error, never thrown.
    /// </summary>
    public async Task<(long? Id, string? Error)> CreateVoyageAsync(string name, CancellationToken ct = default)
    {
        try
        {
            // Failures here are returned in Error and not written to `LastError`.
            using var response = await _http.PostAsJsonAsync("api/voyages", new { name }, JsonOptions, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (null, Strings.Format("Api_ServerResponded", (int)response.StatusCode, response.StatusCode));

            var voyage = await response.Content.ReadFromJsonAsync<Voyage>(JsonOptions, ct).ConfigureAwait(false);
            // An `Id` of 0, which is what a reply without an id field deserializes to, counts as
            // no id.
            if (voyage == null || voyage.Id == 0)
                return (null, Strings.Get("Api_NoVoyageId"));

            return (voyage.Id, null);
        }
        catch (Exception ex)
        {
            // The raw exception message is returned, including for cancellation.
            return (null, ex.Message);
        }
    }

    public async Task<bool> RenameVoyageAsync(long id, string name, CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.PutAsJsonAsync($"api/voyages/{id}", new { name }, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return false;
        }
    }

    public async Task<bool> DeleteVoyageAsync(long id, CancellationToken ct = default)
    {
        try
        {
            // Uses the HTTP DELETE verb on the voyage's own path.
            using var response = await _http.DeleteAsync($"api/voyages/{id}", ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return false;
        }
    }

    private sealed partial record OnboardingClaim(bool Granted, bool Completed);

    /// <summary>
    /// Binds the shared read helper to `_http`; every read in this file except the photo bytes goes
    /// through here.
    /// </summary>
    private Task<T?> GetAsync<T>(string path, CancellationToken ct)
        => GetAsync<T>(_http, path, ct);

    /// <summary>
    /// Returns `default(T)` (null for the list and model types used here) in three cases: no
    /// `BaseAddress`, a non-2xx status such as 404 for a missing trip, or any exception.
    /// </summary>
    private async Task<T?> GetAsync<T>(HttpClient klient, string path, CancellationToken ct)
    {
        // This early return leaves `LastError` as it was, unlike the failure paths below.
        if (klient.BaseAddress == null) return default;   // not paired with a boat

        try
        {
            using var response = await klient.GetAsync(path, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                LastError = HttpFailure.Describe(response);
                return default;
            }

            LastError = null;
            // A body of JSON null deserializes to null, and `LastError` stays cleared in that
            // case.
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception caught)
        {
            LastError = HttpFailure.Describe(caught);
            return default;
        }
    }

    public async Task<AssistantCheckoutResult?> StartAssistantCreditCheckoutAsync(string sku, CancellationToken ct = default)
    {
        try
        {
            // Links the caller's token with a 60-second cap, so either the caller or the timer can
            // end the request.
            using var socket = CancellationTokenSource.CreateLinkedTokenSource(ct);
            socket.CancelAfter(TimeSpan.FromSeconds(60));

            using var response = await _longRunningHttp.PostAsJsonAsync(
                "api/assistant/credits/checkout", new { sku, language = Strings.Language }, JsonOptions, socket.Token).ConfigureAwait(false);

            // `who` names the side that answered in the Detail text, chosen by `TalerMedSkyen`.
            var who = TalerMedSkyen ? "skyen" : "SELTABEX";
            if (!response.IsSuccessStatusCode)
                return new AssistantCheckoutResult
                {
                    Status = "error",
                    Detail = $"{who} svarede HTTP {(int)response.StatusCode} {response.ReasonPhrase}"
                };

            return await response.Content.ReadFromJsonAsync<AssistantCheckoutResult>(JsonOptions, socket.Token).ConfigureAwait(false)
                ?? new AssistantCheckoutResult { Status = "error", Detail = $"{who} sendte et tomt svar" };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException)
        {
            return new AssistantCheckoutResult { Status = "error", Detail = "Timeout" };
        }
        catch (Exception caught)
        {
            // The exception's name says what kind of failure it was, the message alone doesn't.
            return new AssistantCheckoutResult { Status = "error", Detail = $"{caught.GetType().Name}: {caught.Message}" };
        }
    }

    // ----- Live share --------------------------------------------------------------------------

    /// <summary>
    /// Stops the hub's sharing in one round trip. Null when it couldn't be asked or refused.
    /// </summary>
    public async Task<LiveShareState?> StopLiveShareAsync(CancellationToken ct = default)
    {
        // Cleared up front so a successful stop leaves `LastError` null.
        LastError = null;
        try
        {
            using var cts = CloudRoundTrip(ct);
            // The request depends on the route: when `TalerMedSkyen` is set it POSTs an empty JSON
            // object to ".../stop", otherwise it sends DELETE to "api/live-share".
            var response = TalerMedSkyen
                ? await _longRunningHttp.PostAsync("api/live-share/stop", JsonContent.Create(new { }), cts.Token).ConfigureAwait(false)
                : await _longRunningHttp.DeleteAsync("api/live-share", cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastError = SvarFejl(response);
                return null;
            }

            return await response.Content.ReadFromJsonAsync<LiveShareState>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception caught)
        {
            LastError = HttpFailure.Describe(caught);
            return null;
        }
    }

    /// <summary>Sends a live-share text message. Null when sent, otherwise an error code.</summary>
    public async Task<string?> SendLiveShareSmsAsync(string to, string message, CancellationToken ct = default)
    {
        try
        {
            using var cts = CloudRoundTrip(ct);
            var response = await _longRunningHttp
                .PostAsJsonAsync("api/live-share/sms", new { to, message }, JsonOptions, cts.Token)
                .ConfigureAwait(false);
            // Null means sent. Otherwise the result is a code from the error body, "server", or
            // "unreachable".
            if (response.IsSuccessStatusCode) return null;
            LastError = SvarFejl(response);
            try
            {
                // Uses the `Code` field of an `ErrorCode` body; a missing body or code falls back
                // to "server".
                return (await response.Content.ReadFromJsonAsync<ErrorCode>(JsonOptions, ct).ConfigureAwait(false))?.Code
                       ?? "server";
            }
            catch { return "server"; }   // an error body we can't read
        }
        catch { return "unreachable"; }
    }

    /// <summary>
    /// Builds the failure sentence from the side label, the numeric status and the reason phrase: a
    /// 503 with reason "Service Unavailable" gives "&lt;label&gt; svarede HTTP 503 Service
    /// Unavailable".
    /// </summary>
    private string SvarFejl(HttpResponseMessage r) =>
        $"{(TalerMedSkyen ? "skyen" : "SELTABEX")} svarede HTTP {(int)r.StatusCode} {r.ReasonPhrase}";

    // ----- Live share: the route handoff ---------------------------------------------------------

    /// <summary>
    /// Null when the boat accepted, otherwise a description of the failure.
    /// </summary>
    public async Task<string?> TestTripReadyAsync(string routeId, CancellationToken ct = default)
    {
        try
        {
            // The route id is escaped into the path. This call uses `_http` with no extra time
            // cap.
            using var response = await _http.PostAsync("api/trip-queue/test/" + Uri.EscapeDataString(routeId),
                JsonContent.Create(new { }), ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? null : SvarFejl(response);
        }
        catch (Exception e) { return HttpFailure.Describe(e); }
    }

    /// <summary>
    /// Hands the hub the planned route. Null when done; otherwise an error code.
    /// </summary>
    public async Task<string> SetLiveSharePlanAsync(TripPlanInfo plan, CancellationToken ct = default)
    {
        try
        {
            using var cts = CloudRoundTrip(ct);
            // Both branches declare the same property names, types and order, so C# gives them one
            // anonymous type; the nullable casts are what make that possible. A null plan sends
            // all five fields as null.
            var body = plan == null
                ? new { name = (string?)null, lat = (double?)null, lon = (double?)null, arrival = (DateTime?)null, language = (string?)null }
                : new
                {
                    name = (string?)plan.DestinationName,
                    lat = (double?)plan.Latitude,
                    lon = (double?)plan.Longitude,
                    arrival = (DateTime?)DateTime.SpecifyKind(plan.ArrivalUtc, DateTimeKind.Utc),
                    language = (string?)Strings.Language,
                };
            using var response = await _longRunningHttp.PostAsJsonAsync("api/live-share/plan", body, JsonOptions, cts.Token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return null;

            LastError = SvarFejl(response);
            // 410 maps to "notActive" and 404 to "server" before any body is read; other failure
            // statuses try the body's `Code`.
            if (response.StatusCode == HttpStatusCode.Gone) return "notActive";
            if (response.StatusCode == HttpStatusCode.NotFound) return "server";
            try { return (await response.Content.ReadFromJsonAsync<ErrorCode>(JsonOptions, ct).ConfigureAwait(false))?.Code ?? "server"; }
            catch { return "server"; }
        }
        catch { return "unreachable"; }
    }

    /// <summary>One round trip, bounded to 30 seconds on top of the caller's token.</summary>
    private static CancellationTokenSource CloudRoundTrip(CancellationToken ct)
    {
        // The caller owns the returned source and must dispose it, which each caller here does
        // with `using`; it cancels when the caller's token does or after 30 seconds.
        var socket = CancellationTokenSource.CreateLinkedTokenSource(ct);
        socket.CancelAfter(TimeSpan.FromSeconds(30));
        return socket;
    }

    /// <summary>
    /// Removes the name given to a sensor. False when the boat refused or couldn't be reached.
    /// </summary>
    public async Task<bool> DeleteSensorNameAsync(string sensorType, string instanceKey,
        CancellationToken ct = default)
    {
        try
        {
            // Both values are escaped into the query, so characters such as '&' or spaces in a key
            // can't break the query string.
            using var response = await _http.DeleteAsync(
                $"api/sensor-names?sensorType={Uri.EscapeDataString(sensorType)}&instanceKey={Uri.EscapeDataString(instanceKey)}",
                ct).ConfigureAwait(false);

            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception)
        {
            LastError = HttpFailure.Describe(exception);
            return false;
        }
    }

    /// <summary>Stores the weather display settings for this device.</summary>
    public async Task<bool> SetWeatherDisplaySettingsAsync(WeatherDisplaySettings settings, string deviceId,
        CancellationToken ct = default)
    {
        try
        {
            // `deviceId` goes in the query, and the settings object is the JSON body, serialized
            // with `JsonOptions`.
            using var response = await _http.PutAsJsonAsync(
                $"api/settings/weather?deviceId={Uri.EscapeDataString(deviceId)}", settings, JsonOptions, ct).ConfigureAwait(false);

            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return false;
        }
    }
}
