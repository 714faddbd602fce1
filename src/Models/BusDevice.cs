/*
 * Mutable records describing devices seen on the bus. BusDevice gathers identity, product and
 * address-claim fields for one source, and each descriptive field stays null until filled in.
 * BusDeviceData holds a single PGN's payload as hex text, with its name, length, decode flag and
 * last-seen time.
 */
namespace Seltabex.Display.Models;

public sealed class BusDevice
{
    public int Source { get; set; }
    public bool IsSeltabex { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public string? ModelId { get; set; }
    public string? SoftwareVersion { get; set; }
    public string? ModelVersion { get; set; }
    public string? ModelSerialCode { get; set; }
    public double? NmeaVersion { get; set; }
    public int? ProductCode { get; set; }
    public int? CertificationLevel { get; set; }
    public int? LoadEquivalency { get; set; }
    public string? InstallationDescription1 { get; set; }
    public string? InstallationDescription2 { get; set; }

    // ISO Address Claim fields.
    public int? ManufacturerCode { get; set; }
    public string? ManufacturerName { get; set; }
    public int? DeviceClass { get; set; }
    public int? DeviceFunction { get; set; }
    public string? DeviceType { get; set; }
    public string? ManufacturerInfo { get; set; }
    public int? DeviceInstance { get; set; }
    public ulong? UniqueNumber { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null, so a new device can have PGNs appended straight
    /// away.
    /// </summary>
    public List<int> Pgns { get; set; } = [];
}

public sealed class BusDeviceData
{
    public int Pgn { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Defaults to an empty string, so an unfilled payload reads as "" rather than null.
    /// </summary>
    public string Hex { get; set; } = "";
    public bool Decoded { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public int Length { get; set; }
}
