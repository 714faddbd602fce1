namespace Seltabex.Display.Models;

/// <summary>En lyszone, som den styrende controller annoncerer.</summary>
public sealed class BusLightingZone
{
    public int Index { get; set; }
    public string? Name { get; set; }

    /// <summary>
    /// Intensity and Enabled are nullable, so an unannounced value is distinct from zero or off.
    /// </summary>
    public int? Intensity { get; set; }

    public bool? Enabled { get; set; }
    public DateTime ReceivedUtc { get; set; }
}
