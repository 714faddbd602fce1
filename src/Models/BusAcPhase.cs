/*
 * Measurements for one AC phase and connection: nullable current, power, VoltageLnV and frequency,
 * with the receive time.
 */
namespace Seltabex.Display.Models;

/// <summary>Målinger på en fase.</summary>
public sealed class BusAcPhase
{
    public string Phase { get; set; } = "";

    public int Connection { get; set; }
    public double? CurrentA { get; set; }
    public double? PowerW { get; set; }
    public double? VoltageLnV { get; set; }
    public double? FrequencyHz { get; set; }
    public DateTime ReceivedUtc { get; set; }
}
