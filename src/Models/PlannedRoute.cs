using System;
using System.Collections.Generic;

namespace Seltabex.Display.Models;

/// <summary>A route the skipper planned, drawn as the chart's second, dashed
/// line. Core owns them (/api/routes) so one tablet's plan shows on every tablet.</summary>
public sealed class PlannedRoute
{
    /// <summary>Core's id.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Starts empty rather than null. The forecast's leg indexes count into this list, so
    /// reordering or removing points changes which legs they name.
    /// </summary>
    public List<RouteWaypoint> Waypoints { get; set; } = new();
    /// <summary>What Core assumes on this leg; shown editable in the tripbox. Null
    /// while Core had nothing to base it on.</summary>
    public double? SpeedKnots { get; set; }
    /// <summary>When the run starts.</summary>
    public DateTime? DepartureUtc { get; set; }
    /// <summary>Set while the run is queued.</summary>
    public DateTime? QueuedUtc { get; set; }
    /// <summary>
    /// Non-nullable: a missing value reads as DateTime.MinValue.
    /// </summary>
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

/// <summary>One skipper-placed point. Name is optional.</summary>
public sealed class RouteWaypoint
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public string? Name { get; set; }
}

/// <summary>Live run status from Core's route engine.</summary>
public sealed class RouteNavigationStatus
{
    public string RouteId { get; set; } = "";
    public string RouteName { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public List<RouteWaypoint> Waypoints { get; set; } = new();
    /// <summary>
    /// Read together with WaypointCount, and check the index against Waypoints before using it,
    /// since that list may be empty.
    /// </summary>
    public int NextWaypointIndex { get; set; }
    public int WaypointCount { get; set; }
    public string? NextWaypointName { get; set; }
    /// <summary>
    /// Plain doubles, so an absent next waypoint reads as 0,0 rather than null.
    /// </summary>
    public double NextWaypointLatitude { get; set; }
    public double NextWaypointLongitude { get; set; }
    /// <summary>
    /// These stay null when Core has no figure; show a placeholder, not 0.
    /// </summary>
    public double? DistanceToNextNm { get; set; }
    public double? BearingToNextDegrees { get; set; }
    public double? RemainingNm { get; set; }
    public double? CrossTrackNm { get; set; }
    public double? SpeedKnots { get; set; }
    public DateTime? EtaUtc { get; set; }
    public DateTime? NextWaypointEtaUtc { get; set; }
    /// <summary>The position was reported as the last waypoint.</summary>
    public bool Arrived { get; set; }
    /// <summary>Last waypoint's name, so the panel can say where it ended up.</summary>
    public string? DestinationName { get; set; }
    /// <summary>Distance along the route already travelled, in nautical miles.</summary>
    public double TravelledNm { get; set; }
}

/// <summary>
/// Autopilot side of a route run. State reads "off" when the reply leaves it out.
/// </summary>
public sealed class RouteAutopilotStatus
{
    public string State { get; set; } = "off";
    public bool Enabled { get; set; }
    public string? Reason { get; set; }
    public double? LastCommandedHeadingDegrees { get; set; }
    public DateTime? LastCommandUtc { get; set; }
}


/// <summary>A planned trip that has not started yet - one departure time waiting for
/// the boat to be ready.</summary>
public sealed class TripQueueInfo
{
    public string RouteId { get; set; } = "";
    public string RouteName { get; set; } = "";
    /// <summary>
    /// Non-nullable here, unlike PlannedRoute.DepartureUtc, because a queued trip carries one
    /// departure time.
    /// </summary>
    public DateTime DepartureUtc { get; set; }
    public double? SpeedKnots { get; set; }
    public bool Ready { get; set; }
    public DateTime? ReadySinceUtc { get; set; }
    /// <summary>Last waypoint's name, so the panel can say where the trip ends.</summary>
    public string? DestinationName { get; set; }
}
