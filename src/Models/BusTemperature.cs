/*
 * One temperature reading in Celsius, identified by key, source and instance, with an optional set
 * value and the receive time.
 */
namespace Seltabex.Display.Models;

/// <summary>Temperaturmåling.</summary>
public sealed class BusTemperature
{
    public string Key { get; set; } = "";
    public int TemperatureSource { get; set; }
    public int Instance { get; set; }
    public double Celsius { get; set; }
    public double? SetCelsius { get; set; }
    public DateTime ReceivedUtc { get; set; }
}
