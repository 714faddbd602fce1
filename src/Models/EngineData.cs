/*
 * Immutable init-only models for one engine. EngineSummary pairs an instance number with optional
 * rapid and dynamic snapshots. Either may be null, and each keeps its own Timestamp.
 */
namespace Seltabex.Display.Models;

/// <summary>
/// Engine data model (PGN 127488 / 127489).
/// </summary>
public sealed class EngineSummary
{
    public int                Instance  { get; init; }
    public EngineRapid?       Rapid     { get; init; }
    public EngineDynamic?     Dynamic   { get; init; }
}

public sealed class EngineRapid
{
    public double   Rpm                { get; init; }
    public double?  BoostPressureKpa   { get; init; }
    public int?     TiltTrimPercent    { get; init; }
    public DateTime Timestamp          { get; init; }
}

public sealed class EngineDynamic
{
    public double?  OilPressureKpa     { get; init; }
    /// <summary>
    /// Oil and coolant temperatures are in kelvin, per the names, unlike the Celsius fields in the
    /// bus sensor models.
    /// </summary>
    public double?  OilTempK           { get; init; }
    public double?  CoolantTempK       { get; init; }
    public double?  AlternatorVoltage  { get; init; }
    public double?  FuelRateLh         { get; init; }
    /// <summary>
    /// Engine hours are held in seconds, so 2 hours is 7200.
    /// </summary>
    public double?  EngineHoursSeconds { get; init; }

    // The remaining engine-card sensors.
    public double?  CoolantPressureKpa { get; init; }
    public double?  FuelPressureKpa    { get; init; }
    public int?     EngineLoadPercent  { get; init; }
    public int?     EngineTorquePercent { get; init; }
    public DateTime Timestamp          { get; init; }
}
