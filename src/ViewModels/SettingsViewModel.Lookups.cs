/*
 * Supplies the settings view model's fixed lookup tables and the small row and option types that
 * the settings page binds. The card table and the sensor table map enum values and lowercase
 * sensor codes to string keys. The summary table records which toggle and threshold properties
 * each summary property is derived from. The row classes use the toolkit's [ObservableProperty]
 * fields, so the generated properties raise change notifications when edited. The option records
 * pair a label for display with the value that is stored.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Seltabex.Display.Models;
using Seltabex.Display.Core;

namespace Seltabex.Display.ViewModels;

/// <summary>
/// Shapes the settings document, held by the boat, into the flat boolean/index
/// properties the settings page binds.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    // --- Options ----------------------------------------------------------

    private static readonly Dictionary<InstrumentCardType, string> CardDisplayKeys = new()
    {
        [InstrumentCardType.Speed] = "InstrumentCard_Speed",
        [InstrumentCardType.Depth] = "InstrumentCard_Depth",
        [InstrumentCardType.Battery] = "InstrumentCard_Battery",
        [InstrumentCardType.Fuel] = "InstrumentCard_Fuel",
        [InstrumentCardType.EngineRpm] = "InstrumentCard_EngineRpm",
        [InstrumentCardType.EngineTemp] = "InstrumentCard_EngineTemp",
        [InstrumentCardType.Position] = "InstrumentCard_Position",
        [InstrumentCardType.Anchor] = "InstrumentCard_Anchor",
        [InstrumentCardType.Weather] = "InstrumentCard_Weather",
        [InstrumentCardType.Autopilot] = "InstrumentCard_Autopilot",
        [InstrumentCardType.Wind] = "InstrumentCard_Wind",
        [InstrumentCardType.Rudder] = "InstrumentCard_Rudder",
        [InstrumentCardType.ShorePower] = "InstrumentCard_ShorePower",
        [InstrumentCardType.Navigation] = "InstrumentCard_Navigation",
        [InstrumentCardType.Climate] = "InstrumentCard_Climate",
        [InstrumentCardType.Temperatures] = "InstrumentCard_Temperatures",
        [InstrumentCardType.Motion] = "InstrumentCard_Motion",
        [InstrumentCardType.DistanceLog] = "InstrumentCard_DistanceLog",
        [InstrumentCardType.Charger] = "InstrumentCard_Charger",
        [InstrumentCardType.Solar] = "InstrumentCard_Solar",
        [InstrumentCardType.Drive] = "InstrumentCard_Drive",
        [InstrumentCardType.Windlass] = "InstrumentCard_Windlass",
        [InstrumentCardType.Switches] = "InstrumentCard_Switches",
        [InstrumentCardType.BusInfo] = "InstrumentCard_BusInfo",
        [InstrumentCardType.Clock] = "InstrumentCard_Clock",
        [InstrumentCardType.Alarms] = "InstrumentCard_Alarms",
        [InstrumentCardType.Map] = "InstrumentCard_Map",
        [InstrumentCardType.MapWide] = "InstrumentCard_MapWide",
        [InstrumentCardType.Marina] = "InstrumentCard_Marina",
        [InstrumentCardType.MarinaWide] = "InstrumentCard_MarinaWide",
        [InstrumentCardType.ClockWide] = "InstrumentCard_ClockWide",
        [InstrumentCardType.ClockLarge] = "InstrumentCard_ClockLarge",
        [InstrumentCardType.Light] = "InstrumentCard_Light",
        [InstrumentCardType.LightWide] = "InstrumentCard_LightWide",
    };

    /// <summary>
    /// The keys are lowercase codes compared case-sensitively by the default string comparer, so
    /// "Tank" would not match "tank". The same "tank" literal is what SensorNameRow.IsTank tests
    /// against.
    /// </summary>
    private static readonly Dictionary<string, string> SensorTypeKeys = new()
    {
        ["battery"] = "SensorType_Battery",
        ["tank"] = "SensorType_Tank",
        ["engine"] = "SensorType_Engine",
        ["temperature"] = "SensorType_Temperature",
        ["switch"] = "SensorType_Switch",
    };

    /// <summary>
    /// For each summary property, lists the properties it is built from; nameof keeps both sides in
    /// step with renames. The entries differ in size: the low-battery summary depends on a single
    /// threshold, and route weather has no sound toggle, so it lists three properties instead of
    /// four.
    /// </summary>
    private static readonly Dictionary<string, string[]> SummaryDependencies = new()
    {
        [nameof(LowBatterySummary)] = [nameof(SelectedLowBatteryThreshold)],
        [nameof(GeofenceSummary)] =
        [
            nameof(GeofenceEnabled),
            nameof(GeofenceSoundEnabled),
            nameof(GeofenceEmailEnabled),
            nameof(GeofenceSmsEnabled),
        ],
        [nameof(ShorePowerSummary)] =
        [
            nameof(ShorePowerEnabled),
            nameof(ShorePowerSoundEnabled),
            nameof(ShorePowerEmailEnabled),
            nameof(ShorePowerSmsEnabled),
        ],
        [nameof(AisSummary)] =
        [
            nameof(AisCollisionEnabled),
            nameof(AisCollisionSoundEnabled),
            nameof(AisCollisionEmailEnabled),
            nameof(AisCollisionSmsEnabled),
        ],
        [nameof(RouteWeatherSummary)] =
        [
            nameof(RouteWeatherEnabled),
            nameof(RouteWeatherEmailEnabled),
            nameof(RouteWeatherSmsEnabled),
        ],
    };
}

/// <summary>
/// A toggle row in the dashboard-card editor: the card name and whether it is shown.
/// </summary>
public partial class InstrumentCardRow : ObservableObject
{
    /// <summary>
    /// Both properties are required and init-only, so every row must set them in its object
    /// initializer and cannot change them afterwards.
    /// </summary>
    public required InstrumentCardType Type { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>
    /// The generator turns this field into an Enabled property that notifies the bound toggle on
    /// change.
    /// </summary>
    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// A row in the sensor-name editor: one battery, tank or switch and its editable custom name.
/// </summary>
public partial class SensorNameRow : ObservableObject
{
    public required string SensorType { get; init; }
    public required string InstanceKey { get; init; }
    public required string DisplayLabel { get; init; }
    /// <summary>
    /// Computed on each read with no change notification; that is enough because SensorType is
    /// init-only and cannot change after construction.
    /// </summary>
    public bool IsTank => SensorType == "tank";

    /// <summary>
    /// The generator produces a notifying Name property that the editor binds two-way.
    /// </summary>
    [ObservableProperty]
    private string _name;

    /// <summary>
    /// Capacity is held as text, so the bound entry can hold any typed input without a conversion
    /// step.
    /// </summary>
    [ObservableProperty]
    private string _capacityLitresText;
}

public sealed record RecordingDurationOption(string Label, int Seconds)
{
    /// <summary>
    /// Takes hours first and the label second, the reverse of the primary constructor, and converts
    /// to seconds; for example (2, "2 h") gives Seconds = 7200.
    /// </summary>
    public RecordingDurationOption(int hours, string label) : this(label, hours * 3600) { }
}

/// <summary>
/// A null Seconds means no timeout, as in the "never" entry.
/// </summary>
public sealed record ScreensaverTimeoutOption(string Label, int? Seconds)
{
    /// <summary>
    /// Expression-bodied, so every read builds a new list and formats the labels again; callers may
    /// change their copy without affecting other callers. There are five timed entries from 60 to
    /// 1800 seconds and a final null entry.
    /// </summary>
    public static List<ScreensaverTimeoutOption> Standard => new()
    {
        new(Strings.Format("Nav_Minutes", 1), 60),
        new(Strings.Format("Nav_Minutes", 2), 120),
        new(Strings.Format("Nav_Minutes", 5), 300),
        new(Strings.Format("Nav_Minutes", 10), 600),
        new(Strings.Format("Nav_Minutes", 30), 1800),
        new(Strings.Get("Settings_ScreensaverNever"), null),
    };
}
/// <summary>
/// Label is what the picker shows; Value is the string that is kept for the selection.
/// </summary>
public sealed record FuelTypeOption(string Label, string Value);
