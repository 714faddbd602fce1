/*
 * One timestamped battery reading for a key and instance; every measured value is nullable, and
 * temperature is stored in kelvin rather than Celsius.
 */
namespace Seltabex.Display.Models;

public sealed class BatteryValue
{
    public string Key { get; init; } = "";
    public int Instance { get; init; }
    public double? VoltageV { get; init; }
    public double? CurrentA { get; init; }
    public double? TemperatureK { get; init; }
    public double? SocPercent { get; init; }
    public double? SohPercent { get; init; }
    public double? TimeRemainingMinutes { get; init; }
    public double? RippleVoltageV { get; init; }
    public DateTime Timestamp { get; init; }
    public int Source { get; init; }
}
