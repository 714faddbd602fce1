/*
 * One humidity reading per instance and source, with a required percent, an optional set percent
 * and the receive time.
 */
namespace Seltabex.Display.Models;

/// <summary>Luftfugtighed.</summary>
public sealed class BusHumidity
{
    public int Instance { get; set; }
    public int HumiditySource { get; set; }
    public double Percent { get; set; }
    public double? SetPercent { get; set; }
    public DateTime ReceivedUtc { get; set; }
}
