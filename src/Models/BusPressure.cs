/*
 * One pressure reading per instance and source, in hPa, with an optional set value and the receive
 * time.
 */
namespace Seltabex.Display.Models;

/// <summary>Atmosfæretryk.</summary>
public sealed class BusPressure
{
    public int Instance { get; set; }
    public int PressureSource { get; set; }
    /// <summary>Målt tryk.</summary>
    public double? Hpa { get; set; }
    public double? SetHpa { get; set; }
    public DateTime ReceivedUtc { get; set; }
}
