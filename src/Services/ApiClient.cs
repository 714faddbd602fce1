/*
 * Wraps the device's HTTP API for the display app. Each public method builds a request from a
 * path, a query string or an anonymous JSON body, sends it through _http or, for slower calls,
 * _longRunningHttp, and turns the reply into a model, a bool, a tuple or null. Failures are mostly
 * absorbed rather than thrown, and many methods record a text in the shared LastError property.
 * Several methods return early when _http has no BaseAddress, and some also skip the call when
 * TalerMedSkyen is set. Login and code activation both go through ActivateCoreAsync, which applies
 * its own ActivationWait limit.
 */
using Seltabex.Api.Core;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// HTTP-klient til Pi'ens API. Metoderne returnerer null/false i stedet for at kaste
/// - Display-appen skal vise "ingen forbindelse" i stedet for at crashe når Pi'en er offline.
/// </summary>
public sealed partial class ApiClient : IApiClient
{
    /// <summary>
    /// Posts the token as a JSON object with one property, token. A non-success status returns null
    /// without touching LastError, so only exceptions leave a message there.
    /// </summary>
    public async Task<WifiConfirmResult?> ConfirmWifiSwitchAsync(string token, CancellationToken ct = default)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("api/system/wifi/confirm", new { token }, JsonOptions, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<WifiConfirmResult>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { LastError = HttpFailure.Describe(ex); return null; }
    }

    /// <summary>
    /// Sends the key together with the current UI culture name, such as "da-DK". A missing
    /// BaseAddress returns null before any request, the same value a failed call gives.
    /// </summary>
    public async Task<ActivateLicenseResult?> ActivateLicenseAsync(string licenseKey, CancellationToken ct = default)
    {
        if (_http.BaseAddress is null) return null;
        try
        {
            var response = await _http.PostAsJsonAsync(
                "api/license/activate", new { licenseKey,
                    culture = System.Globalization.CultureInfo.CurrentUICulture.Name }, JsonOptions, ct).ConfigureAwait(false);
            // The body is deserialized whatever the status code, so an error reply with a JSON
            // body shaped like ActivateLicenseResult still reaches the caller as a result.
            return await response.Content.ReadFromJsonAsync<ActivateLicenseResult>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { LastError = HttpFailure.Describe(ex); return null; }
    }

    // Fælles for aktivering via login og via kode - begge ender med portalens svar.
    private async Task<ActivateLicenseResult?> ActivateCoreAsync(object body, CancellationToken ct)
    {
        // Callers pass an anonymous body. Null means no base address or a failure other than the
        // time limit.
        if (_http.BaseAddress is null) return null;

        // Linking to ct lets the catch filter tell the two cancellations apart: both cancel
        // frist.Token, but only a caller cancellation sets ct.IsCancellationRequested.
        using var frist = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // frist.Token is passed to both the POST and the body read, so ActivationWait bounds
            // the whole round trip, not just the headers.
            frist.CancelAfter(ActivationWait);
            // Login and code activation post to the same activate-with-login endpoint and differ
            // only in the fields of the body.
            using var response = await _longRunningHttp
                .PostAsJsonAsync("api/license/activate-with-login", body, JsonOptions, frist.Token)
                .ConfigureAwait(false);

            var result = await response.Content.ReadFromJsonAsync<ActivateLicenseResult>(JsonOptions, frist.Token).ConfigureAwait(false);
            // The status is copied onto the result because the body is read for error statuses
            // too, and callers need a way to tell a success from an error reply.
            if (result is not null) result.HttpStatus = (int)response.StatusCode;
            return result;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when frist fired while ct was not cancelled, so the ActivationWait
            // limit expired. The seconds are formatted without decimals. A caller cancellation
            // skips this filter and lands in the general catch, which returns null.
            LastError = $"SELTABEX svarede ikke inden for {ActivationWait.TotalSeconds:0} s - den kan ikke nå portalen";
            // Returns a result rather than null so the UI gets the "noInternet" code and the
            // message, the same shape as a portal answer.
            return new ActivateLicenseResult { Success = false, Code = "noInternet", Message = LastError };
        }
        catch (Exception ex) { LastError = HttpFailure.Describe(ex); return null; }
    }

