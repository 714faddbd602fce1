/*
 * One sensor's naming record, keyed by sensor type and instance key, with an optional name and
 * tank capacity.
 */
using System;

namespace Seltabex.Display.Models;

public sealed class SensorNameEntry
{
    public string SensorType { get; init; } = "";
    public string InstanceKey { get; init; } = "";
    public string? Name { get; init; }
    public bool Prompted { get; init; }
    public double? CapacityLitres { get; init; }
    public DateTime FirstSeenUtc { get; init; }
}
