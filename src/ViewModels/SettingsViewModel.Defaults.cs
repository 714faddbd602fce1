/*
 * Declares the settings page's observable backing fields with their start values; the
 * CommunityToolkit generator turns each into a public property that raises change notifications.
 * Distance texts come from metre defaults on NumericSettingsService passed through FormatDistance,
 * and pickers start at fixed entries of static option lists referenced unqualified.
 */
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Seltabex.Display.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    [ObservableProperty] private string _statusText = "Enter your API key and tap Save.";
    [ObservableProperty] private string _boatName = DefaultBoatName;
    /// <summary>
    /// Draft, length, beam, height and transducer depth all start as formatted strings rather than
    /// numbers, so the bound entries show the service defaults in FormatDistance's format.
    /// </summary>
    [ObservableProperty] private string _draftText = FormatDistance(NumericSettingsService.DefaultBoatDraftMeters);
    [ObservableProperty] private string _lengthText = FormatDistance(NumericSettingsService.DefaultBoatLengthMeters);
    [ObservableProperty] private string _beamText = FormatDistance(NumericSettingsService.DefaultBoatBeamMeters);
    [ObservableProperty] private string _heightText = FormatDistance(NumericSettingsService.DefaultBoatHeightMeters);
    [ObservableProperty] private string _defaultSpeedText = "0.1";
    [ObservableProperty] private bool _soundingsOwnOnly = true;
    [ObservableProperty] private bool _depthShareEnabled;
    [ObservableProperty] private string _transducerDepthText = FormatDistance(NumericSettingsService.DefaultTransducerDraftMeters);
    [ObservableProperty] private bool _depthGridAvailable;
    [ObservableProperty] private string _depthGridStatusText = "Paddle not set up";
    [ObservableProperty] private string _mmsiText = "";
    [ObservableProperty] private string _mmsiDescription = AisFoundationService.MmsiPendingDescription;
    [ObservableProperty] private bool _aisBeaconEnabled;
    /// <summary>
    /// Both pickers start at index 0 of their option lists, so an empty list would make
    /// constructing the view model throw.
    /// </summary>
    [ObservableProperty] private FuelTypeOption _selectedFuelTypeOption = FuelTypeOptions[0];
    [ObservableProperty] private FuelTypeOption _selectedBoatTypeOption = BoatTypeOptions[0];
    [ObservableProperty] private BoatMode _boatMode = BoatMode.Cruising;
    /// <summary>
    /// Index 2 selects the third low-battery threshold, which requires LowBatteryThresholdOptions
    /// to hold at least three entries.
    /// </summary>
    [ObservableProperty] private VoltageThresholdOption _selectedLowBatteryThreshold = LowBatteryThresholdOptions[2];
    /// <summary>
    /// The list starts with only NoBatteryOption, and the shore-power selection below uses that
    /// same instance, so the initial selection is an item of the list.
    /// </summary>
    [ObservableProperty] private List<BatteryOption> _batteryOptions = [NoBatteryOption];
    [ObservableProperty] private BatteryOption _selectedShorePowerBattery = NoBatteryOption;
    [ObservableProperty] private string _shorePowerBatteryKey = "";
    [ObservableProperty] private bool _geofenceEnabled;
    [ObservableProperty] private double _geofenceRadiusMeters = BoatNotificationGeofenceService.DefaultRadiusMeters;
    [ObservableProperty] private bool _geofenceSoundEnabled = true;
    [ObservableProperty] private bool _geofenceEmailEnabled;
    [ObservableProperty] private bool _geofenceSmsEnabled;
    [ObservableProperty] private string _geofenceCenterText = "Anchor this boat first.";
    /// <summary>
    /// Geofence and shore power alerts start off, but once enabled, sound is on while email and SMS
    /// remain off.
    /// </summary>
    [ObservableProperty] private bool _shorePowerEnabled;
    [ObservableProperty] private bool _showShoreBatteryGuess;
    [ObservableProperty] private int _shorePowerBatteryInstance = ShorePowerBatteryService.DefaultBatteryInstance;
    [ObservableProperty] private bool _shorePowerSoundEnabled = true;
    [ObservableProperty] private bool _shorePowerEmailEnabled;
}
