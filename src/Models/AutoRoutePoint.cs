/*
 * A single route point given as latitude and longitude in doubles.
 */
namespace Seltabex.Display.Models;

public sealed class AutoRoutePoint
{
    public double Latitude { get; init; }
    public double Longitude { get; init; }
}
