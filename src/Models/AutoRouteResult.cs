/*
 * Outcome of an auto-route calculation: distance, a shallow-water flag and waypoints, plus
 * optional coverage, message-code and timing fields that stay null when absent.
 */
namespace Seltabex.Display.Models;

public sealed class AutoRouteResult
{
    public double DistanceNm { get; init; }
    public bool PassesShallowWater { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Starts as an empty list, so readers need no null check here, unlike the nullable lists
    /// below.
    /// </summary>
    public List<AutoRoutePoint> Waypoints { get; init; } = [];
    public bool? CoverageComplete { get; init; }
    public List<AutoRoutePoint>? CoveredWaypoints { get; init; }
    public List<string>? MissingCountries { get; init; }
    public string? MessageCode { get; init; }
    public List<string>? MessageArgs { get; init; }
    public double? DurationHours { get; init; }
    public DateTime? WeatherIssuedUtc { get; init; }
    public List<int>? BeatLegs { get; init; }
    public List<int>? MotorLegs { get; init; }
}
