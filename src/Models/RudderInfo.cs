/*
 * One rudder reading: measured and ordered angles, each nullable, with instance, timestamp and
 * source.
 */
using System;

namespace Seltabex.Display.Models;

public sealed class RudderInfo
{
    public int Instance { get; init; }
    public double? AngleDegrees { get; init; }
    public double? OrderedAngleDegrees { get; init; }
    public DateTime Timestamp { get; init; }
    public int Source { get; init; }
}
