using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

// Felter, konstanter og hjælpere, som MainPage-delene bruger.
public partial class MainPage
{
    // ─── Sider og tjenester (sættes i konstruktøren) ─────────────────────
    private readonly InstrumentsPage _instrumentsPage;
    private readonly LightsPage _lightsPage;
    private readonly WeatherPage _weatherPage;
    private readonly MarinasPage _marinasPage;
    private readonly MapPage _mapPage;
    private MediaView? _mediaView;
    private readonly DataPollingService _polling;
    private readonly LiveDataStore _store;
    private readonly AlarmSoundService _alarmSound;
    private readonly IApiClient _api;
    private readonly ISettingsService _settings;
    private readonly IServiceProvider _services;
    private readonly ChartFocusService _chartFocus;
    private readonly RemoteConnectionService _remote;
    private readonly RemoteConnectionState _remoteState;
    private readonly Seltabex.Display.Pages.SettingsPage _settingsOverlay;
    private readonly MapDataUpdateOverlay _mapDataUpdate;
    private readonly ScreenWakeWatcher _screenWake;
    private readonly ScreenStandbyWatcher _screenStandby;
    private readonly NavigationModeService _navigationMode;

    // ─── Konstanter ──────────────────────────────────────────────────────
    private const string LastTabKey = "MainPage.LastTab";
    /// <summary>Korteste skærmside (DIP), under hvilken skærmen regnes for en telefon.</summary>
    private const double PhoneShortSideDip = 600;
    /// <summary>Smalleste fane (DIP), før vejrfanen må vige.</summary>
    private const double MinTabWidthDip = 64;
    /// <summary>Så mange dage før udløb vises fornyelsesbanneret.</summary>
    private const int RenewalWarningDays = 30;

    // Skyen: portalen (login, konto, websted) og dens online-API (fjernadgang).
    // Adressen kan peges et andet sted hen i indstillingerne.
    private const string DefaultCloudUrl = "https://portal.example";
    /// <summary>
    /// A stored remote base URL is used only when it is non-empty. Null or an empty string falls
    /// back to DefaultCloudUrl.
    /// </summary>
    private string PortalBaseUrl => _settings.GetRemoteBaseUrl() is { Length: > 0 } url ? url : DefaultCloudUrl;
    /// <summary>
    /// The online API shares the portal's base address, so changing the portal setting moves both.
    /// </summary>
    private string OnlineApiBaseUrl => PortalBaseUrl;

    // ─── Tilstand ────────────────────────────────────────────────────────
    private bool _pollingStarted;
    private bool _firstRun;
    private MainTab _activeTab;
    private MainTab? _ventendeFane;
    private bool _lightsTabEnabled;
    private bool _weatherTabReady;
    private bool _weatherSqueezed;
    private bool _topBarFloating;
    private bool _instrumentEditActive;
    private bool _instrumentFullscreenActive;
    private bool _mapFullscreenActive;
    private System.Timers.Timer? _idleTimer;
    private System.Timers.Timer? _themeScheduleTimer;
    private ThemeSlot _themeSlot;
    private string? _lastAlarmSignature;
    private string? _dismissedAlarmSignature;
    private string? _identityDeviceFor;
    private string? _identityDeviceName;
    private DateTime _identityTriedUtc;
    private string? _gateDeviceFor;
    private bool _gateDeviceNamed;
    private DateTime _gateDeviceTriedUtc;
    private bool _chartPacksChecking;
    private bool _chartPacksVisible;
    private bool _onboardingWizardActive;
    private CancellationTokenSource? _onboardingLease;
    private bool _sendingOnboardingComplete;
    private string? _onboardingFuelType;
    private bool _draftPromptShown;
    private CancellationTokenSource? _setupDownloadCts;
    /// <summary>
    /// This is the last status handed to the wizard. RenderGenstarterState(null) redraws from it.
    /// </summary>
    private SetupDownloadStatus? _shownSetupDownload;
    private bool _genstarterRestartingState;
    private bool _sensorNamePromptActive;
    /// <summary>
    /// Only one Shelly prompt is open at a time. Skip, dismiss and a successful confirm clear this
    /// flag; a failed confirm leaves it set while the prompt shows the error.
    /// </summary>
    private bool _shellyPromptActive;
    /// <summary>
    /// This flag stops scans from overlapping. ScanForNewShellysAsync sets it after its early
    /// checks and clears it in finally.
    /// </summary>
    private bool _shellyScanning;
    private System.Timers.Timer? _shellyScanTimer;
    /// <summary>
    /// This is true only while BluetoothStatusPage is being shown from the menu.
    /// </summary>
    private bool _bleBusy;
    private DiscoveredSeltabex? _lastNewBox;
    private bool _newBoxDismissed;
    private TaskCompletionSource? _watchKick;
    /// <summary>
    /// This holds the route-and-departure key of the last trip greeted, so each trip is greeted
    /// once.
    /// </summary>
    private string? _shownTripReady;

