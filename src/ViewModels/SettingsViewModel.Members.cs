/*
 * Holds the state behind a settings screen. Most of that state is a set of source-generated
 * observable properties covering boat data, alarms, contacts, display, weather, connectivity,
 * diagnostics, recording, updates and license. Depth-grid settings are read from the API and
 * copied onto the main thread with a guard flag raised, and user edits go back through a debounced
 * save. Alarm summary strings are computed from enable and channel flags. An overridden
 * OnPropertyChanged re-raises those summaries whenever a property they depend on changes, using
 * the SummaryDependencies name-to-dependencies table. Static helpers build the voltage-threshold
 * choices and the battery choices from the live data store.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Seltabex.Display.Models;

namespace Seltabex.Display.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Injected services: _api reads and writes the depth-grid settings, and _remoteState decides
    /// whether boat settings can be edited.
    /// </summary>
    private readonly ISettingsService _settings;
    private readonly IApiClient _api;
    private readonly IApiDiscoveryService _discovery;
    private readonly LiveDataStore _store;
    private readonly RemoteConnectionState _remoteState;
    private readonly RemoteConnectionService _remote;
    private readonly DataPollingService _polling;
    private readonly TranslationService _translations;

    /// <summary>
    /// The CommunityToolkit generator turns each underscored field marked this way into a public
    /// property with change notification, for example _apiBaseUrl becomes ApiBaseUrl. Assign
    /// through the generated property, or the overridden OnPropertyChanged never sees the change.
    /// </summary>
    [ObservableProperty]
    private string? _apiBaseUrl;
    [ObservableProperty]
    private string? _statusText;
    [ObservableProperty]
    private string? _boatName;
    [ObservableProperty]
    private string? _draftText;
    [ObservableProperty]
    private string? _lengthText;
    [ObservableProperty]
    private string? _beamText;
    [ObservableProperty]
    private string? _heightText;
    [ObservableProperty]
    private string? _defaultSpeedText;
    [ObservableProperty]
    private bool _soundingsOwnOnly;

    [ObservableProperty]
    private bool _depthShareEnabled;
    [ObservableProperty]
    private string? _transducerDepthText;
    [ObservableProperty]
    private bool _depthGridAvailable;
    [ObservableProperty]
    private string? _depthGridStatusText;
    /// <summary>
    /// True only while LoadDepthGridAsync copies server values into the bound properties, so that
    /// copy can be told apart from a user edit.
    /// </summary>
    private bool _applyingDepthGrid;
    /// <summary>
    /// Token source for the save that is currently waiting; ScheduleDepthGridSave replaces it on
    /// every call.
    /// </summary>
    private CancellationTokenSource _depthGridSaveCts;

    /// <summary>
    /// Awaits the status without touching bound properties, then makes every assignment inside a
    /// main-thread callback, because those properties raise UI change events.
    /// </summary>
    public async Task LoadDepthGridAsync()
    {
        var status = await _api.GetDepthGridStatusAsync();
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The grid is offered only when a status arrived and the connection is not remote. A
            // null status hides it and leaves the other depth fields at their old values.
            DepthGridAvailable = status != null && !_remoteState.IsRemote;
            if (status == null) return;
            _applyingDepthGrid = true;
            try
            {
                // When Settings is missing, sharing defaults to on and the transducer depth goes
                // through FormatDraft as null.
                DepthShareEnabled = status.Settings?.ShareEnabled ?? true;
                TransducerDepthText = FormatDraft(status.Settings?.TransducerDepthM);
                // Counts use the current culture's group separators, so 12345 cells shows as
                // "12,345" under en-US.
                DepthGridStatusText = Strings.Format(
                    "SettingsPage_DybdekortStatus",
                    status.Cells.ToString("N0", CultureInfo.CurrentCulture),
                    status.Measurements.ToString("N0", CultureInfo.CurrentCulture));
            }
            finally
            {
                // Runs in finally so that an exception while formatting cannot leave the guard
                // stuck at true.
                _applyingDepthGrid = false;
            }
        });
    }

    /// <summary>
    /// Debounces saves. Each call cancels the pending wait and starts a new 800 ms one, so a burst
    /// of edits produces a single API call. The properties are read after the delay, which means
    /// the latest values are the ones sent.
    /// </summary>
    private void ScheduleDepthGridSave()
    {
        _depthGridSaveCts?.Cancel();
        // The new source is also kept in a local, so the closure waits on its own token even after
        // a later call replaces the field.
        var cts = _depthGridSaveCts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            // A cancelled delay means a newer call has taken over, so this task simply ends.
            try { await Task.Delay(800, cts.Token); } catch (OperationCanceledException) { return; }
            // This runs on a thread-pool thread and reads DepthShareEnabled and
            // TransducerDepthText there. Unparseable or out-of-range text is sent as a null depth.
            await _api.SetDepthGridSettingsAsync(new DepthGridSettingsDto
            {
                ShareEnabled = DepthShareEnabled,
                TransducerDepthM = ParseTransducerDepth(TransducerDepthText),
            });
        });
    }

    /// <summary>
    /// Accepts either a comma or a dot as the decimal mark and ignores surrounding spaces. Empty,
    /// unparseable or out-of-range text returns null.
    /// </summary>
    private static double? ParseTransducerDepth(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return null;
        // Keeps values in the range (0, 5] metres. The negated comparisons also reject NaN,
        // because both comparisons are false for it.
        if (!(value > 0) || !(value <= 5)) return null;
        // Rounds to centimetres: "1,234" becomes 1.234, which becomes 1.23.
        return Math.Round(value, 2);
    }
    [ObservableProperty]
    private string? _mmsiText;
    [ObservableProperty]
    private string? _mmsiDescription;
    [ObservableProperty]
    private bool _aisBeaconEnabled;
    [ObservableProperty]
    private FuelTypeOption? _selectedFuelTypeOption;
    [ObservableProperty]
    private FuelTypeOption? _selectedBoatTypeOption;
    [ObservableProperty]
    private BoatMode _boatMode = BoatMode.Home;
    [ObservableProperty]
    private VoltageThresholdOption? _selectedLowBatteryThreshold;
    private string? _lowBatteryRuleId;
    [ObservableProperty]
    private List<BatteryOption> _batteryOptions;
    [ObservableProperty]
    private BatteryOption? _selectedShorePowerBattery;
    [ObservableProperty]
    private string? _shorePowerBatteryKey;

    // Båt bruger en transponder selv, så AIS-sendemodulet her ville bare give radiokonflikt.
    public bool HarEgenTransponder { get; private set; }
    /// <summary>
    /// CanEditBoatInfo is constantly true, so in practice this equals !HarEgenTransponder.
    /// </summary>
    public bool CanEnableAisBeacon => CanEditBoatInfo && !HarEgenTransponder;

    [ObservableProperty]
    private bool _geofenceEnabled;
    [ObservableProperty]
    private double _geofenceRadiusMeters;
    [ObservableProperty]
    private bool _geofenceSoundEnabled;
    [ObservableProperty]
    private bool _geofenceEmailEnabled;
    [ObservableProperty]
    private bool _geofenceSmsEnabled;
    [ObservableProperty]
    private string? _geofenceCenterText;
    /// <summary>
    /// Plain fields with no change notification; only GeofenceCenterText is bindable.
    /// </summary>
    private double? _geofenceCenterLat, _geofenceCenterLon;

    [ObservableProperty]
    private bool _shorePowerEnabled;
    [ObservableProperty]
    private bool _showShoreBatteryGuess;
    [ObservableProperty]
    private int _shorePowerBatteryInstance;
    [ObservableProperty]
    private bool _shorePowerSoundEnabled;
    [ObservableProperty]
    private bool _shorePowerEmailEnabled;
    [ObservableProperty]
    private bool _shorePowerSmsEnabled;

    [ObservableProperty]
    private bool _aisCollisionEnabled;
    [ObservableProperty]
    private AisCollisionMinutesOption? _selectedAisCollisionMinutes;
    [ObservableProperty]
    private bool _aisCollisionSoundEnabled;
    [ObservableProperty]
    private bool _aisCollisionEmailEnabled;
    [ObservableProperty]
    private bool _aisCollisionSmsEnabled;
    [ObservableProperty]
    private AisPassingDistanceOption? _selectedAisPassingDistance;
    [ObservableProperty]
    private string? _aisCollisionSummary;

    [ObservableProperty]
    private bool _routeWeatherEnabled;
    [ObservableProperty]
    private bool _routeWeatherSoundEnabled;
    [ObservableProperty]
    private bool _routeWeatherEmailEnabled;
    [ObservableProperty]
    private bool _routeWeatherSmsEnabled;
    [ObservableProperty]
    private string? _routeWeatherTestStatus;

    [ObservableProperty]
    private string? _emailAddress;
    [ObservableProperty]
    private string? _smsPhoneNumber;
    [ObservableProperty]
    private string? _emergencyName;
    [ObservableProperty]
    private string? _emergencyPhone;
    [ObservableProperty]
    private string? _emergencyEmail;
    [ObservableProperty]
    private string? _emailPlaceholder;
    [ObservableProperty]
    private string? _smsPlaceholder;
    [ObservableProperty]
    private string? _alarmRecipientFallbackText;
    private string? _ownerEmail;
    private string? _ownerPhone;
    private bool _ownerContactKnown;
    [ObservableProperty]
    private bool _noAlarmRecipient;

    [ObservableProperty]
    private string? _knownBatteriesText;

    [ObservableProperty]
    private ScreensaverTimeoutOption? _selectedScreensaverTimeoutOption;
    [ObservableProperty]
    private bool _keepScreenOn;
    [ObservableProperty]
    private bool _nightMode;
    [ObservableProperty]
    private LanguageOption? _selectedLanguageOption;

    [ObservableProperty]
    private bool _weatherEnabled;
    [ObservableProperty]
    private bool _useBoatPosition;
    [ObservableProperty]
    private string? _fixedLocationName;
    [ObservableProperty]
    private string? _weatherSearchQuery;

    /// <summary>
    /// Coordinates for the fixed weather location; like the geofence centre, they are not bindable.
    /// </summary>
    private double? _fixedLatitude, _fixedLongitude;

    [ObservableProperty]
    private string? _wifiStatusText;
    [ObservableProperty]
    private string? _wifiBandText;
    [ObservableProperty]
    private bool _wifiBandIs5Ghz;
    [ObservableProperty]
    private string? _cellularStatusText;
    [ObservableProperty]
    private bool _cellularHasProblem;
    [ObservableProperty]
    private string? _nmeaBusStatusText;
    [ObservableProperty]
    private string? _connectedToText;
    [ObservableProperty]
    private bool _nmeaBusHasProblem;
    [ObservableProperty]
    private string? _shellyScanStatusText;
    [ObservableProperty]
    private bool _shellyScanning;

    [ObservableProperty]
    private bool _simulateCellularEnabled;

    [ObservableProperty]
    private string? _boatDataSyncText;
    [ObservableProperty]
    private bool _boatDataSyncBusy;

    [ObservableProperty]
    private string? _diagnosticsStatusText;
    [ObservableProperty]
    private bool _diagnosticsBusy;

    [ObservableProperty]
    private RecordingDurationOption? _selectedRecordingDuration;
    [ObservableProperty]
    private bool _recordingBusy;
    /// <summary>
    /// A change to IsRecording also raises a notification for CanStartRecording.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartRecording))]
    private bool _isRecording;
    [ObservableProperty]
    private string? _recordingStatusText;

    [ObservableProperty]
    private string? _installedVersion;
    [ObservableProperty]
    private string? _latestAvailableVersion;
    [ObservableProperty]
    private bool _deviceUpdateAvailable;
    [ObservableProperty]
    private string? _latestAvailableText;
    [ObservableProperty]
    private string? _appVersionNote;
    [ObservableProperty]
    private Color? _appVersionNoteColor;
    [ObservableProperty]
    private string? _deviceVersionNote;
    [ObservableProperty]
    private Color? _deviceVersionNoteColor;
    private string? _latestAppVersion;
    /// <summary>
    /// A change to LatestIsNewer also refreshes CanUpdateToLatest.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdateToLatest))]
    private bool _latestIsNewer;
    [ObservableProperty]
    private bool _updateCheckBusy;
    [ObservableProperty]
    private bool _updateInstallBusy;
    [ObservableProperty]
    private string? _updateStatusText;
    [ObservableProperty]
    private ReleaseSummary? _selectedRelease;

    /// <summary>
    /// Private bookkeeping flags and counters. They raise no notifications and the UI cannot bind
    /// to them.
    /// </summary>
    private bool _applyingFromServer;
    private string? _felterFraBoxId;
    private int _autoSaveVersion;
    private bool _reloadingAlarms;
    private readonly Dictionary<string, int> _sensorNameSaveVersions = new();
    private bool _loadingSimulateCellular;

    [ObservableProperty]
    private bool _appUpdateBusy;
    [ObservableProperty]
    private bool _gatewayScanBusy;
    [ObservableProperty]
    private string? _gatewayScanStatusText;

    [ObservableProperty]
    private string? _appUpdateStatusText;
    /// <summary>
    /// Constant key string that names the server-disabled app-update flag.
    /// </summary>
    private const string AppUpdateDisabledKey = "AppUpdate.DisabledByServer";
    private bool _appUpdateDisabled;

    [ObservableProperty]
    private string? _licenseKeyText;
    [ObservableProperty]
    private string? _licensePurchasedText;
    [ObservableProperty]
    private string? _licenseExpiresText;

    private System.Timers.Timer? _recordingTimer;
    /// <summary>
    /// Nullable, so it has three states. Every change also raises notifications for four dependent
    /// properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeviceInternetAvailable))]
    [NotifyPropertyChangedFor(nameof(DeviceOffline))]
    [NotifyPropertyChangedFor(nameof(CanUpdateToLatest))]
    [NotifyPropertyChangedFor(nameof(CanUpdateApp))]
    private bool? _deviceOnline;
    [ObservableProperty]
    private string? _rebootStatusText;
    [ObservableProperty]
    private bool _rebootBusy;
    /// <summary>
    /// A change to SwitchBanksSeen also refreshes SwitchBanksMissing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SwitchBanksMissing))]
    private bool _switchBanksSeen;
    private int _switchNameVersion;

    /// <summary>
    /// Empty when nothing is selected. The "automatic" option still has a label, so it yields
    /// non-empty text.
    /// </summary>
    public string LowBatterySummary => SelectedLowBatteryThreshold?.Label ?? "";
    /// <summary>
    /// These summaries have no backing fields; they are refreshed only through the
    /// SummaryDependencies re-raise in OnPropertyChanged.
    /// </summary>
    public string GeofenceSummary => Kanaler(GeofenceEnabled, GeofenceSoundEnabled, GeofenceEmailEnabled, GeofenceSmsEnabled, "SettingsPage_Lyd_3");
    public string ShorePowerSummary => Kanaler(ShorePowerEnabled, ShorePowerSoundEnabled, ShorePowerEmailEnabled, ShorePowerSmsEnabled, "SettingsPage_ShoreOnScreen");
    public string AisSummary => Kanaler(AisCollisionEnabled, AisCollisionSoundEnabled, AisCollisionEmailEnabled, AisCollisionSmsEnabled, "SettingsPage_Lyd_3");
    /// <summary>
    /// Passes false for sound, so only email and SMS can ever appear in the route-weather summary.
    /// </summary>
    public string RouteWeatherSummary => Kanaler(RouteWeatherEnabled, false, RouteWeatherEmailEnabled, RouteWeatherSmsEnabled);

    /// <summary>
    /// Returns the localized Off text when the alarm is disabled, whatever its channels. Otherwise
    /// it joins the enabled channels in sound, email, SMS order; for example, sound and SMS give
    /// "Sound, SMS" in localized form. An enabled alarm with no channels gives the On text.
    /// </summary>
    private static string Kanaler(bool til, bool lyd, bool email, bool sms, string lydTekst = "SettingsPage_Lyd_3")
    {
        if (!til) return Strings.Get("Settings2_Off");
        var kanaler = new List<string>();
        if (lyd) kanaler.Add(Strings.Get(lydTekst));
        if (email) kanaler.Add(Strings.Get("SettingsPage_Email_3"));
        if (sms) kanaler.Add(Strings.Get("SettingsPage_Sms_3"));
        return kanaler.Count > 0 ? string.Join(", ", kanaler) : Strings.Get("Settings2_On");
    }

    /// <summary>
    /// After the normal notification, re-raises each summary whose dependency list contains the
    /// changed name. A null or empty name means every property changed, so all summaries are
    /// re-raised. The re-raises call base, not this override, so they cannot recurse.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        foreach (var (summaryName, dependencies) in SummaryDependencies)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || dependencies.Contains(e.PropertyName))
                base.OnPropertyChanged(new PropertyChangedEventArgs(summaryName));
        }
    }

    /// Altid true — boatview kan altid redigeres nu.
    public bool CanEditBoatInfo => true;

    /// Forklarende tekst til AIS-sendemodulet-låsen.
    public string AisBeaconHelpText => HarEgenTransponder
        ? Strings.Get("Settings_AisBeaconHasTransponder")
        : Strings.Get("Settings_AisBeaconHelp");

    /// <summary>
    /// Labels are localized once, when the instance is built; the second value is the stable key.
    /// </summary>
    public List<FuelTypeOption> FuelTypeOptions { get; } = new()
    {
        new(Strings.Get("Onboarding_FluidDiesel"), "Diesel"),
        new(Strings.Get("Onboarding_FluidPetrol"), "Petrol"),
    };
    /// <summary>
    /// Reuses FuelTypeOption as a label/key pair. The motorboat label is a fixed literal and does
    /// not go through Strings.
    /// </summary>
    public List<FuelTypeOption> BoatTypeOptions { get; } = new()
    {
        new(Strings.Get("LightsPage_BoatType_Sailboat"), "sail"),
        new("Motorbåd", "motor"),
    };
    public ObservableCollection<InstrumentCardRow> InstrumentCards { get; } = new();

    /// <summary>
    /// Reads _remoteState on every access; nothing in this file raises a notification when that
    /// state changes.
    /// </summary>
    public bool CanEditBoatSettings => !_remoteState.IsRemote;
    public string BoatSettingsLockedText => Strings.Get("Settings_RemoteEditBlocked");
    public bool IsRemote => _remoteState.IsRemote;
    /// <summary>
    /// Dims the boat-settings section to 0.45 opacity while remote.
    /// </summary>
    public double BoatSettingsOpacity => CanEditBoatSettings ? 1.0 : 0.45;

    public ObservableCollection<SensorNameRow> SensorNameRows { get; } = new();
    public bool HasNoSensorNames => SensorNameRows.Count == 0;

    /// <summary>
    /// Built once for each view-model instance.
    /// </summary>
    public List<VoltageThresholdOption> LowBatteryThresholdOptions { get; } = BuildThresholdOptions();

    /// <summary>
    /// The first entry is "automatic", with a null voltage. It is followed by 11.8 V down to 8.0 V
    /// in 0.1 V steps, which is 39 entries and 40 in total.
    /// </summary>
    private static List<VoltageThresholdOption> BuildThresholdOptions()
    {
        var options = new List<VoltageThresholdOption>
        {
            new(Strings.Get("Settings_ThresholdAutomatic"), null),
        };
        // Counts in integer tenths so each voltage is an exact division (118 gives 11.8) rather
        // than an accumulated floating-point sum.
        for (var tenths = 118; tenths >= 80; tenths--)
        {
            var volts = tenths / 10.0;
            options.Add(new VoltageThresholdOption(
                Strings.Format("Settings_ThresholdVolts", volts.ToString("0.0")),
                volts));
        }
        return options;
    }

    /// <summary>
    /// Sorts by source and then instance, so the list order is stable across refreshes. Each
    /// battery's label comes from a stored sensor name, looked up by key first and then by instance
    /// number.
    /// </summary>
    private static List<BatteryOption> BuildBatteryOptions(LiveDataStore store)
    {
        var batteries = store.Batteries.OrderBy(b => b.Source).ThenBy(b => b.Instance).ToList();
        return batteries.Select(b =>
        {
            var name = store.FindSensorName("battery", b.Key)
                       ?? store.FindSensorName("battery", b.Instance.ToString());
            // With no stored name, the label shows the instance plus one, so instance 2 shows as
            // 3. The source is added only when another battery shares that instance: two batteries
            // with instance 0 from different sources both get the ambiguous label with number 1
            // and their own source.
            if (string.IsNullOrWhiteSpace(name))
            {
                var ambiguous = batteries.Count(o => o.Instance == b.Instance) > 1;
                name = ambiguous
                    ? Strings.Format("Settings_BatteryLabelAmbiguous", b.Instance + 1, b.Source)
                    : Strings.Format("Settings_BatteryLabel", b.Instance + 1);
            }
            return new BatteryOption(name, b.Key, b.Instance);
        }).ToList();
    }
}
