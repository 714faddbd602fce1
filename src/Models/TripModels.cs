/*
 * Models for trips, the voyages that group them, recorded track points with engine, battery and
 * tank samples, per-trip summaries with weather, AIS and event data, and trip photos. Most fields
 * are settable and nullable, so absent data deserializes without error.
 */
using System.Text.Json.Serialization;

namespace Seltabex.Display.Models;

public sealed class TripSummary
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime? EndUtc { get; set; }
    public bool IsOpen { get; set; }
    public double DurationSeconds { get; set; }
    public double DistanceNm { get; set; }
    public double? StartFuelPercent { get; set; }
    public double? EndFuelPercent { get; set; }
    public double? FuelUsedPercent { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// This is a long, matching Voyage.Id, while the trip's own Id is an int.
    /// </summary>
    public long? VoyageId { get; set; }
    public string? VoyageName { get; set; }
    /// <summary>
    /// DistanceNm is stored both here and in Summary, and the two may be filled separately.
    /// </summary>
    public TripSummaryData? Summary { get; set; }
    public int? PhotoCount { get; set; }
}

public sealed class Voyage
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public int TripCount { get; set; }
    public DateTime? FirstStartUtc { get; set; }
    public DateTime? LastEndUtc { get; set; }
}

public sealed class TripPoint
{
    /// <summary>
    /// All sample values except time and position are nullable. The Engines, Batteries and Tanks
    /// lists may be null when nothing was recorded.
    /// </summary>
    public DateTime Ts { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double? Sog { get; set; }
    public double? Hdg { get; set; }
    public double? Dep { get; set; }
    public List<TripEnginePoint>? Engines { get; set; }
    public List<TripBatteryPoint>? Batteries { get; set; }
    public List<TripTankPoint>? Tanks { get; set; }
    public double? Cog { get; set; }
    public double? Stw { get; set; }
    public double? Ws { get; set; }
    public double? Wd { get; set; }
}

/// <summary>
/// The short JSON names set by the attributes keep each point small. Renaming a property leaves the
/// wire name unchanged, but editing an attribute breaks reading stored points.
/// </summary>
public sealed class TripEnginePoint
{
    [JsonPropertyName("rpm")]
    public double? Rpm { get; set; }

    [JsonPropertyName("ct")]
    public double? CoolantTempC { get; set; }

    [JsonPropertyName("op")]
    public double? OilPressureKpa { get; set; }
}

/// <summary>
/// Serialized as "v" and "soc" for each battery in a point.
/// </summary>
public sealed class TripBatteryPoint
{
    [JsonPropertyName("v")]
    public double? VoltageV { get; set; }

    [JsonPropertyName("soc")]
    public double? SocPercent { get; set; }
}

/// <summary>
/// Serialized as "lvl" for each tank in a point.
/// </summary>
public sealed class TripTankPoint
{
    [JsonPropertyName("lvl")]
    public double? LevelPercent { get; set; }
}

/// <summary>
/// Start and end places and coordinates are optional. DistanceNm and MovingSeconds are required,
/// and nested lists stay null when they are absent.
/// </summary>
public sealed class TripSummaryData
{
    public string? StartPlace { get; set; }
    public double? StartLat { get; set; }
    public double? StartLon { get; set; }
    public string? EndPlace { get; set; }
    public double? EndLat { get; set; }
    public double? EndLon { get; set; }
    public double DistanceNm { get; set; }
    public int MovingSeconds { get; set; }
    public double? AvgSogKn { get; set; }
    public double? MaxSogKn { get; set; }
    public DateTime? MaxSogUtc { get; set; }
    public double? MinDepthM { get; set; }
    public double? AvgDepthM { get; set; }
    public double? AvgWindMs { get; set; }
    public double? MaxWindMs { get; set; }
    public double? WindFromDeg { get; set; }
    public List<TripEngineSummary>? Engines { get; set; }
    public double? FuelStartPct { get; set; }
    public double? FuelEndPct { get; set; }
    public double? BatteryStartV { get; set; }
    public double? BatteryEndV { get; set; }
    public TripForecastData? Forecast { get; set; }
    public TripMarineData? Marine { get; set; }
    public List<TripAisEncounter>? Ais { get; set; }
    public List<TripEventData>? Events { get; set; }
}

public sealed class TripEngineSummary
{
    public int Instance { get; set; }
    public int RunSeconds { get; set; }
    public double AvgRpm { get; set; }
    public double MaxRpm { get; set; }
}

/// <summary>
/// Unlike the marine data, the wind speed, wind direction, weather code and temperature here are
/// not nullable.
/// </summary>
public sealed class TripForecastData
{
    public double WindMs { get; set; }
    public double? GustMs { get; set; }
    public double WindFromDeg { get; set; }
    public int WeatherCode { get; set; }
    public double TempC { get; set; }
}

public sealed class TripMarineData
{
    public double? WaveM { get; set; }
    /// <summary>
    /// Wave and current directions are given as "to" and wind as "from", as the property names
    /// state.
    /// </summary>
    public double? WaveDirTo { get; set; }
    public double? WavePeriodS { get; set; }
    public double? CurrentKn { get; set; }
    public double? CurrentDirTo { get; set; }
    public double? WindMs { get; set; }
    public double? WindDirFrom { get; set; }
}

public sealed class TripAisEncounter
{
    public long Mmsi { get; set; }
    public string? Name { get; set; }
    public string? ShipType { get; set; }
    /// <summary>
    /// ClosestNm is the closest range to this vessel, with the UTC time and position where it
    /// occurred.
    /// </summary>
    public double ClosestNm { get; set; }
    public DateTime Utc { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
}

public sealed class TripEventData
{
    public DateTime Utc { get; set; }
    public string Kind { get; set; } = "";
    public double? Value { get; set; }
    public string? Text { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
}

public sealed class TripPhoto
{
    public int Id { get; set; }
    /// <summary>
    /// A photo points to its trip by TripStartUtc, not by the trip Id.
    /// </summary>
    public DateTime TripStartUtc { get; set; }
    public DateTime UploadedUtc { get; set; }
    public DateTime? TakenUtc { get; set; }
    public string? Caption { get; set; }
    public string? ContentType { get; set; }
    public long SizeBytes { get; set; }
}
