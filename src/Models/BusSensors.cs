/*
 * Plain property bags with no behaviour, one per bus sensor family. Most readings are nullable, so
 * an unset value stays distinct from a real zero. Instance and Id keys, plus a few codes such as
 * Gear and OperatingState, are non-nullable and read 0 when unset. Switch banks and plotter
 * navigation nest child lists of BusSwitchChannel and BusPlotterWaypoint that start empty.
 */
namespace Seltabex.Display.Models;

/// <summary>Phase-3 bus sensor families — host-side parsing lives in Bus; the
/// shapes the UI needs are just a time-stamped snapshot per source.</summary>
public sealed class BusWeatherStation
{
    public string? StationId { get; set; }
    public string? StationName { get; set; }
    /// <summary>
    /// Speed and gust are in knots and pressure in hectopascals, per the names; null means no
    /// value, which keeps it apart from a calm 0.
    /// </summary>
    public double? WindSpeedKnots { get; set; }
    public double? WindDirectionDegrees { get; set; }
    public double? WindGustKnots { get; set; }
    public double? PressureHpa { get; set; }
    public double? AirTemperatureC { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

/// <summary>Attitude + current set/drift, consolidated into one snapshot.</summary>
public sealed class BusMotion
{
    /// <summary>
    /// Every motion quantity is nullable on its own, so one snapshot can carry attitude without set
    /// and drift, or the reverse.
    /// </summary>
    public double? RollDegrees { get; set; }
    public double? PitchDegrees { get; set; }
    /// <summary>
    /// The rate is per minute, not per second: 3 degrees per second is stored as 180.
    /// </summary>
    public double? RateOfTurnDegreesPerMinute { get; set; }
    public double? HeaveMetres { get; set; }
    public double? LeewayDegrees { get; set; }
    public double? VariationDegrees { get; set; }
    public double? CurrentSetDegrees { get; set; }
    public double? CurrentDriftKnots { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

public sealed class BusDistanceLog
{
    /// <summary>
    /// Total and trip distances are separate nullables, so either can be present without the other.
    /// </summary>
    public double? TotalNm { get; set; }
    public double? TripNm { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

public sealed class BusCharger
{
    /// <summary>
    /// Non-nullable, so an unset instance reads as 0 and looks the same as instance 0.
    /// </summary>
    public int Instance { get; set; }
    public int BatteryInstance { get; set; }
    /// <summary>
    /// Kept as a raw integer code, not an enum; the two bools below are nullable, giving true,
    /// false or unknown.
    /// </summary>
    public int OperatingState { get; set; }
    public bool? Enabled { get; set; }
    public bool? EqualizationPending { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

public sealed class BusBatteryConfig
{
    public int Instance { get; set; }
    /// <summary>
    /// Type and chemistry stay raw integer codes with no mapping here.
    /// </summary>
    public int? BatteryType { get; set; }
    public int? Chemistry { get; set; }
    public double? NominalVoltage { get; set; }
    public double? CapacityAh { get; set; }
    public double? PeukertExponent { get; set; }
    public int? ChargeEfficiencyPercent { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

/// <summary>Transmission dynamic-display fields (oil + gear) for the mechanical
/// engine controls.</summary>
public sealed class BusTransmission
{
    public int Instance { get; set; }
    /// <summary>
    /// A plain int, so an unset gear reads 0 and cannot be told apart from a real code of 0.
    /// </summary>
    public int Gear { get; set; }
    public double? OilPressureKpa { get; set; }
    /// <summary>
    /// Celsius per the name, unlike the kelvin-named temperatures in EngineDynamic.
    /// </summary>
    public double? OilTemperatureC { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

/// <summary>Trip fuel-used + economy for the engine card's trip row.</summary>
public sealed class BusTripFuel
{
    public int Instance { get; set; }
    /// <summary>
    /// Used fuel is in litres and both rates in litres per hour.
    /// </summary>
    public double? FuelUsedLitres { get; set; }
    public double? AverageRateLh { get; set; }
    public double? InstantaneousRateLh { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

public sealed class BusTrimTabs
{
    /// <summary>
    /// Whole-number percentages, each side nullable so one tab can report alone.
    /// </summary>
    public int? PortPercent { get; set; }
    public int? StarboardPercent { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

public sealed class BusWindlass
{
    public int Id { get; set; }
    /// <summary>
    /// Motion and rode type are raw integer codes.
    /// </summary>
    public int? Motion { get; set; }
    public int? RodeType { get; set; }
    public double? RodeOutMetres { get; set; }
    public double? LineSpeedMetresPerMinute { get; set; }
    public bool? Docked { get; set; }
    public double? ControllerVoltage { get; set; }
    public double? MotorCurrentA { get; set; }
    public double? TotalMotorMinutes { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

/// <summary>One switch bank's live state.</summary>
public sealed class BusSwitchBank
{
    public int Instance { get; set; }
    /// <summary>
    /// Starts empty rather than null, so a bank with no channels yet can still be iterated.
    /// </summary>
    public List<BusSwitchChannel> Channels { get; set; } = [];
    public DateTime ReceivedUtc { get; set; }
    public int Source { get; set; }  // CAN source/address
}

public sealed class BusSwitchChannel
{
    public int Channel { get; set; }
    /// <summary>
    /// An int rather than a bool, so the state can hold more than on and off.
    /// </summary>
    public int State { get; set; }
}

public sealed class BusGnssQuality
{
    /// <summary>
    /// Fix mode is a raw integer code; the counts and signal figures are nullable apart from it.
    /// </summary>
    public int? FixMode { get; set; }
    public double? Hdop { get; set; }
    public int? SatellitesInView { get; set; }
    public int? SatellitesUsed { get; set; }
    public double? BestSnrDb { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

public sealed class BusTime
{
    /// <summary>
    /// Nullable, so a snapshot can carry offset or source data without a clock value.
    /// </summary>
    public DateTime? SystemTimeUtc { get; set; }
    public int? TimeSource { get; set; }
    public int? LocalOffsetMinutes { get; set; }
    public double? DifferenceSeconds { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

/// <summary>Plotter navigation: route + waypoint + computed geometry.</summary>
public sealed class BusPlotterNavigation
{
    public string? RouteName { get; set; }
    /// <summary>
    /// Starts empty rather than null, so a route with no waypoints still enumerates safely.
    /// </summary>
    public List<BusPlotterWaypoint> Waypoints { get; set; } = [];
    public double? DistanceToWaypointNm { get; set; }
    public double? BearingToWaypointDegrees { get; set; }
    public DateTime? EtaUtc { get; set; }

    // Navigation Data fields: destination, closing velocity, arrival state.
    public long? DestinationWaypointNumber { get; set; }
    public string? DestinationName { get; set; }
    public double? DestinationLatitude { get; set; }
    public double? DestinationLongitude { get; set; }
    public double? ClosingVelocityKnots { get; set; }
    public bool? ArrivalCircleEntered { get; set; }

    // Cross-track snapshot — lateral distance from the intended track plus
    // whether navigation has been terminated.
    public double? CrossTrackNm { get; set; }
    public bool? NavigationTerminated { get; set; }

    public DateTime ReceivedUtc { get; set; }
}

public sealed class BusPlotterWaypoint
{
    /// <summary>
    /// The id is required, while position and name are nullable, so a waypoint can be listed before
    /// its coordinates are known.
    /// </summary>
    public long Id { get; set; }
    public string? Name { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
}

/// <summary>An MOB notification: emitter, status and battery state.</summary>
public sealed class BusMobNotification
{
    /// <summary>
    /// An unsigned 32-bit emitter id; Status is a raw integer code.
    /// </summary>
    public uint EmitterId { get; set; }
    public int Status { get; set; }
    public bool? BatteryLow { get; set; }
    public DateTime ReceivedUtc { get; set; }
}

/// <summary>AIS safety message (PGN 129802).</summary>
public sealed class BusAisSafetyMessage
{
    /// <summary>
    /// The MMSI is unsigned, and Text starts as an empty string rather than null.
    /// </summary>
    public uint SourceMmsi { get; set; }
    public string Text { get; set; } = "";
    public DateTime ReceivedUtc { get; set; }
}