    /// <summary>
    /// Aktivering med e-mail + adgangskode til portalen.
    /// </summary>
    public Task<ActivateLicenseResult?> ActivateWithLoginAsync(
        string email, string password, string? licenseKey = null, CancellationToken ct = default) =>
        ActivateCoreAsync(new
        {
            email,
            password,
            licenseKey,
            culture = System.Globalization.CultureInfo.CurrentUICulture.Name
        }, ct);

    /// <summary>
    /// Status for hele onboardingen, hentet fra Pi'en. null = ikke nået.
    /// </summary>
    public async Task<SetupState?> GetSetupStateAsync(CancellationToken ct = default)
    {
        // Null covers a missing base address, TalerMedSkyen, an error status and any exception.
        // The bare catch sets no LastError.
        if (_http.BaseAddress is null || TalerMedSkyen) return null;
        try
        {
            using var response = await _http
                .GetAsync("api/license/setup-state", ct)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<SetupState>(JsonOptions, ct).ConfigureAwait(false)
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Probes with a GET on the queued endpoint. Any 2xx status means the device supports queued
    /// activation. An error status, an exception, a missing base address or TalerMedSkyen all give
    /// false.
    /// </summary>
    public async Task<bool> SupportsQueuedActivationAsync(CancellationToken ct = default)
    {
        if (_http.BaseAddress is null || TalerMedSkyen) return false;   // skyen kender ikke endpointet - vis formularen
        try
        {
            // Uses the same GET as GetQueuedActivationAsync, but only the status code is used and
            // the body is ignored.
            using var response = await _http.GetAsync("api/license/activate-queued", ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Login and Wi-Fi credentials travel in one body together with the UI culture. The reply is
    /// deserialized regardless of status, as in ActivateLicenseAsync.
    /// </summary>
    public async Task<ActivateLicenseResult?> StartQueuedActivationAsync(
        string email, string password, string ssid, string wifiPassword, CancellationToken ct = default)
    {
        if (_http.BaseAddress is null) return null;
        try
        {
            using var response = await _http
                .PostAsJsonAsync("api/license/activate-queued",
                    new
                    {
                        email, password, ssid, wifiPassword,
                        culture = System.Globalization.CultureInfo.CurrentUICulture.Name
                    }, JsonOptions, ct)
                .ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<ActivateLicenseResult>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { LastError = HttpFailure.Describe(ex); return null; }
    }

    /// <summary>
    /// Returns null for a missing base address, TalerMedSkyen, a non-success status or an
    /// exception, and never sets LastError.
    /// </summary>
    public async Task<QueuedActivationInfo?> GetQueuedActivationAsync(CancellationToken ct = default)
    {
        if (_http.BaseAddress is null || TalerMedSkyen) return null;
        try
        {
            using var response = await _http
                .GetAsync("api/license/activate-queued", ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<QueuedActivationInfo>(JsonOptions, ct).ConfigureAwait(false)
                : null;
        }
        catch { return null; }
    }

    /// <summary>Brugeren valgte et foreslået licensnummer - samme aktivering, nøjagtigt det nummer.</summary>
    public async Task<bool> ChooseQueuedActivationAsync(string licenseKey, CancellationToken ct = default)
    {
        // True only for a 2xx status. Exceptions are swallowed and leave LastError unchanged.
        if (_http.BaseAddress is null) return false;
        try
        {
            using var response = await _http.PostAsJsonAsync(
                "api/license/activate-queued/choose", new { licenseKey }, JsonOptions, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public Task<ActivateLicenseResult?> ActivateWithCodeAsync(
        string kontakt, string code, string? licenseKey = null, CancellationToken ct = default) =>
        ActivateCoreAsync(new
        {
            salgsOpgave = kontakt.Contains('@') ? null : kontakt,
            email = kontakt.Contains('@') ? kontakt.Trim() : null,
            code, licenseKey,
            culture = System.Globalization.CultureInfo.CurrentUICulture.Name
        }, ct);

    /// <summary>
    /// Delegates to the shared GetAsync helper with only the path.
    /// </summary>
    public Task<List<SensorNameEntry>?> GetSensorNamesAsync(CancellationToken ct = default)
        => GetAsync<List<SensorNameEntry>>("api/sensor-names", ct);

    public async Task<AppBuildInfo?> GetLatestAppBuildAsync(CancellationToken ct = default)
    {
        if (_http.BaseAddress is null) return null;
        try
        {
            // A null CurrentPlatform gives the bare path. A value such as "x" gives
            // "api/system/app-update?platform=x". The value is appended without escaping.
            var platform = AppBuildInfo.CurrentPlatform;
            const string basepath = "api/system/app-update";
            string path = platform is null ? basepath : basepath + "?platform=" + platform;
            // GetFromJsonAsync throws on a non-success status, so an error status lands in the
            // catch and sets LastError, unlike the methods that test IsSuccessStatusCode.
            return await _http.GetFromJsonAsync<AppBuildInfo>(path, JsonOptions, ct)
                              .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    public async Task<StartRecordingResult?> StartRecordingAsync(int durationSeconds, CancellationToken ct = default)
    {
        if (_http.BaseAddress is null) return null;
        try
        {
            // The duration goes in the query string and the POST has no content, so 30 gives
            // "...recordings?durationSeconds=30". The body is read whatever the status.
            using var response = await _http
                .PostAsync($"api/diagnostics/recordings?durationSeconds={durationSeconds}", null, ct)
                .ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<StartRecordingResult>(JsonOptions, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    public async Task<bool> StopRecordingAsync(CancellationToken ct = default)
    {
        if (_http.BaseAddress is null) return false;
        try
        {
            // Returns true only for a 2xx reply whose JSON root has "stopped" set to the literal
            // true. A missing property, false or the string "true" all give false. An error status
            // returns false without setting LastError.
            var response = await _http
                .PostAsync("api/diagnostics/recordings/stop", null, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return false;

            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // Reads one property from a JsonDocument instead of a model type. If the root is not
            // an object, TryGetProperty throws, the catch sets LastError and the method returns
            // false.
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
            return doc.RootElement.TryGetProperty("stopped", out var stoppet)
                && stoppet.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return false;
        }
    }

    public Task<RecordingStatus?> GetRecordingStatusAsync(CancellationToken ct = default)
        => GetAsync<RecordingStatus>("api/diagnostics/recordings/status", ct);

    public Task<List<LocalRecording>?> GetRecordingsAsync(CancellationToken ct = default)
        => GetAsync<List<LocalRecording>>("api/diagnostics/recordings", ct);

    public async Task<bool> DeleteRecordingAsync(string id, CancellationToken ct = default)
    {
        if (_http.BaseAddress is null) return false;
        try
        {
            // Escaping keeps the id a single path segment. For example, "a/b" becomes "a%2Fb".
            var response = await _http
                .DeleteAsync("api/diagnostics/recordings/" + Uri.EscapeDataString(id), ct)
                .ConfigureAwait(false);
            // A success clears LastError, so an older failure text does not outlive a working
            // call.
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return false;
        }
    }

    public async Task<bool> SetSensorNameAsync(
        string sensorType, string instanceKey, string? name, CancellationToken ct = default)
    {
        try
        {
            // There is no BaseAddress guard here. A missing address surfaces as an exception and
            // sets LastError through the catch.
            var response = await _http
               .PutAsJsonAsync("api/sensor-names", new { sensorType, instanceKey, name }, JsonOptions, ct)
               .ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) { LastError = HttpFailure.Describe(ex); return false; }
    }

    /// <summary>
    /// Both times use the round-trip "O" format, and escaping turns ':' and '+' into percent codes.
    /// The suffix follows the value's Kind: a Utc value ends in "Z", while an Unspecified value has
    /// no suffix.
    /// </summary>
    public Task<List<BatteryPeriodStats>?> GetBatteryHistoryHourlyAsync(
        string key, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
        => GetAsync<List<BatteryPeriodStats>>(
            $"api/battery-history/hourly?key={Uri.EscapeDataString(key)}"
          + $"&fromUtc={Uri.EscapeDataString(fromUtc.ToString("O"))}"
          + $"&toUtc={Uri.EscapeDataString(toUtc.ToString("O"))}", ct);

    /// <summary>
    /// Identical to the hourly query except for the path segment "daily".
    /// </summary>
    public Task<List<BatteryPeriodStats>?> GetBatteryHistoryDailyAsync(
        string key, DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
        => GetAsync<List<BatteryPeriodStats>>(
            $"api/battery-history/daily?key={Uri.EscapeDataString(key)}"
          + $"&fromUtc={Uri.EscapeDataString(fromUtc.ToString("O"))}"
          + $"&toUtc={Uri.EscapeDataString(toUtc.ToString("O"))}", ct);

    public Task<OwnerContact?> GetOwnerContactAsync(CancellationToken ct = default)
        => GetAsync<OwnerContact>("api/alarms/owner-contact", ct);

    public Task<List<BatteryHealth>?> GetBatteryHealthAsync(CancellationToken ct = default)
        => GetAsync<List<BatteryHealth>>("api/battery-history/health", ct);

    public Task<List<BatteryReplacementSuggestion>?> GetBatteryReplacementSuggestionsAsync(
        CancellationToken ct = default)
        => GetAsync<List<BatteryReplacementSuggestion>>("api/battery-history/replacement-suggestions", ct);

    /// <summary>
    /// The request object is serialized as given with JsonOptions. A success clears LastError and a
    /// failure sets it from the response.
    /// </summary>
    public async Task<bool> MarkBatteryReplacedAsync(
        MarkBatteryReplacedRequest request, CancellationToken ct = default)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("api/battery-history/replaced", request, JsonOptions, ct)
                                      .ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return false;
        }
    }

    public async Task<bool> SetTankCapacityAsync(string instanceKey, double? capacityLitres, CancellationToken ct = default)
    {
        try
        {
            // When capacityLitres is null it is sent as a JSON null, subject to JsonOptions.
            var response = await _http
                .PutAsJsonAsync("api/sensor-names/tank-capacity", new { instanceKey, capacityLitres }, JsonOptions, ct)
                .ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) { LastError = HttpFailure.Describe(ex); return false; }
    }

    public async Task<List<WifiNetwork>?> GetWifiNetworksAsync(CancellationToken ct = default)
    {
        // Without TalerMedSkyen the list comes from the shared GetAsync helper.
        if (!TalerMedSkyen)
            return await GetAsync<List<WifiNetwork>>("api/system/wifi/networks", ct);

        // With TalerMedSkyen set, the same path goes through GetViaBaadenAsync, which is given a
        // 100-second span.
        return await GetViaBaadenAsync<List<WifiNetwork>>(
            "api/system/wifi/networks", TimeSpan.FromSeconds(100), ct);
    }

    public async Task<bool> CompleteOnboardingAsync(CancellationToken ct = default)
    {
        try
        {
            // Posts with no content. The result and LastError follow the status, as in the other
            // bool-returning calls.
            var response = await _http
                .PostAsync("api/license/complete-onboarding", null, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) { LastError = HttpFailure.Describe(ex); return false; }
    }

    /// <summary>
    /// Null means the device gave no usable answer, which keeps it apart from a reply with Granted
    /// false.
    /// </summary>
    public async Task<(bool Granted, bool Completed)?> ClaimOnboardingAsync(string deviceId, CancellationToken ct = default)
    {
        try
        {
            var response = await _http
                .PostAsync("api/license/onboarding/claim?deviceId=" + Uri.EscapeDataString(deviceId), null, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var claim = await response.Content
                .ReadFromJsonAsync<OnboardingClaim>(JsonOptions, ct).ConfigureAwait(false);
            // The JSON is read into OnboardingClaim and projected to the tuple. A null body gives
            // null.
            return claim is null ? null : (claim.Granted, claim.Completed);
        }
        catch { return null; }
    }

    /// <summary>
    /// The status is ignored and exceptions are swallowed, so callers cannot learn whether the
    /// release took effect.
    /// </summary>
    public async Task ReleaseOnboardingAsync(string deviceId, CancellationToken ct = default)
    {
        try
        {
            await _http
                .PostAsync("api/license/onboarding/release?deviceId=" + Uri.EscapeDataString(deviceId), null, ct)
                .ConfigureAwait(false);
        }
        catch { }
    }

    // --- Depth-grid settings + status ---------------------------------------------------------

    public async Task<DepthGridStatusDto?> GetDepthGridStatusAsync(CancellationToken ct = default)
    {
        try
        {
            // An error status or an exception gives null without setting LastError.
            var response = await _http.GetAsync("api/depth-grid/status", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<DepthGridStatusDto>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch { return null; }
    }

    public async Task<DepthGridSettingsDto?> SetDepthGridSettingsAsync(
        DepthGridSettingsDto settings, CancellationToken ct = default)
    {
        try
        {
            // Returns the settings deserialized from the reply rather than the argument that was
            // sent, or null on any failure.
            var response = await _http.PutAsJsonAsync("api/depth-grid/settings", settings, JsonOptions, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<DepthGridSettingsDto>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch { return null; }
    }

    public async Task<LiveShareState?> GetLiveShareAsync(CancellationToken ct = default)
    {
        // Clearing LastError first means that after the call it describes only this attempt.
        // Status failures use SvarFejl, and exceptions use HttpFailure.Describe.
        LastError = null;
        try
        {
            var response = await _http.GetAsync("api/live-share", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastError = SvarFejl(response);
                return null;
            }
            return await response.Content.ReadFromJsonAsync<LiveShareState>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    /// <summary>
    /// Returns the state and a null reason on success. Otherwise it returns a null state with a
    /// reason: the error body's Code, "server" when that is missing or unreadable, or "unreachable"
    /// for an exception.
    /// </summary>
    public async Task<(LiveShareState? State, string? Reason)> StartLiveShareAsync(
        int hours, CancellationToken ct = default)
    {
        LastError = null;
        try
        {
            // CloudRoundTrip(ct) supplies the source whose token bounds the POST, and the using
            // disposes it when the method returns.
            using var cts = CloudRoundTrip(ct);
            var response = await _longRunningHttp
                .PostAsJsonAsync("api/live-share", new { hours }, JsonOptions, cts.Token)
                .ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                var state = await response.Content.ReadFromJsonAsync<LiveShareState>(JsonOptions, ct).ConfigureAwait(false);
                return (state, null);
            }

            LastError = SvarFejl(response);
            try
            {
                // The nested try makes a non-JSON error body report "server" instead of reaching
                // the outer catch and reporting "unreachable".
                var fejl = await response.Content.ReadFromJsonAsync<ErrorCode>(JsonOptions, ct).ConfigureAwait(false);
                return (null, fejl?.Code ?? "server");
            }
            catch { return (null, "server"); }
        }
        catch (Exception ex)
        {
            // This catch also takes cancellations, including the caller's own, so those report
            // "unreachable" as well.
            LastError = HttpFailure.Describe(ex);
            return (null, "unreachable");
        }
    }

    public async Task<AssistantAskResponse?> AskAssistantAsync(object request, CancellationToken ct = default)
    {
        try
        {
            // The linked source adds a three-minute limit on top of the caller's token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromMinutes(3));

            using var response = await _longRunningHttp
                .PostAsJsonAsync("api/assistant/ask", request, JsonOptions, cts.Token)
                .ConfigureAwait(false);

            // Names the answering side in the messages: "skyen" when TalerMedSkyen is set,
            // otherwise "SELTABEX".
            var adresse = TalerMedSkyen ? "skyen" : "SELTABEX";
            if (!response.IsSuccessStatusCode)
            {
                // A 404 with TalerMedSkyen false also gets the update hint. For example, the
                // Detail reads "SELTABEX svarede HTTP 404 Not Found - SELTABEX kender ikke
                // assistenten endnu (opdatér SELTABEX)".
                return new AssistantAskResponse
                {
                    Status = "error",
                    Code = "failed",
                    Detail = $"{adresse} svarede HTTP {(int)response.StatusCode} {response.ReasonPhrase}"
                             + (response.StatusCode == System.Net.HttpStatusCode.NotFound && !TalerMedSkyen
                                ? " - SELTABEX kender ikke assistenten endnu (opdatér SELTABEX)"
                                : "")
                };
            }

            // A null body, such as the JSON literal null, becomes a "tomt svar" error. Every path
            // therefore either returns a response object or rethrows.
            return await response.Content
                .ReadFromJsonAsync<AssistantAskResponse>(JsonOptions, cts.Token)
                .ConfigureAwait(false) ?? new AssistantAskResponse
                {
                    Status = "error",
                    Code = "failed",
                    Detail = $"{adresse} sendte et tomt svar"
                };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a caller cancellation propagates, so the caller sees its own cancel as an
            // exception rather than an error object.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation, including the three-minute limit, is reported as a timeout
            // with code "unreachable".
            return new AssistantAskResponse
            {
                Status = "error",
                Code = "unreachable",
                Detail = "Timeout - intet svar inden for 3 minutter"
            };
        }
        catch (Exception ex)
        {
            // The Detail combines the exception type and message, for example
            // "HttpRequestException: ...".
            return new AssistantAskResponse
            {
                Status = "error",
                Code = "unreachable",
                Detail = ex.GetType().Name + ": " + ex.Message
            };
        }
    }

    /// <summary>
    /// A null or whitespace order gives the bare path. Otherwise the order is escaped into the
    /// query. A 20-second limit applies, failures return null without LastError, and a caller
    /// cancellation is rethrown.
    /// </summary>
    public async Task<AssistantCreditStatus?> GetAssistantCreditsAsync(
        string? order = null, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            var path = string.IsNullOrWhiteSpace(order)
                ? "api/assistant/credits"
                : "api/assistant/credits?order=" + Uri.EscapeDataString(order);
            using var response = await _longRunningHttp.GetAsync(path, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<AssistantCreditStatus>(JsonOptions, cts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Saldoen for SMS-meldinger.
    /// </summary>
    public async Task<SmsCreditStatus?> GetSmsCreditsAsync(
        string? order = null, CancellationToken ct = default)
    {
        // Follows the same pattern as GetAssistantCreditsAsync, but also records LastError for
        // status and exception failures, after clearing it at the start.
        LastError = null;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            var path = string.IsNullOrWhiteSpace(order)
                ? "api/sms/credits"
                : "api/sms/credits?order=" + Uri.EscapeDataString(order);
            using var response = await _longRunningHttp.GetAsync(path, cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastError = HttpFailure.Describe(response);
                return null;
            }
            return await response.Content.ReadFromJsonAsync<SmsCreditStatus>(JsonOptions, cts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    /// <summary>
    /// The culture comes from Strings.Language rather than CurrentUICulture. Failures return a
    /// result with Status "error" instead of null: a non-success status, a null body ("Empty
    /// response"), or an exception, including the 60-second limit. Only a caller cancellation is
    /// rethrown.
    /// </summary>
    public async Task<SmsCheckoutResult?> StartSmsCheckoutAsync(string sku, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(60));
            using var response = await _longRunningHttp
                .PostAsJsonAsync("api/sms/credits/checkout", new { sku, culture = Seltabex.Display.Core.Strings.Language }, JsonOptions, cts.Token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return new SmsCheckoutResult
                {
                    Status = "error",
                    Detail = HttpFailure.Describe(response)
                };
            }

            return await response.Content.ReadFromJsonAsync<SmsCheckoutResult>(JsonOptions, cts.Token)
                .ConfigureAwait(false) ?? new SmsCheckoutResult { Status = "error", Detail = "Empty response" };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new SmsCheckoutResult { Status = "error", Detail = HttpFailure.Describe(ex) };
        }
    }
}
