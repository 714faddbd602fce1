/*
 * Backs the settings screen. The constructor fills every option list and backing field from the
 * settings service, the live data store and the translation service, and hooks remote-state and
 * night-mode events. RefreshFromLiveData and ReloadAlarmsFromStore later re-sync that state from
 * the store. Edits to instrument-card rows and sensor-name rows are saved after a 700 ms debounce:
 * a version counter means only the last edit in a burst is sent. While _reloadingAlarms is set,
 * ScheduleAutoSave does nothing, so a reload does not save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Seltabex.Display.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    public SettingsViewModel(
        ISettingsService settings,
        IApiClient api,
        IApiDiscoveryService discovery,
        LiveDataStore store,
        RemoteConnectionState remoteState,
        TranslationService translations,
        RemoteConnectionService remote,
        DataPollingService polling)
    {
        // The constructor assigns backing fields rather than properties, so no property setter
        // logic and no change notification runs during construction.
        _polling = polling;
        _settings = settings;
        _api = api;
        _discovery = discovery;
        _store = store;
        _remoteState = remoteState;
        _remote = remote;
        _translations = translations;

        // The first option has a null code and stands for following the device. A null stored
        // language therefore matches it, and any unknown stored code also falls back to it through
        // index 0.
        LanguageOptions.Add(new LanguageOption(Strings.Get("Settings_LanguageFollowDevice"), null));
        foreach (string code in translations.AvailableLanguages)
            LanguageOptions.Add(new LanguageOption(DescribeLanguage(code), code));
        string chosen = settings.GetLanguage();
        _selectedLanguageOption = LanguageOptions.FirstOrDefault(o => o.Code == chosen) ?? LanguageOptions[0];
        // Changes to the remote state are marshalled onto the main thread before the UI is told
        // that remote-dependent properties, such as edit rights and reboot, changed.
        remoteState.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
        {
            OnPropertyChanged(nameof(CanEditBoatSettings));
            OnPropertyChanged(nameof(IsRemote));
            OnPropertyChanged(nameof(BoatSettingsOpacity));
            OnPropertyChanged(nameof(CanReboot));
            OnPropertyChanged(nameof(IsRemoteSignedIn));
            OnPropertyChanged(nameof(RemoteAccountText));
            OnPropertyChanged(nameof(CanEnableAisBeacon));
        });

        var apiBaseUrl = settings.GetApiBaseUrl();
        _apiBaseUrl = apiBaseUrl;

        // If the store has no boat settings yet, the defaults are shown instead.
        var boatSettings = store.BoatSettings ?? BoatSettings.CreateDefault();
        _boatName = LiveDataStore.RigtigtBaadnavn(boatSettings.BoatName);
        _draftText = FormatDraft(boatSettings.DraftMetres);
        _lengthText = FormatDraft(boatSettings.LengthFeet);
        _beamText = FormatDraft(boatSettings.BeamMetres);
        _heightText = FormatDraft(boatSettings.HeightMetres);
        _selectedBoatTypeOption = BoatTypeOptions.FirstOrDefault(o => o.Value == boatSettings.BoatType)!;
        _defaultSpeedText = FormatDraft(boatSettings.DefaultSpeedKnots);
        _selectedFuelTypeOption = FuelTypeOptions.FirstOrDefault(o => o.Value == boatSettings.FuelType) ?? FuelTypeOptions[0];
        _soundingsOwnOnly = boatSettings.SoundingsOwnOnly;
        // A null AisBeaconEnabled is treated as off.
        _aisBeaconEnabled = boatSettings.AisBeaconEnabled ?? false;
        ApplyMmsi(boatSettings.Mmsi);
        AddInstrumentCardRows(boatSettings.InstrumentLayout);

        var alarms = store.AlarmSettings ?? new AlarmSettings();
        _boatMode = alarms.Mode;
        ApplyAlarmSettings(alarms);

        // The stored timeout must match an option's seconds exactly; otherwise the fourth option
        // is selected.
        _selectedScreensaverTimeoutOption = ScreensaverTimeoutOptions.FirstOrDefault(o =>
            o.Seconds == settings.GetScreensaverTimeoutSeconds()) ?? ScreensaverTimeoutOptions[3];
        _keepScreenOn = settings.GetKeepScreenOn();
        _nightMode = settings.GetNightMode();
        // Keeps NightMode in step when the setting changes elsewhere, again on the main thread.
        settings.NightModeChanged += (_, _) => MainThread.BeginInvokeOnMainThread(() => NightMode = settings.GetNightMode());

        ApplyWeatherSettings(store.WeatherSettings ?? WeatherDisplaySettings.CreateDefault());

        RefreshSensorNameRows();
    }

    // Det af vejrindstillingerne, som konstruktøren og ReloadAlarmsFromStore læser fra LiveDataStore.
    private void ApplyWeatherSettings(WeatherDisplaySettings weather)
    {
        _weatherEnabled = weather.Enabled;
        _useBoatPosition = weather.UseBoatPosition;
        _fixedLocationName = weather.FixedLocationName;
        _fixedLatitude = weather.FixedLatitude;
        _fixedLongitude = weather.FixedLongitude;
    }

    public void RefreshFromLiveData()
    {
        // Battery options, sensor rows, cards and licence info are refreshed first; the boat
        // settings from the store are applied last.
        RefreshBatteryOptions();
        RefreshSensorNameRows();
        RefreshInstrumentCards();
        RefreshLicenseInfo();
        ApplyBoatSettings(_store.BoatSettings);
    }

    /// <summary>
    /// A null settings object leaves the current values untouched. Unlike the constructor, this
    /// goes through the public properties, so change notifications fire for each field.
    /// </summary>
    private void ApplyBoatSettings(BoatSettings? settings)
    {
        if (settings is null) return;

        _felterFraBoxId = settings.BoxId;
        // The flag is raised only around these assignments and is cleared in finally, so an
        // exception from a setter cannot leave it stuck.
        _applyingFromServer = true;
        try
        {
            BoatName = LiveDataStore.RigtigtBaadnavn(settings.BoatName);
            DraftText = FormatDraft(settings.DraftMetres);
            LengthText = FormatDraft(settings.LengthFeet);
            BeamText = FormatDraft(settings.BeamMetres);
            HeightText = FormatDraft(settings.HeightMetres);
            SelectedBoatTypeOption = BoatTypeOptions.FirstOrDefault(o => o.Value == settings.BoatType)!;
            DefaultSpeedText = FormatDraft(settings.DefaultSpeedKnots);
            SelectedFuelTypeOption = FuelTypeOptions.FirstOrDefault(o => o.Value == settings.FuelType) ?? FuelTypeOptions[0];
            SoundingsOwnOnly = settings.SoundingsOwnOnly;
            AisBeaconEnabled = settings.AisBeaconEnabled ?? false;
            ApplyMmsi(settings.Mmsi);
        }
        finally
        {
            _applyingFromServer = false;
        }
    }

    /// <summary>
    /// Merges layout entries into InstrumentCards without removing or updating existing rows; only
    /// card types not yet listed are appended. Entries whose type does not parse as
    /// InstrumentCardType are skipped.
    /// </summary>
    private void AddInstrumentCardRows(IEnumerable<InstrumentCardSetting> layout)
    {
        var existing = InstrumentCards.Select(c => c.Type).ToHashSet();
        foreach (InstrumentCardSetting setting in layout)
        {
            if (!Enum.TryParse(setting.Type, out InstrumentCardType type) || type == InstrumentCardType.Light) continue;
            // Præsentations-celler (sensorrefs eller fane-pointere) og serverens
            // interne BusInfo-blok hører ikke hjemme i ON/OFF-listen.
            if (!string.IsNullOrWhiteSpace(setting.Ref) || !string.IsNullOrEmpty(setting.Page) || type == InstrumentCardType.BusInfo) continue;
            // HashSet.Add returns false for a type already shown or repeated earlier in the same
            // layout, so each type gets at most one row.
            if (!existing.Add(type)) continue;

            var row = new InstrumentCardRow
            {
                Type = type,
                DisplayName = Strings.Get(CardDisplayKeys.GetValueOrDefault(type, setting.Type)),
                Enabled = setting.Enabled,
            };
            // Toggling a row's Enabled schedules a debounced boat-settings save.
            row.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(InstrumentCardRow.Enabled)) ScheduleAutoSave();
            };
            InstrumentCards.Add(row);
        }
    }

    /// <summary>Genindlæser kortlisten når serverens layout skifter (SA-268) — uden
    /// betjening rører brugeren aldrig de viste kort, og ingen auto-save kører.</summary>
    public void RefreshInstrumentCards()
    {
        var layout = _store.BoatSettings?.InstrumentLayout;
        // A null or empty layout is ignored, so existing rows stay as they are.
        if (layout is not { Count: > 0 }) return;
        AddInstrumentCardRows(layout);
    }

    public void RefreshSensorNameRows()
    {
        // Sorting by sensor type, then instance key, gives the target order that the insert loop
        // below rebuilds.
        var entries = _store.SensorNames.OrderBy(e => e.SensorType).ThenBy(e => e.InstanceKey).ToList();

        // Rows whose type and key pair is gone from the store are removed. ToList snapshots them
        // first so the collection is not changed while it is being enumerated.
        foreach (SensorNameRow row in SensorNameRows.Where(r =>
                     !entries.Any(e => e.SensorType == r.SensorType && e.InstanceKey == r.InstanceKey)).ToList())
            SensorNameRows.Remove(row);

        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Existing rows are kept as they are, so a name the user is typing is not overwritten
            // by the store.
            if (SensorNameRows.Any(r => r.SensorType == entry.SensorType && r.InstanceKey == entry.InstanceKey))
                continue;
            var row = new SensorNameRow
            {
                SensorType = entry.SensorType,
                InstanceKey = entry.InstanceKey,
                DisplayLabel = BuildSensorLabel(entry.SensorType, entry.InstanceKey),
                Name = entry.Name,
                CapacityLitresText = entry.CapacityLitres?.ToString("0.#", CultureInfo.CurrentCulture),
            };
            row.PropertyChanged += (_, args) =>
            {
                // Name edits and capacity edits each schedule their own save for this row.
                if (args.PropertyName == nameof(SensorNameRow.Name))
                    ScheduleSensorNameAutoSave(row);
                if (args.PropertyName == nameof(SensorNameRow.CapacityLitresText))
                    ScheduleTankCapacityAutoSave(row);
            };
            // Inserting at the sorted index keeps the order. For example, with entries A, B, C and
            // rows A, C, B is missing at i = 1 and goes between them. Math.Min clamps the index
            // when fewer rows exist.
            SensorNameRows.Insert(Math.Min(i, SensorNameRows.Count), row);
        }

        // Raised after the list may have changed size.
        OnPropertyChanged(nameof(HasNoSensorNames));
    }

    private static string BuildSensorLabel(string sensorType, string instanceKey)
    {
        // Falls back to the raw sensor type when no translation key is mapped.
        string typeName = Strings.Get(SensorTypeKeys.GetValueOrDefault(sensorType, sensorType));
        string[] parts = instanceKey.Split(':');
        // Only keys with exactly two colon-separated parts are split. For example, "3" or "a:b:c"
        // is shown whole, while "1:2" supplies "1" and "2" to the type-specific format.
        if (parts.Length != 2) return Strings.Format("Sensor_LabelInstance", typeName, instanceKey);

        return sensorType switch
        {
            "temperature" => Strings.Format("Sensor_LabelTypeInstance", typeName, parts[0], parts[1]),
            "switch" => Strings.Format("Sensor_LabelBankChannel", typeName, parts[0], parts[1]),
            _ => Strings.Format("Sensor_LabelSourceInstance", typeName, parts[0], parts[1]),
        };
    }

    // Det af alarmindstillingerne, som konstruktøren og ReloadAlarmsFromStore læser fra LiveDataStore.
    private void ApplyAlarmSettings(AlarmSettings alarms)
    {
        // Battery options are rebuilt first because the shore-power battery selection below looks
        // them up.
        BatteryOptions = BuildBatteryOptions(_store);

        // Prefers the first enabled low-battery rule, otherwise the first rule; with no rules, the
        // id and threshold are null.
        var lowBatteryRule = alarms.LowBatteryRules.FirstOrDefault(r => r.Enabled)
            ?? alarms.LowBatteryRules.FirstOrDefault();
        double? storedThreshold = lowBatteryRule?.ThresholdVoltage;
        _lowBatteryRuleId = lowBatteryRule?.Id;
        // Volt values match within 0.05 V, so a stored 12.03 selects a 12.0 option. Options with
        // null Volts never match, and the first option is the fallback.
        _selectedLowBatteryThreshold = LowBatteryThresholdOptions.FirstOrDefault(o =>
            o.Volts is { } v && storedThreshold is { } s && Math.Abs(v - s) < 0.05) ?? LowBatteryThresholdOptions[0];

        _geofenceEnabled = alarms.Geofence.Enabled;
        _geofenceRadiusMeters = alarms.Geofence.RadiusMeters;
        _geofenceSoundEnabled = alarms.Geofence.Channels.SoundEnabled;
        _geofenceEmailEnabled = alarms.Geofence.Channels.EmailEnabled;
        _geofenceSmsEnabled = alarms.Geofence.Channels.SmsEnabled;
        _geofenceCenterLat = alarms.Geofence.CenterLatitude;
        _geofenceCenterLon = alarms.Geofence.CenterLongitude;
        _geofenceCenterText = FormatGeofenceCenter();

        _shorePowerEnabled = alarms.ShorePower.Enabled;
        _shorePowerBatteryInstance = alarms.ShorePower.BatteryInstance;
        _shorePowerBatteryKey = alarms.ShorePower.BatteryKey;
        // Matches the saved battery key first, then the numeric instance; if neither is found, the
        // selection is null.
        _selectedShorePowerBattery = BatteryOptions.FirstOrDefault(o => o.Key == _shorePowerBatteryKey)
            ?? BatteryOptions.FirstOrDefault(o => o.Instance == _shorePowerBatteryInstance);
        _shorePowerSoundEnabled = alarms.ShorePower.Channels.SoundEnabled;
        _shorePowerEmailEnabled = alarms.ShorePower.Channels.EmailEnabled;
        _shorePowerSmsEnabled = alarms.ShorePower.Channels.SmsEnabled;

        // A missing AIS rule is replaced by a default AisCollisionRule instance.
        var ais = alarms.AisCollision ?? new AisCollisionRule();
        _aisCollisionEnabled = ais.Enabled;
        _selectedAisCollisionMinutes = AisCollisionMinutesOptions.FirstOrDefault(o => o.Minutes == ais.WarningMinutes)
            ?? AisCollisionMinutesOptions.First(o => o.Minutes == 3);
        _aisCollisionSoundEnabled = ais.Channels.SoundEnabled;
        _aisCollisionEmailEnabled = ais.Channels.EmailEnabled;
        _aisCollisionSmsEnabled = ais.Channels.SmsEnabled;
        // The passing distance defaults to 100 m. Without an exact match the nearest option wins;
        // for example, with options of 100 and 200, a value of 130 selects 100. OrderBy is stable,
        // so ties go to the earlier option.
        int passing = ais.PassingDistanceMeters ?? 100;
        _selectedAisPassingDistance = AisPassingDistanceOptions.FirstOrDefault(o => o.Meters == passing)
            ?? AisPassingDistanceOptions.OrderBy(o => Math.Abs(o.Meters - passing)).First();
        UpdateAisCollisionSummary();

        LoadSwitchInputs(alarms);
        var routeWeather = alarms.RouteWeather ?? new RouteWeatherRule();
        _routeWeatherEnabled = routeWeather.Enabled;
        _routeWeatherSoundEnabled = routeWeather.Channels.SoundEnabled;
        _routeWeatherEmailEnabled = routeWeather.Channels.EmailEnabled;
        _routeWeatherSmsEnabled = routeWeather.Channels.SmsEnabled;
        _emailAddress = alarms.Notifications.EmailAddress;
        _smsPhoneNumber = alarms.Notifications.SmsPhoneNumber;
        _emergencyName = alarms.EmergencyContact?.Name;
        _emergencyPhone = alarms.EmergencyContact?.Phone;
        _emergencyEmail = alarms.EmergencyContact?.Email;
        // These three fields are set directly, so their notifications are raised here explicitly.
        OnPropertyChanged(nameof(EmergencyName));
        OnPropertyChanged(nameof(EmergencyPhone));
        OnPropertyChanged(nameof(EmergencyEmail));

        _knownBatteriesText = FormatKnownBatteries(_store.Batteries);
    }

    /// <summary>
    /// Syncs the alarm controls from the store's alarm settings.
    /// </summary>
    public void ReloadAlarmsFromStore()
    {
        // The guess is shown unless the store positively reports a known meter, including when
        // ShorePower is null.
        ShowShoreBatteryGuess = _store.ShorePower?.MeterKnown != true;

        // Weather settings are reapplied only when the store has them.
        if (_store.WeatherSettings is { } weather) ApplyWeatherSettings(weather);

        var alarms = _store.AlarmSettings;
        // An empty property name tells bindings that every property changed, so the weather fields
        // refresh even without alarm settings.
        if (alarms is null) { OnPropertyChanged(string.Empty); return; }

        // While this flag is set, ScheduleAutoSave returns early, so the assignments below do not
        // trigger saves.
        _reloadingAlarms = true;
        try
        {
            ShorePowerEnabled = alarms.ShorePower.Enabled;
            ShorePowerSoundEnabled = alarms.ShorePower.Channels.SoundEnabled;
            ShorePowerEmailEnabled = alarms.ShorePower.Channels.EmailEnabled;
            ShorePowerSmsEnabled = alarms.ShorePower.Channels.SmsEnabled;

            GeofenceEnabled = alarms.Geofence.Enabled;
            GeofenceSoundEnabled = alarms.Geofence.Channels.SoundEnabled;
            GeofenceEmailEnabled = alarms.Geofence.Channels.EmailEnabled;
            GeofenceSmsEnabled = alarms.Geofence.Channels.SmsEnabled;

            var ais = alarms.AisCollision ?? new AisCollisionRule();
            AisCollisionEnabled = ais.Enabled;
            AisCollisionSoundEnabled = ais.Channels.SoundEnabled;
            AisCollisionEmailEnabled = ais.Channels.EmailEnabled;
            AisCollisionSmsEnabled = ais.Channels.SmsEnabled;

            var routeWeather = alarms.RouteWeather ?? new RouteWeatherRule();
            RouteWeatherEnabled = routeWeather.Enabled;
            RouteWeatherEmailEnabled = routeWeather.Channels.EmailEnabled;
            RouteWeatherSmsEnabled = routeWeather.Channels.SmsEnabled;

            BoatMode = alarms.Mode;
            // After the toggles, ApplyAlarmSettings rewrites the remaining backing fields, and the
            // empty-name notification then refreshes every binding at once.
            ApplyAlarmSettings(alarms);
            OnPropertyChanged(string.Empty);
        }
        finally
        {
            // Cleared in finally so later edits can auto-save even if the reload throws.
            _reloadingAlarms = false;
        }
    }

    private void ScheduleAutoSave()
    {
        if (_reloadingAlarms) return;
        // Each call bumps the version and starts a debounce whose task is not awaited. For
        // example, edits at 0 ms and 300 ms get versions 1 and 2: the first wakes at 700 ms, sees
        // it is stale and returns; the second saves at about 1000 ms.
        int version = ++_autoSaveVersion;
        _ = DebounceAutoSaveAsync(version);
    }

    private async Task DebounceAutoSaveAsync(int version)
    {
        await Task.Delay(700);
        if (version != _autoSaveVersion) return;
        await SaveBoatSettingsAsync();
    }

    private void ScheduleSensorNameAutoSave(SensorNameRow row)
    {
        string key = row.SensorType + ":" + row.InstanceKey;
        // Versions are kept per type:instance key, so edits to different sensors debounce
        // independently.
        int version = _sensorNameSaveVersions[key] = _sensorNameSaveVersions.GetValueOrDefault(key) + 1;
        _ = DebounceSensorNameSaveAsync(row, key, version);
    }

    private async Task DebounceSensorNameSaveAsync(SensorNameRow row, string key, int version)
    {
        await Task.Delay(700);
        if (_sensorNameSaveVersions.GetValueOrDefault(key) != version) return;
        // Sends the row's name as it is when the delay ends, not as it was when the edit was made.
        await _api.SetSensorNameAsync(row.SensorType, row.InstanceKey, row.Name);
    }
}
