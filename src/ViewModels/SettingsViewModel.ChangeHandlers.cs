/*
 * Responds to edits of the observable settings properties through the toolkit's generated partial
 * change hooks. Most edits call ScheduleAutoSave, and those handlers that test _applyingFromServer
 * skip it so that values loaded from the server are not saved straight back. The depth-sharing
 * fields use ScheduleDepthGridSave under their own _applyingDepthGrid flag. Screen and language
 * choices are written directly to _settings, and simulated cellular goes straight to _api. Several
 * handlers only raise PropertyChanged for computed properties so that bindings depending on them
 * refresh.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Views;

namespace Seltabex.Display.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    partial void OnBoatNameChanged(string value)
    {
        // While _applyingFromServer is set, a server load is writing these properties, so no save
        // is queued for it.
        if (!_applyingFromServer) ScheduleAutoSave();
    }

    partial void OnDraftTextChanged(string value)
    {
        if (!_applyingFromServer) ScheduleAutoSave();
    }

    partial void OnLengthTextChanged(string value)
    {
        if (!_applyingFromServer) ScheduleAutoSave();
    }

    partial void OnBeamTextChanged(string value)
    {
        if (!_applyingFromServer) ScheduleAutoSave();
    }

    partial void OnHeightTextChanged(string value)
    {
        if (!_applyingFromServer) ScheduleAutoSave();
    }

    partial void OnDefaultSpeedTextChanged(string value)
    {
        if (_applyingFromServer) return;
        ScheduleAutoSave();
    }

    partial void OnSoundingsOwnOnlyChanged(bool value)
    {
        if (!_applyingFromServer) ScheduleAutoSave();
    }

    partial void OnDepthShareEnabledChanged(bool value)
    {
        // Depth-grid settings are saved through their own path, so they test _applyingDepthGrid
        // rather than _applyingFromServer.
        if (!_applyingDepthGrid)
        {
            ScheduleDepthGridSave();
        }
    }

    partial void OnTransducerDepthTextChanged(string value)
    {
        if (!_applyingDepthGrid)
        {
            ScheduleDepthGridSave();
        }
    }

    partial void OnAisBeaconEnabledChanged(bool value)
    {
        if (_applyingFromServer) return;
        // Enabling the beacon while HarEgenTransponder is true is undone at once. Setting false
        // re-enters this handler with value false, and that nested call schedules the save, so
        // this outer call just returns.
        if (value && HarEgenTransponder)
        {
            AisBeaconEnabled = false;
            return;
        }
        ScheduleAutoSave();
    }

    partial void OnSelectedFuelTypeOptionChanged(FuelTypeOption value)
    {
        if (!_applyingFromServer) ScheduleAutoSave();
    }

    partial void OnSelectedBoatTypeOptionChanged(FuelTypeOption value)
    {
        if (!_applyingFromServer) ScheduleAutoSave();
    }

    partial void OnSelectedLowBatteryThresholdChanged(VoltageThresholdOption value)
        => ScheduleAutoSave();

    partial void OnSelectedShorePowerBatteryChanged(BatteryOption value)
    {
        // Null is ignored, so clearing the selection keeps the last key and instance.
        if (value is null) return;
        // Setting ShorePowerBatteryInstance fires its own change hook, which schedules the save.
        // The toolkit setter raises that only when the number differs, so picking a battery with
        // the same instance queues nothing from here.
        ShorePowerBatteryKey = value.Key;
        ShorePowerBatteryInstance = value.Instance;
    }

    partial void OnGeofenceEnabledChanged(bool value) => ScheduleAutoSave();
    partial void OnGeofenceRadiusMetersChanged(double value) => ScheduleAutoSave();
    partial void OnGeofenceSoundEnabledChanged(bool value) => ScheduleAutoSave();
    partial void OnGeofenceEmailEnabledChanged(bool value) => ScheduleAutoSave();
    partial void OnGeofenceSmsEnabledChanged(bool value) => ScheduleAutoSave();
    partial void OnShorePowerEnabledChanged(bool value) => ScheduleAutoSave();
    partial void OnShorePowerBatteryInstanceChanged(int value) => ScheduleAutoSave();
    partial void OnShorePowerSoundEnabledChanged(bool value) => ScheduleAutoSave();
    partial void OnShorePowerEmailEnabledChanged(bool value) => ScheduleAutoSave();
    partial void OnShorePowerSmsEnabledChanged(bool value) => ScheduleAutoSave();

    partial void OnAisCollisionEnabledChanged(bool value)
    {
        ScheduleAutoSave();
        // Only switching collision alerts on raises AisCollisionSetupRequested. Switching off just
        // saves, and with no subscriber the event is skipped.
        if (value)
        {
            AisCollisionSetupRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    partial void OnSelectedAisCollisionMinutesChanged(AisCollisionMinutesOption value)
    {
        // The summary text is rebuilt before the save so the view shows the new minutes, channels
        // and passing distance straight away.
        UpdateAisCollisionSummary();
        ScheduleAutoSave();
    }

    partial void OnAisCollisionSoundEnabledChanged(bool value)
    {
        UpdateAisCollisionSummary();
        ScheduleAutoSave();
    }

    partial void OnAisCollisionEmailEnabledChanged(bool value)
    {
        UpdateAisCollisionSummary();
        ScheduleAutoSave();
    }

    partial void OnAisCollisionSmsEnabledChanged(bool value)
    {
        UpdateAisCollisionSummary();
        ScheduleAutoSave();
    }

    partial void OnSelectedAisPassingDistanceChanged(AisPassingDistanceOption value)
    {
        UpdateAisCollisionSummary();
        ScheduleAutoSave();
    }

    partial void OnRouteWeatherEnabledChanged(bool value) => ScheduleAutoSave();
    partial void OnRouteWeatherSoundEnabledChanged(bool value) => ScheduleAutoSave();
    partial void OnRouteWeatherEmailEnabledChanged(bool value) => ScheduleAutoSave();
    partial void OnRouteWeatherSmsEnabledChanged(bool value) => ScheduleAutoSave();

    partial void OnEmailAddressChanged(string value)
    {
        ScheduleAutoSave();
        // UpdateNoAlarmRecipient re-checks whether any recipient remains. A change to
        // NoAlarmRecipient then refreshes AlarmRecipientFooter through its handler below.
        UpdateNoAlarmRecipient();
    }

    partial void OnSmsPhoneNumberChanged(string value)
    {
        ScheduleAutoSave();
        UpdateNoAlarmRecipient();
    }

    partial void OnEmergencyNameChanged(string value) => ScheduleAutoSave();
    partial void OnEmergencyPhoneChanged(string value) => ScheduleAutoSave();
    partial void OnEmergencyEmailChanged(string value) => ScheduleAutoSave();

    partial void OnAlarmRecipientFallbackTextChanged(string value)
    {
        // AlarmRecipientFooter is computed from this text and NoAlarmRecipient, so either change
        // must announce it.
        OnPropertyChanged(nameof(AlarmRecipientFooter));
    }

    partial void OnNoAlarmRecipientChanged(bool value)
    {
        OnPropertyChanged(nameof(AlarmRecipientFooter));
    }

    partial void OnSelectedScreensaverTimeoutOptionChanged(ScreensaverTimeoutOption value)
    {
        // Display preferences are stored locally through _settings at once rather than through the
        // auto-save.
        _settings.SetScreensaverTimeoutSeconds(value.Seconds);
    }

    partial void OnKeepScreenOnChanged(bool value)
    {
        _settings.SetKeepScreenOn(value);
    }

    partial void OnNightModeChanged(bool value)
    {
        _settings.SetNightMode(value);
    }

    partial void OnSelectedLanguageOptionChanged(LanguageOption value)
    {
        _settings.SetLanguage(value.Code);
        // A null Code is stored as is, but the current UI culture name stands in for it when
        // choosing translations and pushing to the device. For example, null on an en-GB system
        // sends "en-GB".
        var code = value.Code ?? System.Globalization.CultureInfo.CurrentUICulture.Name;
        // Neither this task nor the device push is awaited, so the handler returns before either
        // finishes.
        _translations.SetLanguageAsync(_translations.ResolveAvailable(code));
        _ = PushLanguageToDeviceAsync(code);
    }

    partial void OnWeatherEnabledChanged(bool value) => ScheduleAutoSave();

    partial void OnUseBoatPositionChanged(bool value)
    {
        // UseFixedLocation is computed from UseBoatPosition, so bindings to it must be told to
        // refresh.
        OnPropertyChanged(nameof(UseFixedLocation));
        ScheduleAutoSave();
    }

    partial void OnFixedLocationNameChanged(string value) => ScheduleAutoSave();

    /// <summary>
    /// Each Has property is computed from its status text, so a new text announces the matching
    /// flag.
    /// </summary>
    partial void OnWifiBandTextChanged(string value) => OnPropertyChanged(nameof(HasWifiBand));
    partial void OnCellularStatusTextChanged(string value) => OnPropertyChanged(nameof(HasCellularStatus));
    partial void OnNmeaBusStatusTextChanged(string value) => OnPropertyChanged(nameof(HasNmeaBusStatus));
    partial void OnConnectedToTextChanged(string value) => OnPropertyChanged(nameof(HasConnectedTo));
    partial void OnShellyScanStatusTextChanged(string value) => OnPropertyChanged(nameof(HasShellyScanStatus));
    partial void OnShellyScanningChanged(bool value) => OnPropertyChanged(nameof(ShellyScanIdle));

    partial void OnSimulateCellularEnabledChanged(bool value)
    {
        // _loadingSimulateCellular marks a value being read in, which must not be sent back to the
        // device.
        if (_loadingSimulateCellular) return;
        _ = _api.SetSimulateCellularAsync(value);
    }

    /// <summary>
    /// CanReboot depends on RebootBusy, so the reboot command's availability refreshes here.
    /// </summary>
    partial void OnRebootBusyChanged(bool value) => OnPropertyChanged(nameof(CanReboot));
}
