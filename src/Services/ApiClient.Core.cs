/*
 * Wraps HTTP calls to the SELTABEX API in two HttpClient instances: a short-timeout one for
 * ordinary calls and a long-running one that every radar module call uses. Both are rebuilt
 * whenever the base address or the short timeout changes, and each rebuild reapplies the stored
 * bearer token and access code. A base path ending in /remote switches the route: the access-code
 * header is withheld, lock and Victron device/charger calls go through ViaBaadenAsync, and
 * shore-power settings are saved with POST instead of PUT. Failures come back as null, false,
 * default or an enum value, with the reason kept in LastError or LastAccessError instead of being
 * thrown.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Seltabex.Api.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// Client to SELTABEX's api. The API address can be changed during use; the
/// clients are then replaced (BaseUrlChanged).
/// </summary>
public sealed partial class ApiClient : IApiClient
{
    /// <summary>
    /// Applies only to _http; changing it through RequestTimeout rebuilds both clients.
    /// </summary>
    private TimeSpan _requestTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Replaced rather than changed in place when the address or timeout changes, so code that kept
    /// an earlier instance still holds the old address and headers.
    /// </summary>
    private HttpClient _http;
    private Uri? _baseAddress;
    /// <summary>
    /// Kept so that a rebuilt client gets the same Authorization header as the one it replaces.
    /// </summary>
    private AuthenticationHeaderValue? _authorization;

    public string? BaseUrl
    {
        // Returns the normalized form, so an address set without a trailing slash reads back with
        // one.
        get => _baseAddress?.ToString();
        set
        {
            var parsed = string.IsNullOrWhiteSpace(value) ? null : new Uri(value.TrimEnd('/') + "/");
            // Uri equality compares values, so setting the same address again neither rebuilds the
            // clients nor raises the event.
            if (parsed == _baseAddress)
            {
                return;
            }

            _baseAddress = parsed;
            // The clients are rebuilt before the event fires, so handlers already see the new
            // address.
            RecreateClients();
            BaseUrlChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Raised only when the normalized address actually changes, after the clients have been
    /// replaced.
    /// </summary>
    public event EventHandler? BaseUrlChanged;

    /// <summary>
    /// Basisadressen ender på /remote: kaldene går gennem skyen, ikke direkte
    /// til båden.
    /// </summary>
    private bool TalerMedSkyen
    {
        get
        {
            var basis = _baseAddress;
            // "/remote/" and "/api/Remote" give true, since the trailing slash is trimmed and case
            // is ignored; "/remotes" and a null address give false.
            return basis is not null &&
                   basis.AbsolutePath.TrimEnd('/')
                        .EndsWith("/remote", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The token as last set, or null when it was blank; the BearerToken property itself can only
    /// be written.
    /// </summary>
    public string? BearerTokenValue { get; private set; }

    public string? BearerToken
    {
        set
        {
            BearerTokenValue = string.IsNullOrWhiteSpace(value) ? null : value;
            // A blank token removes the Authorization header; the stored value is what
            // CreateClient applies to later rebuilds.
            _authorization = string.IsNullOrWhiteSpace(value)
                ? null
                : new AuthenticationHeaderValue("Bearer", value);
            // Written to both current clients immediately, so the token takes effect without a
            // rebuild.
            _http.DefaultRequestHeaders.Authorization = _authorization;
            _longRunningHttp.DefaultRequestHeaders.Authorization = _authorization;
        }
    }

    /// <summary>
    /// Timeout for short calls. The long-running client has its own, longer one.
    /// </summary>
    public TimeSpan RequestTimeout
    {
        get => _requestTimeout;
        set
        {
            // Equal values skip the rebuild, so setting the current timeout again costs nothing.
            if (value == _requestTimeout)
            {
                return;
            }

            // Stored before the rebuild because RecreateClients reads _requestTimeout.
            _requestTimeout = value;
            RecreateClients();
        }
    }

    /// <summary>Why the last call came back empty - for a trustworthy status line.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Built like _http but with LongRunningTimeout. RadarSendAsync sends every radar module call
    /// through this client.
    /// </summary>
    private HttpClient _longRunningHttp;

    /// <summary>
    /// Both clients start without a base address, so IkkeForbundet and RadarSendAsync report "not
    /// connected" until BaseUrl is set.
    /// </summary>
    public ApiClient()
    {
        _http = CreateClient(_requestTimeout);
        _longRunningHttp = CreateClient(LongRunningTimeout);
    }

    /// <summary>
    /// Short connection lifetime and a bounded idle time: a dropped WiFi connection must
    /// not leave the app hanging on a dead socket.
    /// </summary>
    internal static HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        ConnectTimeout = TimeSpan.FromSeconds(5),
    };

    /// <summary>Nøglen er blevet afvist af fjernlaget (RejectionWatch).</summary>
    public event EventHandler? RemoteKeyRejected;

    /// <summary>
    /// Builds a client carrying the current address and the stored bearer and access-code headers,
    /// so a rebuilt client matches whatever was set earlier.
    /// </summary>
    private HttpClient CreateClient(TimeSpan timeout)
    {
        // Each client gets its own fresh handler, wrapped in RejectionWatch together with this
        // instance.
        var client = new HttpClient(new RejectionWatch(CreateHandler(), this))
        {
            Timeout = timeout,
            BaseAddress = _baseAddress,
        };
        client.DefaultRequestHeaders.Authorization = _authorization;
        ApplyAccessCode(client);
        return client;
    }

    // ---- Låsen (adgangskoden) --------------------------------------------------

    private const string AccessCodeHeader = "X-Seltabex-Code";

    /// <summary>
    /// Kept in every mode; whether it is sent is decided per client by ApplyAccessCode.
    /// </summary>
    private string? _accessCode;

    /// <summary>
    /// Kodens aktuelle værdi (null hvis ikke sat). Kun via bådens lokale
    /// adresse: gennem skyen sendes den ikke.
    /// </summary>
    public string? AccessCodeValue => TalerMedSkyen ? null : _accessCode;

    /// <summary>
    /// Sætter koden på begge klienter og på MapPageUrl.
    /// </summary>
    public string? AccessCode
    {
        set
        {
            // A blank code becomes null, which makes ApplyAccessCode remove the header.
            _accessCode = string.IsNullOrWhiteSpace(value) ? null : value;
            ApplyAccessCode(_http);
            ApplyAccessCode(_longRunningHttp);
            // MapPageUrl receives AccessCodeValue, which is null in remote mode even when a code
            // is stored.
            MapPageUrl.AccessCode = AccessCodeValue;
        }
    }

    /// <summary>
    /// Reads the mode from the current _baseAddress, so CreateClient must call it after the address
    /// is known.
    /// </summary>
    private void ApplyAccessCode(HttpClient client)
    {
        // Removing first means repeated calls replace the header instead of adding a second value.
        client.DefaultRequestHeaders.Remove(AccessCodeHeader);
        var code = _accessCode;
        if (code is not null && !TalerMedSkyen)
        {
            // TryAddWithoutValidation sends the code exactly as given, without header-format
            // checks.
            client.DefaultRequestHeaders.TryAddWithoutValidation(AccessCodeHeader, code);
        }
    }

    /// <summary>
    /// Bådens navn fra låsestationen; er det tomt, bruges enhedens navn.
    /// null gennem skyen.
    /// </summary>
    public async Task<string?> GetAccessBoatNameAsync(CancellationToken ct = default)
    {
        // In remote mode no request is made at all.
        if (TalerMedSkyen)
        {
            return null;
        }

        var info = await GetAsync<AccessInfo>("api/access", ct).ConfigureAwait(false);
        // Falls back to DeviceName when BoatName is null or blank. A missing response (info is
        // null) gives null.
        return string.IsNullOrWhiteSpace(info?.BoatName) ? info?.DeviceName : info.BoatName;
    }

    /// <summary>
    /// Bådens navn og enhedens navn fra låsestationen. null gennem skyen eller
    /// når intet svar kom.
    /// </summary>
    public async Task<(string? BoatName, string? DeviceName)?> GetAccessIdentityAsync(CancellationToken ct = default)
    {
        // Returns null without a request in remote mode, just like the boat-name lookup.
        if (TalerMedSkyen)
        {
            return null;
        }

        var info = await GetAsync<AccessInfo>("api/access", ct).ConfigureAwait(false);
        // null means that no AccessInfo arrived; the tuple's names can still be null individually.
        return info is null ? null : (info.BoatName, info.DeviceName);
    }

    /// <summary>
    /// Låsen: true = lukket. null gennem skyen, eller når intet svar kom.
    /// </summary>
    public async Task<bool?> GetAccessClosedAsync(CancellationToken ct = default) =>
        TalerMedSkyen ? null
            : (await GetAsync<AccessInfo>("api/access", ct).ConfigureAwait(false))?.Closed;

    /// <summary>
    /// Hvorfor det sidste kald til låsen fejlede (HTTP-status og adresse,
    /// tidsgrænse, eller ingen adresse).
    /// </summary>
    public string? LastAccessError { get; private set; }

    /// <summary>Adressen, fejlbeskederne peger på.</summary>
    private string Hvor
    {
        get
        {
            var basis = _http.BaseAddress;
            return basis is null ? "(ingen adresse)" : $"{basis.Host}:{basis.Port}";
        }
    }

    /// <summary>
    /// Et svar låsen ikke kender: status, adresse og bådens besked ("message"),
    /// ellers begyndelsen af kroppen.
    /// </summary>
    private async Task<AccessCodeCheck> UkendtSvarAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Stays null when the body cannot be read, leaving only status and address in the error
        // text.
        string? besked = null;
        try
        {
            var body = (await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
            try
            {
                // A JSON object without "message" leaves besked null. A body that is not JSON
                // falls to the catch below and is shown raw.
                using var json = JsonDocument.Parse(body);
                if (json.RootElement.ValueKind == JsonValueKind.Object &&
                    json.RootElement.TryGetProperty("message", out var msg))
                {
                    // A "message" value that is neither a string nor null makes GetString throw,
                    // and the catch then uses the raw body instead.
                    besked = msg.GetString();
                }
            }
            catch
            {
                // Long bodies are cut to 160 characters plus an ellipsis; a 200-character body
                // shows its first 160.
                besked = body.Length > 160 ? body[..160] + "…" : body;
            }
        }
        catch
        {
            // Kroppen kunne ikke læses.
        }

        // A 500 with message "disk full" gives "HTTP 500 Internal Server Error fra host:80 - disk
        // full".
        LastAccessError = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} fra {Hvor}" +
                          (string.IsNullOrWhiteSpace(besked) ? "" : $" - {besked}");
        // Whatever the status, the result is Unreachable; the details are only in LastAccessError.
        return AccessCodeCheck.Unreachable;
    }

    /// <summary>
    /// Undtagelse under kaldet: timeout-teksten nævner adressen, der ikke svarede.
    /// </summary>
    private AccessCodeCheck Undtagelse(Exception ex)
    {
        // Both an HttpClient timeout and cancellation through ct are OperationCanceledException,
        // so both get the timeout text. Other exceptions show the inner exception's message when
        // there is one.
        LastAccessError = ex is OperationCanceledException
            ? $"Intet svar fra {Hvor} inden for tidsgrænsen"
            : $"{ex.GetType().Name} mod {Hvor}: {(ex.InnerException ?? ex).Message}";
        return AccessCodeCheck.Unreachable;
    }

    /// <summary>Ingen adresse: der er intet at ringe til.</summary>
    private bool IkkeForbundet()
    {
        // When an address exists, this also clears a stale LastAccessError before the new call.
        LastAccessError = _http.BaseAddress is null ? "Appen er ikke forbundet til nogen SELTABEX" : null;
        return LastAccessError is not null;
    }

    /// <summary>
    /// Kaldet til låsen: direkte til båden, eller gennem skyen via båden
    /// (højst AccessViaBoatMax).
    /// </summary>
    private async Task<HttpResponseMessage?> PostAccessAsync(string path, object? body, CancellationToken ct)
    {
        if (!TalerMedSkyen)
        {
            // Direct mode posts straight to the boat over _http.
            return await _http.PostAsJsonAsync(path, body, JsonOptions, ct).ConfigureAwait(false);
        }

        // ViaBaadenAsync gets a factory, so it can send the POST itself with its own token,
        // bounded by AccessViaBoatMax.
        var via = await ViaBaadenAsync(token => _http.PostAsJsonAsync(path, body, JsonOptions, token),
            AccessViaBoatMax, ct).ConfigureAwait(false);
        if (via is null)
        {
            // A null result is reported as the boat not having fetched the call yet.
            LastAccessError = "SELTABEX har ikke hentet kaldet fra skyen endnu";
        }

        return via;
    }

    /// <summary>
    /// Prøv adgangskoden.
    /// </summary>
    public async Task<AccessCodeCheck> VerifyAccessCodeAsync(string code, CancellationToken ct = default)
    {
        // No address means no request is made; IkkeForbundet has already set LastAccessError.
        if (IkkeForbundet())
        {
            return AccessCodeCheck.Unreachable;
        }

        try
        {
            // The code is sent as a JSON object serialized with JsonOptions.
            using var response = await PostAccessAsync("api/access/verify", new { code }, ct).ConfigureAwait(false);
            // A null response gives Unreachable, with the reason already set by PostAccessAsync.
            // Statuses not listed go through UkendtSvarAsync, which records them.
            return response is null ? AccessCodeCheck.Unreachable : response.StatusCode switch
            {
                System.Net.HttpStatusCode.OK => AccessCodeCheck.Ok,
                System.Net.HttpStatusCode.Unauthorized => AccessCodeCheck.Wrong,
                System.Net.HttpStatusCode.TooManyRequests => AccessCodeCheck.LockedOut,
                // Direkte mod båden regnes 404 som godkendt.
                System.Net.HttpStatusCode.NotFound when !TalerMedSkyen => AccessCodeCheck.Ok,
                _ => await UkendtSvarAsync(response, ct).ConfigureAwait(false),
            };
        }
        catch (Exception ex)
        {
            // Covers timeouts and transport errors alike; Undtagelse records the reason.
            return Undtagelse(ex);
        }
    }

    /// <summary>
    /// Lukker eller åbner låsen. 400 = den nye kode er for kort.
    /// </summary>
    public async Task<AccessCodeCheck> SetAccessLockAsync(bool closed, string code, string currentCode, CancellationToken ct = default)
    {
        // Same guard as VerifyAccessCodeAsync: nothing is sent without an address.
        if (IkkeForbundet())
        {
            return AccessCodeCheck.Unreachable;
        }

        try
        {
            // Carries the desired state, the new code and the current code in one body.
            using var response = await PostAccessAsync("api/access", new { closed, code, currentCode }, ct).ConfigureAwait(false);
            // Unlike verify there is no 404 case here, so 404 falls through to UkendtSvarAsync as
            // Unreachable.
            return response is null ? AccessCodeCheck.Unreachable : response.StatusCode switch
            {
                System.Net.HttpStatusCode.OK => AccessCodeCheck.Ok,
                System.Net.HttpStatusCode.Unauthorized => AccessCodeCheck.Wrong,
                System.Net.HttpStatusCode.TooManyRequests => AccessCodeCheck.LockedOut,
                System.Net.HttpStatusCode.BadRequest => AccessCodeCheck.TooShort,
                _ => await UkendtSvarAsync(response, ct).ConfigureAwait(false),
            };
        }
        catch (Exception ex)
        {
            return Undtagelse(ex);
        }
    }

    /// <summary>
    /// Used whenever the address or timeout changes; the new clients take the stored timeout, token
    /// and code.
    /// </summary>
    private void RecreateClients()
    {
        _http = CreateClient(_requestTimeout);
        _longRunningHttp = CreateClient(LongRunningTimeout);
        // Refreshed here because AccessCodeValue depends on the remote mode, which can change with
        // the address.
        MapPageUrl.AccessCode = AccessCodeValue;
    }

    /// <summary>Info om SELTABEX (api/remote/info).</summary>
    public Task<RemoteInfo?> GetRemoteInfoAsync(CancellationToken ct = default) =>
        GetAsync<RemoteInfo>("api/remote/info", ct);

    /// <summary>
    /// These getters only pass a fixed path and result type to GetAsync and never check the remote
    /// mode.
    /// </summary>
    public Task<List<EngineSummary>?> GetEnginesAsync(CancellationToken ct = default) =>
        GetAsync<List<EngineSummary>>("api/nmea2000/engines", ct);

    public Task<List<BatteryValue>?> GetBatteriesAsync(CancellationToken ct = default) =>
        GetAsync<List<BatteryValue>>("api/nmea2000/batteries", ct);

    public Task<List<FluidLevelValue>?> GetTanksAsync(CancellationToken ct = default) =>
        GetAsync<List<FluidLevelValue>>("api/nmea2000/tanks", ct);

    public Task<SpeedInfo?> GetSpeedAsync(CancellationToken ct = default) =>
        GetAsync<SpeedInfo>("api/nmea2000/speed", ct);

    public Task<CourseInfo?> GetCourseAsync(CancellationToken ct = default) =>
        GetAsync<CourseInfo>("api/nmea2000/course", ct);

    public Task<DepthInfo?> GetDepthAsync(CancellationToken ct = default) =>
        GetAsync<DepthInfo>("api/nmea2000/depth", ct);

    public Task<AutopilotStatus?> GetAutopilotStatusAsync(CancellationToken ct = default) =>
        GetAsync<AutopilotStatus>("api/nmea2000/autopilot", ct);

    public Task<RudderInfo?> GetRudderAsync(CancellationToken ct = default) =>
        GetAsync<RudderInfo>("api/nmea2000/rudder", ct);

    public Task<ShorePowerInfo?> GetShorePowerAsync(CancellationToken ct = default) =>
        GetAsync<ShorePowerInfo>("api/shorepower", ct);

    public Task<SolarInfo?> GetVictronSolarAsync(CancellationToken ct = default) =>
        GetAsync<SolarInfo>("api/victron/solar", ct);

    /// <summary>
    /// Victron-enhederne. Gennem skyen hentes de via båden (højst VictronViaBoatMax).
    /// </summary>
    public Task<VictronDevicesInfo?> GetVictronDevicesAsync(CancellationToken ct = default) =>
        TalerMedSkyen ? GetViaBaadenAsync<VictronDevicesInfo>("api/victron/devices", VictronViaBoatMax, ct)
            : GetAsync<VictronDevicesInfo>("api/victron/devices", ct);

    /// <summary>
    /// Gemmer en solcellelader (mac, navn, nøgle). null = fejl; LastError holder
    /// bådens besked, hvis den gav én.
    /// </summary>
    public async Task<SolarInfo?> SaveVictronChargerAsync(string mac, string? name, string? key, CancellationToken ct = default)
    {
        // Every failure path returns null; only LastError tells the cases apart.
        try
        {
            HttpResponseMessage? sent;
            // Remote mode sends the same POST through ViaBaadenAsync, bounded by
            // VictronViaBoatMax.
            if (TalerMedSkyen)
            {
                sent = await ViaBaadenAsync(c => _http.PostAsJsonAsync("api/victron/chargers",
                    new { mac, name, key }, JsonOptions, c), VictronViaBoatMax, ct).ConfigureAwait(false);
            }
            else
            {
                sent = await _http.PostAsJsonAsync("api/victron/chargers",
                    new { mac, name, key }, JsonOptions, ct).ConfigureAwait(false);
            }

            // Taking ownership here disposes the response on every path after this point.
            using var response = sent;
            if (response is null)
            {
                // A null from ViaBaadenAsync returns null and leaves LastError as it was.
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                string? message = null;
                try
                {
                    // The root's kind is not checked first, so a non-object body makes
                    // TryGetProperty throw, and the catch then leaves message null.
                    using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                    if (json.RootElement.TryGetProperty("message", out var msg))
                    {
                        message = msg.GetString();
                    }
                }
                catch
                {
                    // Ingen læsbar besked i kroppen.
                }

                // The boat's message wins; without one, HttpFailure.Describe supplies the text.
                LastError = message ?? HttpFailure.Describe(response);
                return null;
            }

            LastError = null;
            // A body that fails to deserialize throws into the outer catch, which sets LastError.
            return await response.Content.ReadFromJsonAsync<SolarInfo>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    /// <summary>
    /// Fjerner en lader igen. Gennem skyen går kaldet via båden.
    /// </summary>
    public async Task<bool> RemoveVictronChargerAsync(string mac, CancellationToken ct = default)
    {
        try
        {
            // The MAC is escaped as a single path segment, so "AA:BB" becomes "AA%3ABB".
            var path = "api/victron/chargers/" + Uri.EscapeDataString(mac);
            HttpResponseMessage? sent;
            if (TalerMedSkyen)
            {
                sent = await ViaBaadenAsync(c => _http.DeleteAsync(path, c), VictronViaBoatMax, ct).ConfigureAwait(false);
            }
            else
            {
                sent = await _http.DeleteAsync(path, ct).ConfigureAwait(false);
            }

            using var response = sent;
            if (response is null)
            {
                return false;
            }

            // Any non-success status gives false, and its description goes into LastError.
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return false;
        }
    }

    // ---- Radarmodulerne ----------------------------------------------------------

    /// <summary>Serienummeret som én sti-del.</summary>
    private static string RadarPath(string serial, string? rest = null) =>
        "api/radar/modules/" + Uri.EscapeDataString(serial) + (rest is null ? "" : "/" + rest);

    /// <summary>
    /// Kald mod radarmodulerne over den langsomme klient. Ved fejl holder LastError
    /// kroppens "error" eller HTTP-beskrivelsen. For bool betyder et vellykket svar
    /// true; en tom krop giver default.
    /// </summary>
    private async Task<T?> RadarSendAsync<T>(Func<HttpClient, CancellationToken, Task<HttpResponseMessage>> send, CancellationToken ct)
    {
        // Without an address this returns default and leaves LastError untouched.
        if (_longRunningHttp.BaseAddress is null)
        {
            return default;
        }

        try
        {
            // The client is passed into send, which ties every radar call to the long-running
            // timeout.
            using var response = await send(_longRunningHttp, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                string? code = null;
                try
                {
                    using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                    // Reads "error", not the "message" used elsewhere; a non-object body is
                    // skipped by the kind check.
                    if (json.RootElement.ValueKind == JsonValueKind.Object &&
                        json.RootElement.TryGetProperty("error", out var err))
                    {
                        code = err.GetString();
                    }
                }
                catch
                {
                    // Ingen læsbar fejlkode i kroppen.
                }

                LastError = code ?? HttpFailure.Describe(response);
                return default;
            }

            LastError = null;

            // For bool, any success is true without reading the body, so false covers failure and
            // the no-address case alike.
            if (typeof(T) == typeof(bool))
            {
                return (T)(object)true;
            }

            // A zero Content-Length gives default without parsing. An unknown length (null) is
            // still read, so an empty body of unknown length ends in the catch.
            return response.Content.Headers.ContentLength == 0L
                ? default
                : await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return default;
        }
    }

    /// <summary>Alle radar-moduler.</summary>
    public Task<RadarModuleList?> GetRadarModulesAsync(CancellationToken ct = default) =>
        GetAsync<RadarModuleList>("api/radar/modules", ct);

    public Task<List<RadarDeviceListItem>?> GetRadarDevicesAsync(CancellationToken ct = default) =>
        GetAsync<List<RadarDeviceListItem>>("api/radar/devices", ct);

    public Task<RadarModuleConfigInfo?> GetRadarModuleConfigAsync(string serial, CancellationToken ct = default) =>
        RadarSendAsync<RadarModuleConfigInfo>((http, c) => http.GetAsync(RadarPath(serial, "config"), c), ct);

    /// <summary>
    /// Serializing with the runtime type includes the properties of whatever concrete object is
    /// passed as update.
    /// </summary>
    public Task<RadarModuleActionResult?> SetRadarModuleConfigAsync(string serial, object update, CancellationToken ct = default) =>
        RadarSendAsync<RadarModuleActionResult>((http, c) =>
            http.PutAsync(RadarPath(serial, "config"), JsonContent.Create(update, update.GetType(), options: RadarJson), c), ct);

    public Task<RadarModuleDiagnosticsInfo?> GetRadarModuleDiagnosticsAsync(string serial, CancellationToken ct = default) =>
        RadarSendAsync<RadarModuleDiagnosticsInfo>((http, c) => http.GetAsync(RadarPath(serial, "diagnostics"), c), ct);

    /// <summary>
    /// lines is placed in the query as an int, so it needs no escaping.
    /// </summary>
    public Task<List<string>?> GetRadarModuleLogAsync(string serial, int lines, CancellationToken ct = default) =>
        RadarSendAsync<List<string>>((http, c) => http.GetAsync(RadarPath(serial, $"log?lines={lines}"), c), ct);

    /// <summary>
    /// Without a body the POST has no content. command is inserted unescaped, so it can contain
    /// further path segments.
    /// </summary>
    public Task<RadarModuleActionResult?> RadarModuleCommandAsync(string serial, string command, object? body = null, CancellationToken ct = default) =>
        RadarSendAsync<RadarModuleActionResult>((http, c) =>
            body is null
                ? http.PostAsync(RadarPath(serial, command), null, c)
                : http.PostAsync(RadarPath(serial, command), JsonContent.Create(body, body.GetType(), options: RadarJson), c), ct);

    /// <summary>
    /// Glemmer modulet; med reset sendes ?reset=true med.
    /// </summary>
    public Task<bool> ForgetRadarModuleAsync(string serial, bool reset, CancellationToken ct = default) =>
        RadarSendAsync<bool>((http, c) => http.DeleteAsync(RadarPath(serial, null) + (reset ? "?reset=true" : ""), c), ct);

    /// <summary>
    /// Parrer et modul via Bluetooth-adressen. Returnerer serienummeret, null ved fejl.
    /// </summary>
    public async Task<string?> PairRadarModuleAsync(string bluetoothAddress, bool takeover, CancellationToken ct = default)
    {
        // The caller's JSON is deserialized into JsonElement; on failure or no address this is
        // default, whose ValueKind is Undefined.
        var json = await RadarSendAsync<JsonElement>((http, c) =>
            HttpClientJsonExtensions.PostAsJsonAsync(http, "api/radar/modules/pair", new { bluetoothAddress, takeover }, RadarJson, c), ct).ConfigureAwait(false);
        // {"serial":"R1"} gives "R1" and {"serial":null} gives "". A missing property, a
        // non-object or a failed call gives null.
        return json.ValueKind == JsonValueKind.Object && json.TryGetProperty("serial", out var s)
            ? s.GetString() ?? ""
            : null;
    }

    public Task<RadarAppPairingPackage?> CreateRadarAppPairingAsync(CancellationToken ct = default) =>
        RadarSendAsync<RadarAppPairingPackage>((http, c) => http.PostAsync("api/radar/modules/app-pairing", null, c), ct);

    /// <summary>
    /// The ticket is escaped as one path segment before "/done" is added.
    /// </summary>
    public Task<bool> CompleteRadarAppPairingAsync(string ticket, string serial, CancellationToken ct = default) =>
        RadarSendAsync<bool>((http, c) =>
            HttpClientJsonExtensions.PostAsJsonAsync(http, "api/radar/modules/app-pairing/" + Uri.EscapeDataString(ticket) + "/done", new { serial }, RadarJson, c), ct);

    /// <summary>
    /// hours goes into the query as an int; the window itself is chosen by the server.
    /// </summary>
    public Task<ShorePowerHistory?> GetShorePowerHistoryAsync(int hours, CancellationToken ct = default) =>
        GetAsync<ShorePowerHistory>($"api/shorepower/history?hours={hours}", ct);

    public Task<ShorePowerUsage?> GetShorePowerUsageAsync(int days, CancellationToken ct = default) =>
        GetAsync<ShorePowerUsage>($"api/shorepower/usage?days={days}", ct);

    /// <summary>
    /// Sends the admin limits to SELTABEX; returns the settings as SELTABEX now holds them
    /// (or the sent ones if the answer can't be read). null = fejl (LastError).
    /// Direkte med PUT, gennem skyen med POST til settings/save.
    /// </summary>
    public async Task<ShorePowerSettings?> SetShorePowerSettingsAsync(ShorePowerSettings settings, CancellationToken ct = default)
    {
        try
        {
            HttpResponseMessage response;
            if (TalerMedSkyen)
            {
                // Remote mode posts to settings/save, while direct mode uses PUT on settings.
                response = await _http.PostAsJsonAsync("api/shorepower/settings/save", settings, JsonOptions, ct).ConfigureAwait(false);
            }
            else
            {
                response = await _http.PutAsJsonAsync("api/shorepower/settings", settings, JsonOptions, ct).ConfigureAwait(false);
            }

            // LastError is set on both outcomes, so a success clears any earlier error.
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            try
            {
                // A null body falls back to the settings that were sent.
                return await response.Content.ReadFromJsonAsync<ShorePowerSettings>(JsonOptions, ct).ConfigureAwait(false) ?? settings;
            }
            catch (Exception)
            {
                // An unreadable success body also returns the sent settings, and LastError stays
                // null.
                return settings;
            }
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }

    public Task<List<BusDevice>?> GetBusDevicesAsync(CancellationToken ct = default) =>
        GetAsync<List<BusDevice>>("api/nmea2000/devices", ct);

    /// <summary>
    /// The source number becomes a path segment as an int.
    /// </summary>
    public Task<List<BusDeviceData>?> GetBusDeviceDataAsync(int source, CancellationToken ct = default) =>
        GetAsync<List<BusDeviceData>>($"api/nmea2000/devices/{source}/data", ct);

    public Task<WindStatus?> GetWindAsync(CancellationToken ct = default) =>
        GetAsync<WindStatus>("api/nmea2000/wind", ct);

    /// <summary>
    /// Autopiloten til eller fra. true = SELTABEX tog imod kommandoen;
    /// LastAutopilotOutcome fortæller, hvad autopiloten svarede.
    /// </summary>
    public async Task<bool> SetAutopilotEngagedAsync(bool engage, CancellationToken ct = default)
    {
        try
        {
            // This call is not routed by mode: it always goes to _http directly.
            var response = await HttpClientJsonExtensions.PostAsJsonAsync(_http, "api/nmea2000/autopilot/command", new { engage }, JsonOptions, ct).ConfigureAwait(false);
            LastError = response.IsSuccessStatusCode ? null : HttpFailure.Describe(response);
            // OutcomeOf is evaluated for both successful and failed responses.
            LastAutopilotOutcome = OutcomeOf(response);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            // An exception sets the outcome to Failed, so it never keeps the value from a previous
            // command.
            LastAutopilotOutcome = AutopilotOutcome.Failed;
            return false;
        }
    }

    /// <summary>Udfaldet af den seneste autopilot-kommando.</summary>
    public AutopilotOutcome LastAutopilotOutcome { get; private set; }
}
