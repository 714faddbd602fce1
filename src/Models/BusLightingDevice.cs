/*
 * One lighting device with a numeric id, optionally tied to a zone index, and with a nullable
 * name, intensity and on/off state.
 */
namespace Seltabex.Display.Models;

public sealed class BusLightingDevice
{
    public uint DeviceId { get; set; }

    /// <summary>Zonen enheden hører hjemme i.</summary>
    public int? ZoneIndex { get; set; }
    public string? Name { get; set; }
    public int? Intensity { get; set; }

    public bool? Enabled { get; set; }
    public DateTime ReceivedUtc { get; set; }
}
