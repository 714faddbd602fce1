/*
 * Caches the latest live boat data in memory and notifies listeners when it changes. Apply takes
 * the results of one poll. If the API was unreachable, it first clears the live readings. Then
 * each non-null argument replaces its section, and a null argument keeps the old value. Finally
 * Updated is raised to each handler separately. Alarm data goes through ApplyAlarms, which raises
 * its own AlarmsUpdated event. Settings and instrument layouts chosen locally are shielded for a
 * short time from poll data that would undo them. Most of the smaller Apply methods just replace
 * one section and raise no event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>Lokalt cachede live-data.</summary>
public sealed class LiveDataStore : ObservableObject
{
    /// <summary>
    /// Builds a new ShorePowerInfo that copies the current reading and attaches the settings. A
    /// BreakerAmps value overrides LimitA and sets LimitSource to "user". With current LimitA 16
    /// and BreakerAmps 10, the result is LimitA 10 with source user. With BreakerAmps null, LimitA
    /// stays 16 and the old source is kept.
    /// </summary>
    public void ApplyShorePowerSettings(ShorePowerSettings settings)
    {
        // Without a current shore-power reading the settings are not stored anywhere, and no
        // Updated is raised.
        if (ShorePower is not { } current) return;
        ShorePower = new ShorePowerInfo
        {
            Available = current.Available, Source = current.Source, SourceRef = current.SourceRef,
            CurrentA = current.CurrentA, VoltageV = current.VoltageV, PowerW = current.PowerW,
            FrequencyHz = current.FrequencyHz, EnergyKWh = current.EnergyKWh,
            LimitA = settings.BreakerAmps ?? current.LimitA,
            LimitSource = settings.BreakerAmps.HasValue ? "user" : current.LimitSource,
            MeterKnown = current.MeterKnown, LastSeenUtc = current.LastSeenUtc,
            AgeSeconds = current.AgeSeconds, ReceivedUtc = current.ReceivedUtc,
            Settings = settings, ShellyChannels = current.ShellyChannels,
        };
        // Raises Updated with a plain invoke rather than the per-handler try loop that Apply uses.
        Updated?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Returns the live list, not a copy. It holds depth samples in the order they were added, and
    /// it is trimmed only when Apply receives a depth with a value.
    /// </summary>
    public IReadOnlyList<(DateTime Timestamp, double Value)> DepthHistory => _depthHistory;
    public const int DepthHistoryMinutes = 30;
    static readonly TimeSpan DepthHistoryWindow = TimeSpan.FromMinutes(DepthHistoryMinutes);
    readonly List<(DateTime Timestamp, double Value)> _depthHistory = [];

    /// <summary>
    /// Apply swaps these lists as whole objects, so a caller holding an earlier reference keeps the
    /// earlier data.
    /// </summary>
    public List<EngineSummary> Engines { get; private set; } = [];
    public List<BatteryValue> Batteries { get; private set; } = [];
    public List<FluidLevelValue> Tanks { get; private set; } = [];
    public SpeedInfo? Speed { get; private set; }
    public CourseInfo? Course { get; private set; }
    public DepthInfo? Depth { get; private set; }
    public AutopilotStatus? Autopilot { get; private set; }
    public WindStatus? Wind { get; private set; }
    public RudderInfo? Rudder { get; private set; }
    /// <summary>
    /// Null when no reading has arrived, when the last reading had Available false, or after an
    /// unreachable poll.
    /// </summary>
    public ShorePowerInfo? ShorePower { get; private set; }

    /// <summary>Hvornår landstrømmen sidst var tilsluttet.</summary>
    public DateTime? ShorePowerSeenUtc { get; private set; }

    public List<ShellyDevice> ShellyDevices { get; private set; } = [];
    public List<ModuleStatus> Status { get; private set; } = [];
    public GnssInfo? Gnss { get; private set; }
    public PositionInfo? Position { get; private set; }

    /// <summary>
    /// How long Position survives polls that carry no position before Apply clears it.
    /// </summary>
    static readonly TimeSpan PositionGrace = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Null until the first position arrives, so any poll without a position before then clears
    /// Position at once.
    /// </summary>
    DateTime? _positionSeenUtc;
    public LicenseStatus? License { get; private set; }

    /// <summary>
    /// Returns the name of the first entry whose type and instance key both match exactly. It
    /// returns null when nothing matches and an empty string unchanged, so "styrbord" becomes
    /// "Styrbord".
    /// </summary>
    public string? FindSensorName(string sensorType, string instanceKey)
    {
        var name = SensorNames.FirstOrDefault(s => s.SensorType == sensorType && s.InstanceKey == instanceKey)?.Name;
        // Sensornavnet vises altid med stort forbogstav.
        return string.IsNullOrEmpty(name) ? name : char.ToUpperInvariant(name[0]) + name[1..];
    }

    public AlarmSettings? AlarmSettings { get; private set; }
    /// <summary>
    /// Raised on every ApplyAlarms call, local or polled, including a poll whose settings were
    /// dropped by the hold.
    /// </summary>
    public event EventHandler? AlarmsUpdated;
    /// <summary>
    /// Overwritten on every ApplyAlarms call, so a null mob clears it.
    /// </summary>
    public ManOverboardEvent? ManOverboard { get; private set; }

    // Lokale alarmindstillinger må ikke straks modsiges af et baggrunds-poll;
    // poll-indstillinger ignoreres i cirka to sekunder.
    DateTime _alarmHoldUntilUtc = DateTime.MinValue;
    /// <summary>
    /// A local change at time t makes polled settings arriving before t+2 s be ignored.
    /// </summary>
    static readonly TimeSpan LocalAlarmHold = TimeSpan.FromSeconds(2);

    /// <summary>Personlige alarm-indstillinger er lokale i appen.
    /// Baggrundsopdatering må ikke rykke dem tilbage til apiens standard.</summary>
    public void ApplyLocalAlarmSettings(AlarmSettings settings)
    {
        // The hold starts before the settings are applied, so a poll arriving right after this
        // call cannot overwrite them. Each call restarts the two seconds.
        _alarmHoldUntilUtc = DateTime.UtcNow + LocalAlarmHold;
        // The current ManOverboard is passed back in because ApplyAlarms always assigns it.
        // Passing active as null keeps ActiveAlarms unchanged.
        ApplyAlarms(settings, active: null, mob: ManOverboard, fromPoll: false);
    }

    /// <summary>
    /// Entry point for polled alarm data, whose settings are subject to the local hold.
    /// </summary>
    public void ApplyAlarms(AlarmSettings? settings, List<ActiveAlarm>? active, ManOverboardEvent? mob)
    {
        ApplyAlarms(settings, active, mob, fromPoll: true);
    }

    void ApplyAlarms(AlarmSettings? settings, List<ActiveAlarm>? active, ManOverboardEvent? mob, bool fromPoll)
    {
        // During the hold only the settings are discarded. The active alarms and MOB event from
        // the same poll still apply.
        if (fromPoll && DateTime.UtcNow < _alarmHoldUntilUtc) settings = null;
        if (settings is not null) AlarmSettings = settings;
        if (active is not null) ActiveAlarms = active;
        ManOverboard = mob;
        // Walks the invocation list instead of invoking the delegate, so the remaining handlers
        // still run after one throws.
        if (AlarmsUpdated is not null)
            foreach (EventHandler handler in AlarmsUpdated.GetInvocationList())
                try { handler(this, EventArgs.Empty); } catch { /* én lyttende må ikke vælte opdateringen */ }
    }

    public List<ActiveAlarm> ActiveAlarms { get; private set; } = [];
    public BoatSettings? BoatSettings { get; private set; }

    /// <summary>
    /// After this, BoatName falls back to an empty string.
    /// </summary>
    public void ForgetBoatSettings() => BoatSettings = null;
    public string BoatName => RigtigtBaadnavn(BoatSettings?.BoatName);

    /// <summary>
    /// Trims the name and returns an empty string for null, for whitespace only, or for the
    /// placeholder "MIN BÅD" in any casing. For example, "  Nordstjerne " gives "Nordstjerne" and "
    /// min båd " gives "".
    /// </summary>
    public static string RigtigtBaadnavn(string? navn)
    {
        string trimmet = navn?.Trim() ?? "";
        return trimmet.Length == 0 || string.Equals(trimmet, "MIN BÅD", StringComparison.OrdinalIgnoreCase) ? "" : trimmet;
    }

    /// <summary>
    /// How long a pending local layout is defended. After 10 s the incoming layout wins regardless.
    /// </summary>
    static readonly TimeSpan LokalOpstillingNaade = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Private copy of the layout the user chose. It is null when no layout is pending.
    /// </summary>
    List<InstrumentCardSetting>? _lokalOpstilling;
    DateTime _lokalOpstillingUtc;

    /// <summary>Den opstilling brugeren lige har bestemt holdes lokalt, til
    /// båden igen melder den samme. Ellers springer kortene tilbage til den gamle opstilling.</summary>
    public void ApplyLocalInstrumentLayout(List<InstrumentCardSetting> layout)
    {
        // Copies twice, once into the pending list and once into BoatSettings. Neither list shares
        // card objects with the caller or with the other.
        _lokalOpstilling = layout.Select(Kopi).ToList();
        _lokalOpstillingUtc = DateTime.UtcNow;
        // With no settings loaded yet, the layout waits only in the pending copy and is imposed on
        // the next polled settings.
        if (BoatSettings is not null)
        {
            BoatSettings.InstrumentLayout.Clear();
            BoatSettings.InstrumentLayout.AddRange(_lokalOpstilling.Select(Kopi));
        }
    }

    public void ForgetLocalInstrumentLayout() => _lokalOpstilling = null;

    /// <summary>
    /// Apply calls this before storing incoming settings. While a layout is pending and under 10 s
    /// old, it overwrites the incoming layout, unless the boat already reports the same layout. If
    /// the layout is set at t, a poll at t+3 s carrying the old layout gets the local one. A poll
    /// at t+12 s keeps its own.
    /// </summary>
    void BeskytLokalOpstilling(BoatSettings indkommende)
    {
        var egen = _lokalOpstilling;
        if (egen is null) return;
        // The pending layout has expired, so it is dropped and the incoming layout goes through.
        if (DateTime.UtcNow - _lokalOpstillingUtc > LokalOpstillingNaade)
        {
            _lokalOpstilling = null;
            return;
        }
        // The boat has confirmed the layout, so protection ends early.
        if (ErSammeOpstilling(indkommende.InstrumentLayout, egen))
        {
            _lokalOpstilling = null;
            return;
        }
        // Rewrites the incoming object in place, because Apply stores it as BoatSettings right
        // afterwards.
        indkommende.InstrumentLayout.Clear();
        indkommende.InstrumentLayout.AddRange(egen.Select(Kopi));
    }

    /// <summary>
    /// Compares card by card at the same index, so the same cards in another order count as
    /// different. Count is checked first so that b[i] stays in range.
    /// </summary>
    static bool ErSammeOpstilling(List<InstrumentCardSetting> a, List<InstrumentCardSetting> b)
        => a.Count == b.Count && !a.Where((kort, i) =>
               kort.Type != b[i].Type || kort.Enabled != b[i].Enabled || kort.Ref != b[i].Ref
               || kort.Size != b[i].Size || kort.Page != b[i].Page || kort.Name != b[i].Name
               || kort.Color != b[i].Color).Any();

    /// <summary>
    /// Copies exactly the seven fields that ErSammeOpstilling compares. A field not listed here is
    /// not carried into copies.
    /// </summary>
    static InstrumentCardSetting Kopi(InstrumentCardSetting kort) => new()
    {
        Type = kort.Type, Enabled = kort.Enabled, Ref = kort.Ref, Size = kort.Size,
        Page = kort.Page, Name = kort.Name, Color = kort.Color,
    };

    /// <summary>Aktuel status for BLE-skanningen (fx "Klar til at finde enheder...").</summary>
    public string? ScanStatusText { get; private set; }

    public event EventHandler? ScanStatusChanged;

    /// <summary>Sætter skanningsstatusteksten på hovedtråden og slår UI'et om –
    /// så det kan reagere når skanning starter/stopper.</summary>
    public void ReportScanStatus(string? status)
    {
        // Posts the work to the main thread, so right after this call the property may still hold
        // the old text. The comparison also runs there, so a repeated status raises no event.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (ScanStatusText == status) return;
            ScanStatusText = status;
            ScanStatusChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    public WeatherDisplaySettings? WeatherSettings { get; private set; }

    public event EventHandler? Updated;

    /// <summary>
    /// rudder and shorePower default to null, so callers that omit them leave those sections
    /// unchanged.
    /// </summary>
    public void Apply(
        List<EngineSummary>? engines,
        List<BatteryValue>? batteries,
        List<FluidLevelValue>? tanks,
        SpeedInfo? speed,
        CourseInfo? course,
        DepthInfo? depth,
        AutopilotStatus? autopilot,
        WindStatus? wind,
        List<ShellyDevice>? shellyDevices,
        List<ModuleStatus>? status,
        BoatSettings? boatSettings,
        PositionInfo? position,
        LicenseStatus? license,
        WeatherDisplaySettings? weatherSettings,
        List<SensorNameEntry>? sensorNames,
        bool reachable,
        RudderInfo? rudder = null,
        ShorePowerInfo? shorePower = null)
    {
        // Clears the live readings first, so only sections passed in this same call survive.
        // Settings, license, weather settings, sensor names, GNSS, AIS and depth history are left
        // untouched.
        if (!reachable)
        {
            Engines = []; Batteries = []; Tanks = []; Speed = null; Course = null; Depth = null; Autopilot = null; Wind = null; Rudder = null; ShorePower = null; ShellyDevices = []; Status = []; Position = null;
        }
        if (engines is not null) Engines = engines;
        if (batteries is not null) Batteries = batteries;
        if (tanks is not null) Tanks = tanks;
        if (speed is not null) Speed = speed;
        if (course is not null) Course = course;
        if (autopilot is not null) Autopilot = autopilot;
        if (wind is not null) Wind = wind;
        if (rudder is not null) Rudder = rudder;
        // An unavailable reading sets ShorePower to null. ShorePowerSeenUtc advances only on an
        // available reading, so it keeps the time of the last connection.
        if (shorePower is not null)
        {
            ShorePower = shorePower.Available ? shorePower : null;
            if (shorePower.Available) ShorePowerSeenUtc = DateTime.UtcNow;
        }
        if (depth is not null)
        {
            Depth = depth;
            // Only a depth with a value extends the history. The sample uses the reading's own
            // timestamp when present, otherwise the current time.
            if (depth.DepthMeters is { } depthMeters)
            {
                _depthHistory.Add((depth.Timestamp ?? DateTime.UtcNow, depthMeters));
                // Trimming uses the current time, so old samples go only when a new depth arrives.
                // A sample whose Timestamp is already over 30 minutes old is removed right after
                // being added.
                DateTime cutoff = DateTime.UtcNow - DepthHistoryWindow;
                _depthHistory.RemoveAll(sample => sample.Timestamp < cutoff);
            }
        }
        if (shellyDevices is not null) ShellyDevices = shellyDevices;
        if (status is not null) Status = status;
        if (boatSettings is not null)
        {
            // Runs before the local-layout check, so the check compares the list in the form in
            // which it is stored.
            boatSettings.EnsureKnownInstrumentCardTypes();
            BeskytLokalOpstilling(boatSettings);
            BoatSettings = boatSettings;
        }
        // With the last position at t, a blank poll at t+5 s keeps Position and one at t+25 s
        // clears it. An unreachable poll has already cleared it above, regardless of this grace
        // period.
        if (position is not null)
        {
            Position = position;
            _positionSeenUtc = DateTime.UtcNow;
        }
        else if (_positionSeenUtc is null || DateTime.UtcNow - _positionSeenUtc.Value > PositionGrace)
        {
            // Bådens GNSS har været forsvundet længe nok til at det er rigtigt.
            // (En enkelt blank status - et net der dykker - må ikke slå kortet fra og til.)
            Position = null;
        }
        if (license is not null) License = license;
        if (weatherSettings is not null) WeatherSettings = weatherSettings;
        if (sensorNames is not null) SensorNames = sensorNames;

        // Set after all sections so that handlers of Updated read it together with the same poll's
        // data.
        IsApiReachable = reachable;

        if (Updated is not null)
            foreach (EventHandler handler in Updated.GetInvocationList())
                try { handler(this, EventArgs.Empty); } catch { /* én lyttende må ikke vælte opdateringen */ }
    }

    public List<AisTarget> AisTargets { get; private set; } = [];

    /// <summary>
    /// A null list keeps the previous targets, and no event is raised.
    /// </summary>
    public void ApplyAis(List<AisTarget>? targets)
    {
        if (targets is not null) AisTargets = targets;
    }

    /// <summary>
    /// A null value keeps the previous GNSS info, including across unreachable polls.
    /// </summary>
    public void ApplyGnss(GnssInfo? gnss)
    {
        if (gnss is not null)
            Gnss = gnss;
    }

    public RouteNavigationStatus? Navigation { get; private set; }
    /// <summary>
    /// Assigned as given, so null clears the navigation status.
    /// </summary>
    public void ApplyNavigation(RouteNavigationStatus? navigation) => Navigation = navigation;
    public RouteAutopilotStatus? RouteAutopilot { get; private set; }
    public void ApplyRouteAutopilot(RouteAutopilotStatus? status) => RouteAutopilot = status;

    public SolarInfo? Solar { get; private set; }

    /// <summary>Hvornår solcelle-data sidst viste en aktiv lader.</summary>
    public DateTime? SolarSeenUtc { get; private set; }

    /// <summary>
    /// A reading with Available false is stored as null. A charger with Status "ok" and Age 120
    /// refreshes SolarSeenUtc, but an Age of 300 or a null Age does not.
    /// </summary>
    public void ApplySolar(SolarInfo? solar)
    {
        Solar = solar is { Available: true } ? solar : null;
        // Kun en lader med status "ok" og en alder under 300 holder kortet fremme.
        if (Solar?.Chargers.Any(c => c.Status == "ok" && c.Age is < 300) == true)
            SolarSeenUtc = DateTime.UtcNow;
    }

    public BusDataSnapshot? BusData { get; private set; }
    /// <summary>
    /// Assigned as given, like Screens and TripQueue, so null clears the section.
    /// </summary>
    public void ApplyBusData(BusDataSnapshot? busData) => BusData = busData;

    public ScreensInfo? Screens { get; private set; }
    public void ApplyScreens(ScreensInfo? screens) => Screens = screens;
    public TripQueueInfo? TripQueue { get; private set; }
    public void ApplyTripQueue(TripQueueInfo? trip) => TripQueue = trip;
    public List<DscIncomingCall> DscIncomingCalls { get; private set; } = [];

    /// <summary>Indkomne DSC-opkald, så DSC-skærmen kan vise opkaldet selv.</summary>
    public void ApplyDscIncomingCalls(List<DscIncomingCall>? calls)
        => DscIncomingCalls = calls ?? [];

    public List<MediaPlayerStatus> MediaPlayers { get; private set; } = [];
    public List<DscDistressCall> DscCalls { get; private set; } = [];

    /// <summary>Erstatter hele listen over medieafspillere - ikke en tilføjelse.</summary>
    public void ReplaceMediaPlayers(List<MediaPlayerStatus> media)
        => MediaPlayers = media;

    /// <summary>Tømmer listen over medieafspillere.</summary>
    public void ClearMediaPlayers()
        => MediaPlayers = [];

    /// <summary>Glemmer licensen og markerer API'et som utilgængeligt, når enheden skiftes.</summary>
    public void ForgetDevice()
    {
        // Cached readings and BoatSettings stay in place. Only the license and reachability are
        // reset.
        License = null;
        IsApiReachable = false;
    }

    public void ApplyMediaAndDsc(List<MediaPlayerStatus>? media, List<DscDistressCall>? dsc)
    {
        // Null becomes an empty list instead of keeping the old data, unlike Apply.
        MediaPlayers = media ?? [];
        DscCalls = dsc ?? [];
    }

    /// <summary>
    /// Linear lookups that return the first match, or null if none matches. Any duplicates after
    /// the first are ignored.
    /// </summary>
    public EngineSummary? FindEngine(int instance) => Engines.FirstOrDefault(e => e.Instance == instance);
    public BatteryValue? FindBattery(int instance) => Batteries.FirstOrDefault(b => b.Instance == instance);
    public FluidLevelValue? FindTank(int instance) => Tanks.FirstOrDefault(t => t.Instance == instance);
    public ShellyDevice? FindShellyDevice(string name) => ShellyDevices.FirstOrDefault(d => d.Name == name);

    public List<SensorNameEntry> SensorNames { get; private set; } = [];

    /// <summary>
    /// False until the first Apply and after ForgetDevice. Otherwise it is the reachable value from
    /// the latest Apply.
    /// </summary>
    public bool IsApiReachable { get; private set; }
}
