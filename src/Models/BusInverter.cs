/*
 * Inverter state per instance: a nullable operating state, enabled and load-sense flags, and the
 * receive time.
 */
namespace Seltabex.Display.Models;

/// <summary>Vekselretteren.</summary>
public sealed class BusInverter
{
    public int Instance { get; set; }

    public int? OperatingState { get; set; }

    public bool? Enabled { get; set; }

    public bool? LoadSense { get; set; }

    public DateTime ReceivedUtc { get; set; }
}
