using System;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// Asks the chart to put something in view, from wherever else in the app spotted it. Anything can ask, and
/// whoever hosts the chart listens and moves to it.
/// </summary>
public sealed class ChartFocusService
{
    /// <summary>Somewhere asked to see this port or marina.</summary>
    public event EventHandler<Marina>? MarinaRequested;

    /// <summary>Asks the chart to show a marina.</summary>
    public void ShowOnChart(Marina marina) => MarinaRequested?.Invoke(this, marina);

    /// <summary>Somewhere asked to go to this marina.</summary>
    public event EventHandler<Marina>? RouteRequested;

    /// <summary>Asks the chart to route to a marina.</summary>
    public void RouteToMarina(Marina marina) => RouteRequested?.Invoke(this, marina);

    /// <summary>Somewhere asked to see this place.</summary>
    public event EventHandler<(double Latitude, double Longitude)>? LocationRequested;

    /// <summary>
    /// Asks the chart to centre on an arbitrary place.
    /// </summary>
    public void ShowLocation(double latitude, double longitude) =>
        LocationRequested?.Invoke(this, (latitude, longitude));

    /// <summary>Somewhere asked to see this route drawn between two points.</summary>
    public event EventHandler<RouteBetweenRequest>? RouteBetweenRequested;

    /// <summary>
    /// Asks the chart to draw a route between two points.
    /// </summary>
    public void RouteBetween(RouteBetweenRequest request) => RouteBetweenRequested?.Invoke(this, request);
}

/// <summary>
/// A route to draw between two points. <c>From</c> is optional: without it the chart uses the boat's own
/// position.
/// </summary>
public sealed record RouteBetweenRequest(
    double? FromLatitude,
    double? FromLongitude,
    double ToLatitude,
    double ToLongitude,
    string? ToName);
