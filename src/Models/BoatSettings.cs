/*
 * Holds the boat's settings: name, dimensions, fuel, language, MMSI, AIS and box choices, and the
 * ordered instrument card layout. CreateDefault builds a first-run layout of twelve enabled cards.
 * EnsureKnownInstrumentCardTypes appends any instrument card type missing from a saved layout and
 * leaves existing entries alone.
 */
using System.Text.Json.Serialization;
using Seltabex.Display.Models;

namespace Seltabex.Display.Models;

public sealed class BoatSettings
{
    public string BoatName { get; set; } = "";
    public double? DraftMetres { get; set; }
    public string? BoatType { get; set; }
    public string FuelType { get; set; } = "Diesel";
    public double? LengthFeet { get; set; }
    public double? HeightMetres { get; set; }
    public double? BeamMetres { get; set; }
    public double? DefaultSpeedKnots { get; set; }
    /// <summary>
    /// The list order is the display order; it starts empty and is filled by CreateDefault or
    /// topped up by EnsureKnownInstrumentCardTypes.
    /// </summary>
    public List<InstrumentCardSetting> InstrumentLayout { get; set; } = [];

    public bool SoundingsOwnOnly { get; set; }
    public string? Language { get; set; }
    public uint? Mmsi { get; set; }

    /// <summary>Om boksen sender AIS.</summary>
    public bool? AisBeaconEnabled { get; set; }

    /// <summary>Hvilken boks der er forbundet.</summary>
    public string? BoxId { get; set; }

    /// <summary>Standardværdi ved første kørsel.</summary>
    public static BoatSettings CreateDefault() => new()
    {
        BoatName = "",
        FuelType = "Diesel",
        InstrumentLayout =
        [
            new() { Type = nameof(InstrumentCardType.Speed), Enabled = true },
            new() { Type = nameof(InstrumentCardType.Depth), Enabled = true },
            new() { Type = nameof(InstrumentCardType.Battery), Enabled = true },
            new() { Type = nameof(InstrumentCardType.Fuel), Enabled = true },
            new() { Type = nameof(InstrumentCardType.EngineRpm), Enabled = true },
            new() { Type = nameof(InstrumentCardType.EngineTemp), Enabled = true },
            new() { Type = nameof(InstrumentCardType.Position), Enabled = true },
            new() { Type = nameof(InstrumentCardType.Anchor), Enabled = true },
            new() { Type = nameof(InstrumentCardType.Autopilot), Enabled = true },
            new() { Type = nameof(InstrumentCardType.Wind), Enabled = true },
            new() { Type = nameof(InstrumentCardType.Rudder), Enabled = true },
            new() { Type = nameof(InstrumentCardType.Clock), Enabled = true },
        ]
    };

    /// <summary>Kort kommer til løbende — undgå, at gemte layout gør dem usynlige.</summary>
    public void EnsureKnownInstrumentCardTypes()
    {
        // Type names already present, compared against the enum names; an entry stored under any
        // other spelling counts as missing.
        var eksisterende = InstrumentLayout.Select(c => c.Type).ToHashSet();
        foreach (var type in Enum.GetValues<InstrumentCardType>())
        {
            // Skips Weather, both lighting types and every type from SailTrim to SailArea in enum
            // order, so any type declared between those two is skipped as well.
            var ikkeIInstrumentebrættet = type is InstrumentCardType.Weather // Vejret hører hjemme under Oversigt.
                or InstrumentCardType.LightingZone or InstrumentCardType.LightingDevice
                || (type >= InstrumentCardType.SailTrim && type <= InstrumentCardType.SailArea);
            if (ikkeIInstrumentebrættet) continue;
            // An existing entry counts even when it is disabled, so a card the user hid stays
            // hidden.
            if (eksisterende.Contains(type.ToString())) continue;
            // Appended at the end and enabled, so the saved order is kept; for example, a layout
            // holding only Speed gains Depth, Battery and the rest after it.
            InstrumentLayout.Add(new InstrumentCardSetting { Type = type.ToString(), Enabled = true });
        }
    }
}
