/*
 * Summary of shore power over a window of Hours, together with its sampled Points. Every aggregate
 * that can be unknown is nullable, while the over-threshold minutes and outage counts default to
 * 0.
 */
namespace Seltabex.Display.Models;

public sealed class ShorePowerHistory
{
    public int Hours { get; init; }
    public double LimitA { get; init; }
    public double? EnergyKWh { get; init; }
    public double? PeakA { get; init; }
    public DateTime? PeakUtc { get; init; }
    public double? AverageW { get; init; }
    public double? MinVoltageV { get; init; }
    public double? MaxVoltageV { get; init; }
    public int MinutesOver80 { get; init; }
    public int MinutesOverLimit { get; init; }
    public int Outages { get; init; }
    /// <summary>
    /// Starts as an empty list, so code can iterate without a null check unless the list is
    /// replaced.
    /// </summary>
    public List<ShorePowerPoint> Points { get; init; } = new();
}

/// <summary>
/// One sample at time T, in which each measurement may be missing on its own.
/// </summary>
public sealed class ShorePowerPoint
{
    public DateTime T { get; init; }
    public double? A { get; init; }
    public double? MaxA { get; init; }
    public double? V { get; init; }
    public double? W { get; init; }
}
