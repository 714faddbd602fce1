namespace Seltabex.Display.Models;

/// <summary>
/// Geofence — a synthetic watcher, NOT a bus control; watches GPS and raises an
/// anchor-watch alarm.
/// </summary>
public sealed class GeofenceRule
{
    public bool Enabled { get; set; }
    public double? CenterLatitude { get; set; }
    public double? CenterLongitude { get; set; }
    /// <summary>
    /// A rule created without a radius watches 150 m around its centre.
    /// </summary>
    public double RadiusMeters { get; set; } = 150;
    public AlarmChannels Channels { get; set; } = new();
}
