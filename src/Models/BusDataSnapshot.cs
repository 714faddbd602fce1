/*
 * Gathers data read from the bus into one snapshot. Readings that can come from several devices
 * are lists, single-valued readings are nullable objects, and two are plain counts. Lists start
 * empty and single objects start null, so a consumer must handle both cases.
 */
using System.Text.Json.Serialization;

namespace Seltabex.Display.Models;

/// <summary>Yderligere data indhentet over CAN-bussen (PGN).</summary>
public sealed class BusDataSnapshot
{
    /// <summary>
    /// Lists begin empty, so consumers can iterate them without null checks, and a missing reading
    /// shows up as an empty list.
    /// </summary>
    public List<BusTemperature> Temperatures { get; set; } = [];
    public List<BusHumidity> Humidities { get; set; } = [];
    public List<BusPressure> Pressures { get; set; } = [];
    /// <summary>
    /// These single readings stay null until something sets them.
    /// </summary>
    public BusPressureTrend? PressureTrend { get; set; }
    public BusWeatherStation? WeatherStation { get; set; }
    public BusMotion? Motion { get; set; }
    public BusDistanceLog? DistanceLog { get; set; }
    public BusTrimTabs? TrimTabs { get; set; }
    public BusGnssQuality? Gnss { get; set; }
    public BusTime? Time { get; set; }

    /// <summary>Ladere der forsyner skibets egne batterier.</summary>
    public List<BusCharger> Chargers { get; set; } = [];

    public List<BusBatteryConfig> BatteryConfigs { get; set; } = [];

    /// <summary>Gear og retning pr. motor.</summary>
    public List<BusTransmission> Transmissions { get; set; } = [];
    public List<BusTripFuel> TripFuel { get; set; } = [];

    public List<BusWindlass> Windlasses { get; set; } = [];

    public List<BusSwitchBank> SwitchBanks { get; set; } = [];

    /// <summary>AIS-sikkerhedsmeddelelser dekodet om bord.</summary>
    public List<BusAisSafetyMessage> AisSafetyMessages { get; set; } = [];

    /// <summary>Vekselrettere.</summary>
    public List<BusInverter> Inverters { get; set; } = [];

    /// <summary>Opsætningen af landstrømsladerne.</summary>
    public List<BusChargerConfig> ChargerConfigs { get; set; } = [];

    /// <summary>Vekselstrømsudgange.</summary>
    public List<BusAcOutput> AcOutputs { get; set; } = [];

    /// <summary>Målingerne pr. fase.</summary>
    public List<BusAcPhase> AcPhases { get; set; } = [];

    /// <summary>Omformeren mellem batteri og AC-bus.</summary>
    public List<BusConverter> Converters { get; set; } = [];

    /// <summary>Lagrede ruter, som de ligger i plotteren.</summary>
    public List<BusPlotterRoute> PlotterRoutes { get; set; } = [];

    /// <summary>
    /// A plain count kept apart from the routes' own Points lists.
    /// </summary>
    public int PlotterWaypointCount { get; set; }

    /// <summary>Plotterens eget navigationssæt.</summary>
    public BusPlotterNavigation? PlotterNavigation { get; set; }

    public BusMobNotification? Mob { get; set; }

    /// <summary>
    /// Kept as a count only, with no list of the items behind it.
    /// </summary>
    public int AisAtoNCount { get; set; }

    /// <summary>
    /// Zones and devices are separate lists; a device refers to a zone through its nullable
    /// ZoneIndex, which matches a zone's Index.
    /// </summary>
    public List<BusLightingZone> LightingZones { get; set; } = [];

    public List<BusLightingDevice> LightingDevices { get; set; } = [];
}
