/*
 * A route as stored in the plotter, keyed by database id and route id, with its point list;
 * WaypointCount is a separate nullable value, so it can differ from Points.Count.
 */
namespace Seltabex.Display.Models;

public sealed class BusPlotterRoute
{
    public int DatabaseId { get; set; }
    public int RouteId { get; set; }
    public string? Name { get; set; }
    public int? WaypointCount { get; set; }
    public List<BusPlotterRoutePoint> Points { get; set; } = [];
    public DateTime ReceivedUtc { get; set; }
}

public sealed class BusPlotterRoutePoint
{
    public int Rps { get; set; }
    public int WaypointId { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// The coordinates are nullable, so a point can have no position.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
}
