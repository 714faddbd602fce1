/*
 * Energy use over Days, split into rows at Resolution, which defaults to "day".
 */
namespace Seltabex.Display.Models;

public sealed class ShorePowerUsage
{
    public int Days { get; init; }
    public double TotalKWh { get; init; }
    public string Resolution { get; init; } = "day";
    public List<ShorePowerUsageRow> Rows { get; init; } = new();
}

public sealed class ShorePowerUsageRow
{
    /// <summary>
    /// Each row starts at StartUtc. MaxA may be absent while energy and average power default to 0.
    /// </summary>
    public DateTime StartUtc { get; init; }
    public double EnergyKWh { get; init; }
    public double AvgW { get; init; }
    public double? MaxA { get; init; }
}
