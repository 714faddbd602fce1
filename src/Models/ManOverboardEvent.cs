/*
 * Records when a man-overboard event was declared, by whom, and optionally where; HasPosition is
 * true only when both coordinates are present.
 */
namespace Seltabex.Display.Models;

public sealed class ManOverboardEvent
{
    public DateTime DeclaredUtc { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }

    public string? DeclaredBy { get; set; }

    public bool HasPosition => Latitude is not null && Longitude is not null;
}
