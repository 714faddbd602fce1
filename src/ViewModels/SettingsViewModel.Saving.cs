/*
 * Turns the settings form into settings objects, sends them through the API, and loads device
 * status texts. Free-text fields go through ParseDraft, ParseTal and ParseCapacity into nullable
 * numbers, where an invalid entry becomes null. BuildBoatSettings, BuildAlarmSettings and
 * BuildWeatherSettings assemble the objects that SaveBoatSettingsAsync and SetBoatModeAsync send.
 * Tank capacity edits are saved after a 700 ms pause, using per-row counters in
 * _sensorNameSaveVersions to drop superseded edits. Each Load*StatusAsync method queries one
 * endpoint and writes a localized text, and sometimes a problem flag, into bound properties.
 * ConnectAsync, ScanAsync and Save manage ApiBaseUrl and _api.BaseUrl.
 */
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Seltabex.Display.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The "tank-capacity:" prefix keeps these counters apart from any other keys held in
    /// _sensorNameSaveVersions.
    /// </summary>
    private void ScheduleTankCapacityAutoSave(SensorNameRow row)
    {
        string key = "tank-capacity:" + row.InstanceKey;
        // Versionér per række, så kun den seneste indtastning gemmes.
        int version = _sensorNameSaveVersions[key] = _sensorNameSaveVersions.GetValueOrDefault(key) + 1;
        // The debounce task is discarded, so the caller returns at once and never observes the
        // save's outcome.
        _ = DebounceTankCapacitySaveAsync(row, key, version);
    }

    private async Task DebounceTankCapacitySaveAsync(SensorNameRow row, string key, int version)
    {
        // Kun den nyeste indtastning gælder — korrigér "15" → "150" skal ikke sende "15" først.
        await Task.Delay(700);
        // Example: typing "15" and then "150" within 700 ms schedules versions 1 and 2. Version 1
        // wakes up, sees 2 stored and returns, so only version 2 sends.
        if (_sensorNameSaveVersions.GetValueOrDefault(key) != version) return;

        // The row's text is read after the delay, not when the save was scheduled. A null capacity
        // is sent as is.
        await _api.SetTankCapacityAsync(row.InstanceKey, ParseCapacity(row.CapacityLitresText));
    }

    // Tomt felt ⇒ null (fjern kapaciteten). Kun et positivt tal gælder; alt andet giver også null.
    private static double? ParseCapacity(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Comma and dot are both read as the decimal sign, and NumberStyles.Float also accepts
        // exponents. "1,5" gives 1.5, "1e3" gives 1000, and "0", "-3" or "abc" give null.
        return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double litres)
               && litres > 0
            ? litres
            : null;
    }

    // Kendte batterier pr. instans, med spænding når den kendes.
    private static string FormatKnownBatteries(List<BatteryValue> batteries)
    {
        // An empty list shows a fixed text instead of an empty join.
        if (batteries.Count == 0) return Strings.Get("Settings_NoBatteriesOnNetwork");
        // Batteries are sorted by instance. The voltage uses one decimal in the current culture,
        // so 12.64 V shows as 12.6.
        IEnumerable<string> parts = batteries
            .OrderBy(b => b.Instance)
            .Select(b => b.VoltageV is double v
                ? Strings.Format("Settings_InstanceWithVoltage", b.Instance, v.ToString("0.0"))
                : Strings.Format("Settings_Instance", b.Instance));
        return Strings.Format("Settings_BatteriesOnNetwork", string.Join(", ", parts));
    }

    /// <summary>
    /// Sends the chosen language to the device inside the full boat settings. Nothing is sent
    /// before the store holds boat settings.
    /// </summary>
    private async Task PushLanguageToDeviceAsync(string language)
    {
        try
        {
            BoatSettings? current = _store.BoatSettings;
            if (current == null) return;

            // This assignment changes the store's own BoatSettings object in place, so the new
            // language is visible locally even if the request below fails.
            current.Language = language;
            // Any exception from the request is caught and ignored, so callers never see a failure
            // here.
            await _api.SetBoatSettingsAsync(current, _settings.GetOrCreateDeviceId());
        }
        catch
        {
        }
    }

    // Sprogets eget navn med stort begyndelsesbogstav; en ukendt kode vises som koden.
    private static string DescribeLanguage(string code)
    {
        try
        {
            // Keeps only the text before any parenthesis in the culture's native name, so "English
            // (United Kingdom)" becomes "English". The first letter is then upper-cased, so
            // "dansk" becomes "Dansk".
            string native = CultureInfo.GetCultureInfo(code).NativeName.Split('(')[0].Trim();
            return char.ToUpper(native[0], CultureInfo.CurrentCulture) + native[1..];
        }
        catch (CultureNotFoundException)
        {
            // A code the runtime doesn't know is shown upper-cased instead of by name.
            return code.ToUpperInvariant();
        }
    }

    // Dybgang er valgfri: tomt felt eller ugyldigt tal giver null. Komma og punktum tolkes begge som decimaltegn.
    private static double? ParseDraft(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double metres)) return null;
        // Only values above 0 and up to 30 are kept, rounded to two decimals: "1,256" gives 1.26,
        // while "0" and "31" give null.
        return metres is > 0 and <= 30 ? Math.Round(metres, 2) : null;
    }

    // Tal inden for [min; max], afrundet til to decimaler; ellers null.
    private static double? ParseTal(string? text, double min, double max)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double metres)) return null;
        // Both bounds are inclusive. With the length limits of 6 and 300 used in
        // BuildBoatSettings, "5" gives null and "6" gives 6.
        return metres >= min && metres <= max ? Math.Round(metres, 2) : null;
    }

    /// <summary>
    /// Null, zero and negative values show as an empty field. Otherwise up to two decimals are
    /// shown in the current culture, so 2.0 shows as "2" and 1.5 shows as "1.5" or "1,5".
    /// </summary>
    private static string FormatDraft(double? metres) =>
        metres is > 0 ? metres.Value.ToString("0.##", CultureInfo.CurrentCulture) : "";

    public void ApplyMmsi(uint? mmsi)
    {
        // A missing MMSI shows the literal "N/A".
        MmsiText = mmsi.HasValue ? mmsi.Value.ToString() : "N/A";
        MmsiDescription = mmsi == null
            ? Strings.Get("Settings_MmsiHelpMissing")
            : Strings.Get("Settings_MmsiHelpFound");

        // HarEgenTransponder follows whether an MMSI exists. BuildBoatSettings sends
        // AisBeaconEnabled only while it is false.
        HarEgenTransponder = mmsi != null;
        // The three notifications are raised by hand so bindings re-read HarEgenTransponder,
        // CanEnableAisBeacon and AisBeaconHelpText.
        OnPropertyChanged(nameof(HarEgenTransponder));
        OnPropertyChanged(nameof(CanEnableAisBeacon));
        OnPropertyChanged(nameof(AisBeaconHelpText));
    }

    public bool UseFixedLocation
    {
        // Read-only inverse of UseBoatPosition. The Select commands change UseBoatPosition, not
        // this property.
        get => !UseBoatPosition;
    }

    public void Save()
    {
        // Stores the address for later sessions and points the API client at it for all following
        // calls.
        _settings.SetApiBaseUrl(ApiBaseUrl);
        _api.BaseUrl = ApiBaseUrl;
        StatusText = "Gemt.";
    }

    public async Task ConnectAsync()
    {
        if (string.IsNullOrWhiteSpace(ApiBaseUrl))
        {
            StatusText = Strings.Get("Settings_ConnectNoAddress");
            return;
        }

        string input = ApiBaseUrl.Trim();
        StatusText = Strings.Format("Settings_Connecting", input);
        (string? normalized, string? error) = await _polling.ConnectToAsync(input);
        if (normalized == null)
        {
            StatusText = Strings.Format("Settings_ConnectFailed", input, error ?? "");
            return;
        }
        // On success the field is replaced with the normalized address. Unlike ScanAsync, this
        // method doesn't call Save.
        ApiBaseUrl = normalized;
        StatusText = Strings.Format("Settings_Connected", normalized);
    }

    public async Task ScanAsync()
    {
        StatusText = Strings.Get("Settings_ScanningNetwork");
        // Progress<T> captures the synchronization context it is created on, so each progress
        // message is posted back there before StatusText is set.
        IProgress<string> progress = new Progress<string>(msg => { StatusText = msg; });
        string? url = await _discovery.DiscoverAsync(5000, progress);
        if (url == null)
        {
            StatusText = Strings.Get("Settings_ApiNotFound");
            return;
        }
        ApiBaseUrl = url;
        // The discovered address is persisted at once. Save's own status text is then overwritten
        // by the found message.
        Save();
        StatusText = Strings.Format("Settings_ApiFound", url);
    }

    public async Task SetBoatModeAsync(BoatMode mode)
    {
        // BoatMode must be set before BuildAlarmSettings reads it. Only the alarm settings are
        // sent, and a non-null reply counts as success.
        BoatMode = mode;
        bool ok = await _api.SetAlarmSettingsAsync(BuildAlarmSettings()) != null;
        StatusText = ok ? Strings.Get("Settings_StatusSaved") : Strings.Get("Settings_StatusSaveFailed");
    }

    public async Task SaveBoatSettingsAsync()
    {
        // Kopiér det gemte instrumentlayout og læg sidens til/fra-valg for standardkortene ovenpå.
        List<InstrumentCardSetting> layout = (_store.BoatSettings?.InstrumentLayout ?? new())
            .Select(c => new InstrumentCardSetting { Type = c.Type, Enabled = c.Enabled, Ref = c.Ref, Size = c.Size, Page = c.Page, Name = c.Name, Color = c.Color, Id = c.Id })
            .ToList();
        foreach (InstrumentCardRow row in InstrumentCards)
        {
            // A standard card is one with the same type, a blank Ref and an empty Page. The first
            // such card gets the row's on/off value. If none exists, a new card with only type and
            // flag is appended.
            InstrumentCardSetting? existing = layout.FirstOrDefault(c => c.Type == row.Type.ToString() && string.IsNullOrWhiteSpace(c.Ref) && string.IsNullOrEmpty(c.Page));
            if (existing != null) existing.Enabled = row.Enabled;
            else layout.Add(new InstrumentCardSetting { Type = row.Type.ToString(), Enabled = row.Enabled });
        }

        // Boks-id fra de indlæste felter, ellers det gemte.
        BoatSettings settings = BuildBoatSettings(layout, _felterFraBoxId ?? _store.BoatSettings?.BoxId);
        // The three saves run one after the other, and each runs even if an earlier one failed.
        bool boatOk = await _api.SetBoatSettingsAsync(settings, _settings.GetOrCreateDeviceId());
        bool alarmsOk = await _api.SetAlarmSettingsAsync(BuildAlarmSettings()) != null;
        // A remote client doesn't save the weather settings.
        bool weatherOk = _remoteState.IsRemote || await _api.SetWeatherDisplaySettingsAsync(BuildWeatherSettings(), _settings.GetOrCreateDeviceId());

        // Tre uafhængige gemninger — meld hvilke dele der fejlede.
        if (boatOk && alarmsOk && weatherOk)
        {
            StatusText = Strings.Get("Settings_Saved");
        }
        else
        {
            // Example: boat saved but alarms and weather failed gives the alarms and weather part
            // names joined with ", ".
            List<string> failed = new();
            if (!boatOk) failed.Add(Strings.Get("Settings_PartBoat"));
            if (!alarmsOk) failed.Add(Strings.Get("Settings_PartAlarms"));
            if (!weatherOk) failed.Add(Strings.Get("Settings_PartWeather"));
            StatusText = Strings.Format("Settings_SaveFailedParts", string.Join(", ", failed));
        }
    }

    /// <summary>
    /// Invalid or empty numeric fields become null, so a bad entry is sent as "no value" rather
    /// than rejected.
    /// </summary>
    private BoatSettings BuildBoatSettings(List<InstrumentCardSetting> layout, string? boxId) => new()
    {
        BoatName = BoatName?.Trim() ?? "",
        BoxId = boxId,
        FuelType = SelectedFuelTypeOption.Value,
        DraftMetres = ParseDraft(DraftText),
        LengthFeet = ParseTal(LengthText, 6, 300),
        BeamMetres = ParseTal(BeamText, 0.5, 15),
        HeightMetres = ParseTal(HeightText, 0.5, 60),
        BoatType = SelectedBoatTypeOption?.Value,
        DefaultSpeedKnots = ParseTal(DefaultSpeedText, 0.5, 60),
        SoundingsOwnOnly = SoundingsOwnOnly,
        AisBeaconEnabled = !HarEgenTransponder ? AisBeaconEnabled : null,
        // Device-wide UI language.
        Language = _settings.GetLanguage() ?? CultureInfo.CurrentUICulture.Name,
        InstrumentLayout = layout
    };

    [RelayCommand]
    private async Task TestRouteWeather()
    {
        // The running text is shown while the request is awaited. On failure, _api.LastError is
        // appended, or an empty string if it is null.
        RouteWeatherTestStatus = Strings.Get("RouteWeather_TestRunning");
        bool queued = await _api.TestRouteWeatherAsync();
        RouteWeatherTestStatus = queued
            ? Strings.Get("RouteWeather_TestSent")
            : Strings.Format("RouteWeather_TestFailed", _api.LastError ?? "");
    }

    /// <summary>
    /// The coordinates come from the private fields that SelectWeatherLocation fills in.
    /// </summary>
    private WeatherDisplaySettings BuildWeatherSettings() => new()
    {
        Enabled = WeatherEnabled,
        UseBoatPosition = UseBoatPosition,
        FixedLocationName = FixedLocationName,
        FixedLatitude = _fixedLatitude,
        FixedLongitude = _fixedLongitude
    };

    [RelayCommand]
    private async Task SearchWeatherLocations()
    {
        // The list is cleared before the query check, so an empty query or a null reply both leave
        // it empty.
        WeatherSearchResults.Clear();
        if (string.IsNullOrWhiteSpace(WeatherSearchQuery)) return;

        List<WeatherLocationSearchResult>? results = await _api.SearchWeatherLocationsAsync(WeatherSearchQuery);
        if (results == null) return;

        foreach (WeatherLocationSearchResult result in results)
        {
            WeatherSearchResults.Add(result);
        }
    }

    [RelayCommand]
    private void SelectBoatPosition()
    {
        UseBoatPosition = true;
    }

    [RelayCommand]
    private void SelectFixedLocation()
    {
        UseBoatPosition = false;
    }

    [RelayCommand]
    private void SelectWeatherLocation(WeatherLocationSearchResult result)
    {
        // An empty Admin1 gives just the name; otherwise the result is "Name, Admin1".
        FixedLocationName = string.IsNullOrEmpty(result.Admin1)
            ? result.Name
            : $"{result.Name}, {result.Admin1}";
        _fixedLatitude = result.Latitude;
        _fixedLongitude = result.Longitude;
        // The results and the query are cleared once a location is picked.
        WeatherSearchResults.Clear();
        WeatherSearchQuery = null;
    }

    /// <summary>
    /// With a selected threshold that has a voltage, exactly one enabled rule with all three
    /// channels on is sent; otherwise the list is empty. If nothing is selected, the AIS collision
    /// values default to 3 minutes and 100 metres.
    /// </summary>
    private AlarmSettings BuildAlarmSettings() => new()
    {
        Mode = BoatMode,
        LowBatteryRules = SelectedLowBatteryThreshold?.Volts is { } lowVoltage
            ? new List<LowBatteryRule>
            {
                new()
                {
                    // Reusing _lowBatteryRuleId keeps the same rule identity across saves.
                    Id = _lowBatteryRuleId,
                    Enabled = true,
                    ThresholdVoltage = lowVoltage,
                    Channels = new AlarmChannels { SoundEnabled = true, EmailEnabled = true, SmsEnabled = true }
                }
            }
            : new List<LowBatteryRule>(),
        Geofence = new GeofenceRule
        {
            Enabled = GeofenceEnabled,
            CenterLatitude = _geofenceCenterLat,
            CenterLongitude = _geofenceCenterLon,
            RadiusMeters = GeofenceRadiusMeters,
            Channels = new AlarmChannels
            {
                SoundEnabled = GeofenceSoundEnabled,
                EmailEnabled = GeofenceEmailEnabled,
                SmsEnabled = GeofenceSmsEnabled
            }
        },
        ShorePower = new ShorePowerRule
        {
            Enabled = ShorePowerEnabled,
            // The picked battery's identity.
            BatteryInstance = ShorePowerBatteryInstance,
            BatteryKey = ShorePowerBatteryKey,
            Channels = new AlarmChannels
            {
                SoundEnabled = ShorePowerSoundEnabled,
                EmailEnabled = ShorePowerEmailEnabled,
                SmsEnabled = ShorePowerSmsEnabled
            }
        },
        AisCollision = new AisCollisionRule
        {
            Enabled = AisCollisionEnabled,
            WarningMinutes = SelectedAisCollisionMinutes?.Minutes ?? 3,
            PassingDistanceMeters = SelectedAisPassingDistance?.Meters ?? 100,
            Channels = new AlarmChannels
            {
                SoundEnabled = AisCollisionSoundEnabled,
                EmailEnabled = AisCollisionEmailEnabled,
                SmsEnabled = AisCollisionSmsEnabled
            }
        },
        RouteWeather = new RouteWeatherRule
        {
            Enabled = RouteWeatherEnabled,
            Channels = new AlarmChannels
            {
                SoundEnabled = RouteWeatherSoundEnabled,
                EmailEnabled = RouteWeatherEmailEnabled,
                SmsEnabled = RouteWeatherSmsEnabled
            }
        },
        SwitchInputs = SwitchInputRules(),
        Notifications = new NotificationSettings
        {
            // Same as the owner's contact ⇒ sent as null.
            EmailAddress = SameAs(EmailAddress, _ownerEmail) ? null : EmailAddress,
            SmsPhoneNumber = SameAs(SmsPhoneNumber, _ownerPhone) ? null : SmsPhoneNumber
        },
        EmergencyContact = new EmergencyContact
        {
            Name = string.IsNullOrWhiteSpace(EmergencyName) ? null : EmergencyName.Trim(),
            Phone = string.IsNullOrWhiteSpace(EmergencyPhone) ? null : EmergencyPhone.Trim(),
            Email = string.IsNullOrWhiteSpace(EmergencyEmail) ? null : EmergencyEmail.Trim()
        }
    };

    public async Task UseCurrentPositionForGeofenceAsync()
    {
        // The server sets the geofence centre itself. A false reply shows the no-position text and
        // stops.
        bool ok = await _api.SetGeofenceToCurrentPositionAsync();
        if (!ok)
        {
            StatusText = Strings.Get("Settings_GeofenceNoPosition");
            return;
        }
        // Refresh local display from server settings.
        AlarmSettings? current = await _api.GetAlarmSettingsAsync();
        // If re-reading the alarm settings fails, the local fields stay as they were, but the
        // success text is still shown.
        if (current != null)
        {
            GeofenceEnabled = current.Geofence.Enabled;
            _geofenceCenterLat = current.Geofence.CenterLatitude;
            _geofenceCenterLon = current.Geofence.CenterLongitude;
            GeofenceCenterText = FormatGeofenceCenter();
        }
        StatusText = Strings.Get("Settings_GeofenceSet");
    }

    private string FormatGeofenceCenter()
    {
        // A missing latitude or longitude shows the unset text. Otherwise five decimals are shown
        // in the current culture, so 55.676098 shows as "55.67610".
        if (_geofenceCenterLat is not { } lat || _geofenceCenterLon is not { } lon)
        {
            return Strings.Get("Settings_GeofenceCentreUnset");
        }
        return Strings.Format("Settings_GeofenceCentre", lat.ToString("0.00000"), lon.ToString("0.00000"));
    }

    public async Task LoadCellularStatusAsync()
    {
        CellularInfo? info = await _api.GetCellularAsync();
        // A null reply or a missing interface name clears the text and leaves CellularHasProblem
        // unchanged.
        if (info?.InterfaceName == null)
        {
            CellularStatusText = "";
            return;
        }
        CellularHasProblem = !info.Healthy;
        if (info.Healthy)
        {
            CellularStatusText = Strings.Get("Cellular_Connected");
            return;
        }
        // Reason codes map to Strings keys; unknown codes fall back to a generic text.
        string key = "Cellular_" + info.ReasonCode;
        // A null code uses the key itself as the text, which forces the generic fallback below.
        // The fallback is chosen whenever the looked-up text equals the key.
        string text = info.ReasonCode == null ? key : Strings.Get(key);
        CellularStatusText = text != key ? text : Strings.Get("Cellular_NoConnection");
    }

    public async Task LoadNmeaBusStatusAsync()
    {
        Nmea2000BusStatus? status = await _api.GetNmea2000BusStatusAsync();
        // A null status or any state other than "ok" sets the problem flag. An unknown or null
        // state also falls to the empty text below.
        NmeaBusHasProblem = status?.State != "ok";
        NmeaBusStatusText = status?.State switch
        {
            "ok" => Strings.Format("Nmea2000Bus_Ok", status.Devices),
            "no-traffic" => Strings.Get("Nmea2000Bus_NoTraffic"),
            "not-connected" => Strings.Get("Nmea2000Bus_NotConnected"),
            _ => ""
        };
    }

    public async Task LoadWifiStatusAsync()
    {
        WifiStatus? status = await _api.GetWifiStatusAsync();
        if (status == null)
        {
            WifiStatusText = Strings.Get("Settings_WifiStatusFailed");
            WifiBandText = "";
            return;
        }

        // Only the exact string "5" counts as 5 GHz. Any band other than "2.4" or "5" gives an
        // empty band text.
        WifiBandIs5Ghz = status.Band == "5";

        WifiBandText = status.Band switch
        {
            "2.4" => Strings.Get("Settings_WifiBand24"),
            "5" => Strings.Get("Settings_WifiBand5"),
            _ => ""
        };

        WifiPendingSwitch? pending = status.PendingSwitch;
        // The checks run in priority order: an unconfirmed pending switch first, then the device's
        // own access point, then a connected SSID, and otherwise not connected. The expiry time is
        // shown in local time as HH:mm.
        if (pending != null && !pending.Confirmed)
        {
            WifiStatusText = Strings.Format("Settings_WifiSwitchPending", pending.NewSsid, pending.ExpiresUtc.ToLocalTime().ToString("HH\\:mm"));
        }
        else if (status.IsApMode)
        {
            // In access-point mode, the connection name is shown when the SSID is null.
            WifiStatusText = Strings.Format("Settings_WifiOwnNetwork", status.Ssid ?? status.ConnectionName);
        }
        else if (!string.IsNullOrWhiteSpace(status.Ssid))
        {
            WifiStatusText = Strings.Format("Settings_WifiConnectedTo", status.Ssid);
        }
        else
        {
            WifiStatusText = Strings.Get("Settings_WifiNotConnected");
        }
    }

    public async Task ScanForShellysNowAsync()
    {
        // The flag blocks a second scan while one runs. The finally block clears it even when the
        // request throws.
        if (ShellyScanning) return;
        ShellyScanning = true;
        ShellyScanStatusText = Strings.Get("Settings_ShellyScanRunning");
        try
        {
            ShellyScanStatusText = await ShellyScanTrigger.RequestAsync();
        }
        catch (Exception ex)
        {
            ShellyScanStatusText = Strings.Format("Settings_ShellyScanFailed", ex.Message);
        }
        finally
        {
            ShellyScanning = false;
        }
    }

    public async Task LoadSimulateCellularStateAsync()
    {
        // A null reply leaves both the flag and the switch unchanged.
        if (await _api.GetSimulateCellularAsync() is not { } known) return;
        // _loadingSimulateCellular is true only while the loaded value is assigned to
        // SimulateCellularEnabled.
        _loadingSimulateCellular = true;
        SimulateCellularEnabled = known;
        _loadingSimulateCellular = false;
    }

    /// <summary>
    /// The SSID is trimmed before it is sent.
    /// </summary>
    public Task<ShellyMoveCheck?> CheckShellyMoveAsync(string ssid) =>
        _api.CheckShellyMoveAsync(ssid.Trim());

    /// <summary>
    /// The SSID is trimmed, while the password is passed exactly as entered.
    /// </summary>
    public Task<ShellyWifiRollout?> BringShellysAlongAsync(string ssid, string password) =>
        _api.AddShellyWifiAsync(ssid.Trim(), password);

    public async Task<bool> ResetLicenseAsync()
    {
        bool success = await _api.ResetLicenseAsync();
        if (success)
        {
            // Nulstillet på enheden — log også denne installation ud.
            _remote.SignOut(null);
            _settings.SetApiBaseUrl(null);
        }
        StatusText = success
            ? Strings.Get("Settings_FactoryResetDoneAll")
            : Strings.Get("Settings_LicenseResetFailed");
        return success;
    }

    public bool IsRemoteSignedIn => _remote.HasStoredCredentials;

    public string RemoteAccountText => string.IsNullOrEmpty(_remote.SignedInAccount)
        ? Strings.Get("SettingsPage_RemoteAccountUnknown")
        : _remote.SignedInAccount;

    public void SignOutRemote()
    {
        // Both properties read _remote directly, so notifications are raised by hand after signing
        // out.
        _remote.SignOut(_settings.GetApiBaseUrl());
        OnPropertyChanged(nameof(IsRemoteSignedIn));
        OnPropertyChanged(nameof(RemoteAccountText));
        StatusText = Strings.Get("SettingsPage_RemoteSignedOut");
    }

    public async Task LoadBoatDataSyncStatusAsync()
    {
        BoatDataSyncStatus? status = await _api.GetBoatDataSyncStatusAsync();
        BoatDataSyncText = FormatBoatDataSyncText(status);
    }

    public async Task TriggerBoatDataSyncAsync()
    {
        // The busy flag is set for the duration of the request only.
        BoatDataSyncBusy = true;
        BoatDataSyncStatus? status = await _api.TriggerBoatDataSyncAsync();
        BoatDataSyncBusy = false;
        // A null reply shows the sync-failed text rather than the fetch-failed text used when
        // loading.
        BoatDataSyncText = status == null
            ? Strings.Get("Settings_SyncFailed")
            : FormatBoatDataSyncText(status);
    }

    private static string FormatBoatDataSyncText(BoatDataSyncStatus? status)
    {
        if (status == null) return Strings.Get("Settings_StatusFetchFailed");
        // The last upload time is shown in local time as "d. MMM HH:mm", or a not-synced text if
        // there has been none.
        string last = status.LastUploadedUtc is { } at
            ? Strings.Format("Settings_LastSynced", at.ToLocalTime().ToString("d. MMM HH:mm"))
            : Strings.Get("Settings_NotSyncedYet");
        // Zero pending items gives the all-uploaded text. A count of 1 gives the singular form,
        // and a count of 3 gives the plural form with 3 passed as an argument.
        return status.Unuploaded == 0
            ? Strings.Format("Settings_SyncAllUploaded", last)
            : Strings.Format(status.Unuploaded == 1 ? "Settings_SyncPendingOne" : "Settings_SyncPendingMany", last, status.Unuploaded);
    }

    public async Task SendDiagnosticsReportAsync()
    {
        DiagnosticsBusy = true;
        DiagnosticsStatusText = Strings.Get("Settings_SendingErrorReport");
        // The boat name is sent with the report, and the second argument is null.
        DiagnosticsSendResult? result = await _api.SendDiagnosticsReportAsync(BoatName, null);
        // A message from the server is preferred for both outcomes; the local texts are used only
        // when it is null.
        DiagnosticsStatusText = result switch
        {
            null => Strings.Get("Settings_ErrorReportFailed"),
            { Success: false } => result.Message ?? Strings.Get("Settings_ErrorReportFailed"),
            _ => result.Message ?? Strings.Get("Settings_ErrorReportSent")
        };
        DiagnosticsBusy = false;
    }

    [RelayCommand]
    private async Task RescanNmea2000()
    {
        // The busy flag is set only for the request. A false reply means the scan couldn't be
        // started, which is shown as device unreachable.
        GatewayScanBusy = true;
        GatewayScanStatusText = Strings.Get("Settings_GatewayScanStarted");
        bool started = await _api.RescanNmea2000Async();
        GatewayScanBusy = false;
        GatewayScanStatusText = started
            ? Strings.Get("Settings_GatewayScanRunning")
            : Strings.Get("Settings_DeviceUnreachable");
    }

}
