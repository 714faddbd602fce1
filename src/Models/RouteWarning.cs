namespace Seltabex.Display.Models;

/// <summary>Et advarselspunkt langs den netop beregnede rute.</summary>
public sealed class RouteWarning
{
    /// <summary>
    /// Leg is always set. ToLeg, depth and position are optional.
    /// </summary>
    public int Leg { get; init; }
    public string Kind { get; init; } = "";
    public double? Depth { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public int? ToLeg { get; init; }
}
