/*
 * Keeps LiveDataStore fed from the box in a background loop. Start launches RunAsync, which on
 * each pass calls FindBoxAsync when no address is set and the app is not remote, then refreshes
 * and waits. RefreshNowAsync runs one poll at a time through a one-slot semaphore. PollOnceAsync
 * asks GetLiveAsync for the whole envelope, and once a box proves to lack it, falls back to
 * PollPiecesAsync and remembers that in _oldBox. Failures are counted in _failures, and both that
 * counter and _oldBox reset whenever the API client's base URL changes.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Seltabex.Api.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// Finder boksen (gemt adresse, ellers en søgning på nettet — kun når ingen adresse er gemt),
/// og henter dens data ind i LiveDataStore hvert andet sekund (gennem skyen hvert tiende).
///
/// Ét kald: GET api/live?deviceId=… giver en JSON-kuvert med delene engines, batteries, tanks,
/// speed, course, depth, autopilot, wind, rudder, shorePower, shellyDevices, status, boatSettings,
/// position, license, weatherSettings, sensorNames, alarmSettings, activeAlarms, manOverboard,
/// ais, gnss, navigation, routeAutopilot, solar, busData, screens, tripQueue, dscIncoming, media, dsc.
/// En ældre boks uden api/live (404/405) spørges i stedet om delene én for én.
/// </summary>
public sealed class DataPollingService
{
    /// <summary>
    /// Port used both for network discovery and as the default port for a typed address.
    /// </summary>
    private const int BoxPort = 5000;
    /// <summary>
    /// After three failed polls in a row, the store is marked unreachable and remote access is
    /// offered.
    /// </summary>
    private const int FailuresBeforeUnreachable = 3;
    private static readonly TimeSpan LocalInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RemoteInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Wait after a failed scan. The loop's normal interval follows it, so locally scans come
    /// roughly 12 seconds apart.
    /// </summary>
    private static readonly TimeSpan ScanPause = TimeSpan.FromSeconds(10);

    private readonly IApiClient _api;
    private readonly ISettingsService _settings;
    private readonly LiveDataStore _store;
    private readonly RemoteConnectionState _remote;
    private readonly IApiDiscoveryService _discovery;
    private readonly AccessCodeService _access;
    /// <summary>
    /// A single slot, so polls from the loop and from ConnectToAsync never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Non-null while the loop runs; Start uses it to refuse a second loop.
    /// </summary>
    private CancellationTokenSource? _cts;
    private int _failures;
    /// <summary>
    /// Set once a box reports api/live as unknown. Cleared only by a base URL change.
    /// </summary>
    private bool _oldBox;

    public DataPollingService(IApiClient api, ISettingsService settings, LiveDataStore store,
        RemoteConnectionState remote, IApiDiscoveryService discovery, AccessCodeService access)
    {
        _api = api;
        _settings = settings;
        _store = store;
        _remote = remote;
        _discovery = discovery;
        _access = access;
        // A new address starts fresh: the new box is asked for api/live again, and failures count
        // from zero.
        _api.BaseUrlChanged += (_, _) => { _oldBox = false; _failures = 0; };
    }

    /// <summary>En lokal adresse, appen ikke skal bruge (fx en uaktiveret boks, mens vi er i skyen).</summary>
    public string? IgnoredLocalUrl { get; set; }

    /// <summary>Søgninger efter boksen i træk, der ikke fandt noget.</summary>
    public int ConsecutiveFailedScans { get; private set; }

    /// <summary>Boksen svarer ikke lokalt: tilbyd fjernadgang.</summary>
    public bool ShouldOfferRemote { get; private set; }

    /// <summary>
    /// Raised once per scan that finds nothing, after ConsecutiveFailedScans has grown.
    /// </summary>
    public event EventHandler? DiscoveryFailed;
    public event EventHandler? OfferRemoteChanged;

    public void Start()
    {
        // Calling Start while running does nothing.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        // Fire-and-forget; the loop ends only when its token is cancelled.
        _ = RunAsync(_cts.Token);
    }

    public void Stop()
    {
        // Cancelling wakes the loop's delay so it returns. A poll already in flight runs to
        // completion, because RefreshNowAsync takes no token.
        _cts?.Cancel();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A search happens only with no address and no remote connection.
                if (string.IsNullOrEmpty(_api.BaseUrl) && !_remote.IsRemote)
                    await FindBoxAsync(ct).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(_api.BaseUrl))
                    await RefreshNowAsync().ConfigureAwait(false);
                // The interval is chosen on each pass, so switching to or from remote takes effect
                // at the next wait.
                await Task.Delay(_remote.IsRemote ? RemoteInterval : LocalInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token ends it. Other cancellations, such as
                // HTTP timeouts, fall into the general catch.
                return;
            }
            catch (Exception ex)
            {
                // Any other error is logged under "Polling", and the loop goes on.
                DebugLog.Write("Polling", $"{ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>Den gemte adresse; kun når ingen er gemt, søges der på nettet.</summary>
    private async Task FindBoxAsync(CancellationToken ct)
    {
        // A saved address is used even if it does not answer; scanning happens only when nothing
        // is saved.
        var saved = _settings.GetApiBaseUrl();
        if (saved is not null)
        {
            // A saved address equal to IgnoredLocalUrl is not applied. BaseUrl then stays empty,
            // and this repeats on each pass without scanning.
            if (saved != IgnoredLocalUrl) _api.BaseUrl = saved;
            return;
        }
        // With an ignored address set and nothing saved, no scan runs either.
        if (IgnoredLocalUrl is not null) return;

        // Searches for the box on BoxPort; null here means nothing was found.
        var found = await _discovery.DiscoverAsync(BoxPort, null, ct).ConfigureAwait(false);
        if (found is null)
        {
            // Grows with each empty scan in a row, and is reset at the first success below.
            ConsecutiveFailedScans++;
            DiscoveryFailed?.Invoke(this, EventArgs.Empty);
            await Task.Delay(ScanPause, ct).ConfigureAwait(false);
            return;
        }

        ConsecutiveFailedScans = 0;
        // Saved before it is applied, so later starts use the address directly without scanning.
        _settings.SetApiBaseUrl(found);
        _api.BaseUrl = found;
    }

    /// <summary>Henter alt én gang nu (venter på en igangværende hentning).</summary>
    public async Task RefreshNowAsync()
    {
        // Waits without a token, so a caller queues behind any poll in progress.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await PollOnceAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task PollOnceAsync()
    {
        // Captured so the result can be dropped if the address changes during the poll.
        var url = _api.BaseUrl;
        if (string.IsNullOrEmpty(url)) return;
        // The remote flag is read once at the start, so the whole poll is judged by that mode.
        var remote = _remote.IsRemote;

        // For a box already known to lack api/live, LiveSvar.UkendtKald is used instead of calling
        // GetLiveAsync again.
        var live = _oldBox ? LiveSvar.UkendtKald
            : await _api.GetLiveAsync(_settings.GetOrCreateDeviceId()).ConfigureAwait(false);
        bool ok;
        // No envelope at all counts as a failed poll.
        if (live is null) ok = false;
        else if (live.Ukendt)
        {
            // Remembered so later polls skip straight to the piece-by-piece requests.
            _oldBox = true;
            ok = await PollPiecesAsync().ConfigureAwait(false);
        }
        else
        {
            ApplyLive(live);
            ok = true;
        }

        // Nothing further is updated, neither the failure count nor the remote offer, for an
        // answer from an address that has since changed.
        if (_api.BaseUrl != url) return;   // skiftet imens — svaret hører til den gamle adresse
        // Success resets the count. Because the test is equality, the store is marked unreachable
        // once, on the third failure in a row, and not again on the fourth or fifth.
        if (ok) _failures = 0;
        else if (++_failures == FailuresBeforeUnreachable)
            _store.Apply(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, reachable: false);
        // Et ventende Wi-Fi-skift bekræftes, når boksen svarer (på sit nye net); bekræftet ⇒ tokenet ryddes.
        if (ok && _settings.GetPendingWifiSwitchToken() is { } token
            && (await _api.ConfirmWifiSwitchAsync(token).ConfigureAwait(false))?.Success == true)
            _settings.SetPendingWifiSwitchToken(null);

        // Remote info is refreshed only after a successful poll made in remote mode.
        if (remote && ok) _remote.Update(await _api.GetRemoteInfoAsync().ConfigureAwait(false));
        // Remote access is offered only in local mode, once failures have reached three.
        SetOfferRemote(!remote && _failures >= FailuresBeforeUnreachable);
    }

    private void ApplyLive(LiveSvar live)
    {
        // Status is read once and used twice: by the access service and in the store's main Apply.
        var status = live.Del<List<ModuleStatus>>("status");
        _access.UpdateFromStatus(status);
        // Each part is taken from the envelope by its key and handed to its own store method.
        _store.ApplyAis(live.Del<List<AisTarget>>("ais"));
        _store.ApplyGnss(live.Del<GnssInfo>("gnss"));
        _store.ApplyNavigation(live.Del<RouteNavigationStatus>("navigation"));
        _store.ApplyRouteAutopilot(live.Del<RouteAutopilotStatus>("routeAutopilot"));
        _store.ApplySolar(live.Del<SolarInfo>("solar"));
        _store.ApplyBusData(live.Del<BusDataSnapshot>("busData"));
        _store.ApplyScreens(live.Del<ScreensInfo>("screens"));
        _store.ApplyTripQueue(live.Del<TripQueueInfo>("tripQueue"));
        _store.ApplyDscIncomingCalls(live.Del<List<DscIncomingCall>>("dscIncoming"));
        _store.ApplyMediaAndDsc(live.Del<List<MediaPlayerStatus>>("media"), live.Del<List<DscDistressCall>>("dsc"));
        _store.ApplyAlarms(live.Del<AlarmSettings>("alarmSettings"), live.Del<List<ActiveAlarm>>("activeAlarms"),
            live.Del<ManOverboardEvent>("manOverboard"));
        // The main Apply takes the remaining parts, with reachable true, and rudder and shore
        // power after it.
        _store.Apply(
            live.Del<List<EngineSummary>>("engines"), live.Del<List<BatteryValue>>("batteries"),
            live.Del<List<FluidLevelValue>>("tanks"), live.Del<SpeedInfo>("speed"), live.Del<CourseInfo>("course"),
            live.Del<DepthInfo>("depth"), live.Del<AutopilotStatus>("autopilot"), live.Del<WindStatus>("wind"),
            live.Del<List<ShellyDevice>>("shellyDevices"), status, live.Del<BoatSettings>("boatSettings"),
            live.Del<PositionInfo>("position"), live.Del<LicenseStatus>("license"),
            live.Del<WeatherDisplaySettings>("weatherSettings"), live.Del<List<SensorNameEntry>>("sensorNames"),
            reachable: true, live.Del<RudderInfo>("rudder"), live.Del<ShorePowerInfo>("shorePower"));
    }

    /// <summary>En boks uden api/live: delene hver for sig. Svarer api/status ikke, regnes den som væk.</summary>
    private async Task<bool> PollPiecesAsync()
    {
        // Status is asked first. If it fails, none of the other requests are made and the poll
        // counts as failed.
        var deviceId = _settings.GetOrCreateDeviceId();
        var status = await _api.GetStatusAsync().ConfigureAwait(false);
        if (status is null) return false;
        _access.UpdateFromStatus(status);

        // All the requests are started before any is awaited, so they run at the same time.
        var engines = _api.GetEnginesAsync(); var batteries = _api.GetBatteriesAsync(); var tanks = _api.GetTanksAsync();
        var speed = _api.GetSpeedAsync(); var course = _api.GetCourseAsync(); var depth = _api.GetDepthAsync();
        var autopilot = _api.GetAutopilotStatusAsync(); var wind = _api.GetWindAsync(); var rudder = _api.GetRudderAsync();
        var shore = _api.GetShorePowerAsync(); var shelly = _api.GetShellyDevicesAsync();
        var boat = _api.GetBoatSettingsAsync(deviceId); var position = _api.GetPositionAsync();
        var license = _api.GetLicenseStatusAsync(); var weather = _api.GetWeatherDisplaySettingsAsync(deviceId);
        var names = _api.GetSensorNamesAsync(); var alarms = _api.GetAlarmSettingsAsync();
        var active = _api.GetActiveAlarmsAsync(); var mob = _api.GetManOverboardAsync();
        // Waits for every request to finish before any result is read.
        await Task.WhenAll(engines, batteries, tanks, speed, course, depth, autopilot, wind, rudder, shore, shelly,
            boat, position, license, weather, names, alarms, active, mob).ConfigureAwait(false);

        // Applied with reachable true, whatever each individual part returned.
        _store.ApplyAlarms(alarms.Result, active.Result, mob.Result);
        _store.Apply(engines.Result, batteries.Result, tanks.Result, speed.Result, course.Result, depth.Result,
            autopilot.Result, wind.Result, shelly.Result, status, boat.Result, position.Result, license.Result,
            weather.Result, names.Result, reachable: true, rudder.Result, shore.Result);
        // Success here depends only on api/status having answered.
        return true;
    }

    private void SetOfferRemote(bool offer)
    {
        // The event fires only when the offer actually changes.
        if (ShouldOfferRemote == offer) return;
        ShouldOfferRemote = offer;
        OfferRemoteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Forbind til en indtastet adresse (ip, værtsnavn eller URL; port 5000 hvis ingen er givet).
    /// Svarer den på api/status, gemmes den. (adressen, null) eller (null, grunden).
    /// </summary>
    public async Task<(string? Normalized, string? Error)> ConnectToAsync(string input)
    {
        var text = input.Trim();
        if (!text.Contains("://")) text = "http://" + text;
        // An unparsable input, or one without a host, returns the original text as the error.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return (null, input);

        // Example: the bare host "box" gets port 5000. Any input with a scheme or an explicit port
        // keeps that port, because "://" also contains ':'.
        var port = uri.IsDefaultPort && !input.Contains(':') ? BoxPort : uri.Port;
        // Only scheme, host and port are kept, so any path or query in the input is dropped.
        var normalized = $"{uri.Scheme}://{uri.Host}:{port}";
        try
        {
            // A separate client with a three-second timeout probes the address without touching
            // the API client.
            using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var response = await probe.GetAsync(normalized + "/api/status").ConfigureAwait(false);
            // A non-success status is returned as the described error, and nothing is saved.
            if (!response.IsSuccessStatusCode) return (null, HttpFailure.Describe(response));
        }
        catch (Exception ex)
        {
            return (null, HttpFailure.Describe(ex));
        }

        // A typed address clears the ignored one and is saved. It is applied right away only in
        // local mode.
        IgnoredLocalUrl = null;
        _settings.SetApiBaseUrl(normalized);
        if (!_remote.IsRemote) _api.BaseUrl = normalized;
        // The first refresh is started without waiting for it.
        _ = RefreshNowAsync();
        return (normalized, null);
    }

    /// <summary>Forbind direkte til boksens ip (fra Bluetooth-opsætningen).</summary>
    public async Task<bool> ConnectDirectAsync(string ip) =>
        (await ConnectToAsync($"http://{ip}:{BoxPort}").ConfigureAwait(false)).Normalized is not null;

    /// <summary>På boksens eget net (10.42.x.x): boksen er nettets gateway.</summary>
    public async Task<bool> ConnectViaHotspotAsync()
    {
        // Gives false when this device is on no hotspot network.
        var gateway = HotspotGateway();
        return gateway is not null && await ConnectDirectAsync(gateway).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the first active interface with an IPv4 address starting 10.42, and returns its IPv4
    /// gateway or the fixed fallback.
    /// </summary>
    private static string? HotspotGateway()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                var props = nic.GetIPProperties();
                if (!props.UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetwork &&
                                                     u.Address.GetAddressBytes() is [10, 42, ..])) continue;
                var gw = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                // Returns on the first matching interface, without checking the others.
                return gw?.Address.ToString() ?? "10.42.0.1";
            }
        }
        catch (NetworkInformationException) { }
        // Null when no interface matches or the interface query throws.
        return null;
    }
}
