/*
 * One converter reading per connection: nullable integer state codes for operation, temperature,
 * overload, low DC voltage and ripple, plus DC voltage and current.
 */
namespace Seltabex.Display.Models;

/// <summary>Omformeren mellem batteri og vekselstrømsbus.</summary>
public sealed class BusConverter
{
    public int Connection { get; set; }

    public int? OperatingState { get; set; }

    public int? TemperatureState { get; set; }

    public int? OverloadState { get; set; }

    public int? LowDcVoltageState { get; set; }

    public int? RippleState { get; set; }

    public double? DcVoltageV { get; set; }

    public double? DcCurrentA { get; set; }

    public DateTime ReceivedUtc { get; set; }
}