    /// <summary>Beder om styresystemets tilladelser (position og Bluetooth), når opstarten er kvitteret.</summary>
    private async Task AskPermissionsNowAsync()
    {
        // Failures are logged and swallowed, so a failed permission request never stops the
        // caller.
        try
        {
            // Status is checked first, so a permission that is already granted is not requested
            // again. Location is asked before Bluetooth.
            if (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            if (await Permissions.CheckStatusAsync<Permissions.Bluetooth>() != PermissionStatus.Granted)
                await Permissions.RequestAsync<Permissions.Bluetooth>();
        }
        catch (Exception ex)
        {
            DebugLog.Write("Tilladelser", ex.Message);
        }
    }

    /// <summary>Er en planlagt tur klar til afgang, vises afgangshilsnen - én gang pr. tur.</summary>
    private async void CheckTripReady()
    {
        var tur = _store.TripQueue;
        if (tur is not { Ready: true }) return;
        // The key combines the route id and the round-trip departure time. The same route with a
        // new departure counts as a new trip.
        var noegle = $"{tur.RouteId}|{tur.DepartureUtc:O}";
        if (_shownTripReady == noegle) return;
        // The key is stored before the first await, so a second call made while the API calls run
        // does not show the greeting twice.
        _shownTripReady = noegle;

        string? fornavn = null;
        RouteForecast? vejr = null;
        // Any fetch failure still shows the greeting, just without a first name or weather.
        try
        {
            fornavn = (await _api.GetOwnerContactAsync())?.FirstName;
            if ((await _api.GetRoutePlansAsync())?.FirstOrDefault(r => r.Id == tur.RouteId) is { } rute)
                vejr = await _api.GetRouteForecastAsync(rute.Waypoints, tur.DepartureUtc, tur.SpeedKnots);
        }
        catch (Exception ex)
        {
            DebugLog.Write("Tur", $"afgangshilsnen uden vejr: {ex.Message}");
        }
        // A missing first name is passed as an empty string. The arrival time is shown only when
        // the forecast arrives after departure.
        await TripReadyPage.ShowAsync(Navigation, fornavn ?? "", _store.BoatName,
            tur.DestinationName ?? tur.RouteName, tur.DepartureUtc.ToLocalTime(),
            vejr is { } v && v.ArrivalUtc > tur.DepartureUtc ? v.ArrivalUtc.ToLocalTime() : null, vejr);
    }

    /// <summary>Opsætningens downloads: vist som ventende, til SELTABEX melder fremdrift.</summary>
    private async Task RunSetupDownloadAsync()
    {
        // The three items appear as waiting before the first poll, so the list is visible even
        // before SELTABEX answers.
        ShowDownloadItems(WaitingItem("firmware"), WaitingItem("maps"), WaitingItem("marinas"));
        await PollSetupDownloadAsync();
    }

    private void RenderSetupDownload(SetupDownloadStatus status)
    {
        // The status is remembered before rendering so a later RenderGenstarterState(null) can
        // redraw it.
        _shownSetupDownload = status;
        OnboardingWizard.ShowDownload(status, _genstarterRestartingState);
    }

    /// <summary>Viser firmwarens genstart oven på den seneste status (null = den senest viste).</summary>
    private void RenderGenstarterState(SetupDownloadStatus? status)
        => OnboardingWizard.ShowDownload(status ?? _shownSetupDownload, _genstarterRestartingState);

    /// <summary>SELTABEX svarede ikke: hent dens status, så snart den svarer igen, og vis den.</summary>
    private async Task RefreshSetupStateAsync()
    {
        // It makes up to 20 tries, 3 s apart, so it gives up silently after about 60 s without an
        // answer.
        for (var forsoeg = 0; forsoeg < 20; forsoeg++)
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            if (await _api.GetSetupDownloadAsync() is { } status)
            {
                // Rendering touches the wizard, so it is marshalled to the main thread.
                MainThread.BeginInvokeOnMainThread(() => RenderSetupDownload(status));
                return;
            }
        }
    }

    /// <summary>Genstarten trak ud: vis den status, SELTABEX har, når den svarer igen.</summary>
    private Task RefreshGenstarterStateAsync() => RefreshSetupStateAsync();

    /// <summary>Spørgsmålet om at forbinde til en ny boks: hvad der er aktiveret, hvor man er, og spørgsmålet.</summary>
    private static string kobl_med_boks(string spoergsmaal, BleSetupResult r, string? baad)
        => string.Join(" ", new[] { Strings.Format("NewBox_Activated", r.BoxName), baad, spoergsmaal }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
}
