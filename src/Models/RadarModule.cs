using System;
using System.Collections.Generic;

namespace Seltabex.Display.Models;

/// <summary>GET /api/admin/modules - the radar modules this Core knows: reachable ones,
/// offline pairings and nearby advertising modules.</summary>
public sealed class RadarModuleList
{
    /// <summary>
    /// The three lists start empty, so a group missing from the reply reads as none rather than
    /// null.
    /// </summary>
    public List<RadarModuleEntry> Modules { get; init; } = new();
    public List<RadarModuleOfflineEntry> Offline { get; init; } = new();
    public List<RadarModuleNearbyEntry> Nearby { get; init; } = new();
}

public sealed class RadarModuleEntry
{
    public string? Url { get; init; }
    public string? Serial { get; init; }
    public string? Name { get; init; }
    public string? Version { get; init; }
    public string? State { get; init; }
    /// <summary>
    /// PairedHere is about this Core; PairedWith names the boat that holds the pairing, which can
    /// be another one.
    /// </summary>
    public bool PairedHere { get; init; }
    /// <summary>The boat serial the module is currently paired with.</summary>
    public string? PairedWith { get; init; }
    public bool Pairable { get; init; }
    public bool PairingWindowOpen { get; init; }
    /// <summary>
    /// Read alongside PairingWindowOpen; as a plain int it is 0 when absent.
    /// </summary>
    public int PairingWindowSecondsLeft { get; init; }
    public bool Discovered { get; init; }
    public DateTime? LastSeenUtc { get; init; }
    public string? Error { get; init; }
    /// <summary>Brand the module is emulating; null when none.</summary>
    public string? Emulating { get; init; }
    public List<string> Radars { get; init; } = new();
}

/// <summary>
/// A pairing kept here for a module that is not reachable; Serial is its only identifying field.
/// </summary>
public sealed class RadarModuleOfflineEntry
{
    public string Serial { get; init; } = "";
    public DateTime? PairedUtc { get; init; }
    public string? Via { get; init; }
}

/// <summary>An advertising module seen nearby.</summary>
public sealed class RadarModuleNearbyEntry
{
    public string Address { get; init; } = "";
    public string Name { get; init; } = "";
    public int Rssi { get; init; }
    public bool Paired { get; init; }
    public bool PairingWindowOpen { get; init; }
    public DateTime? SeenUtc { get; init; }
}

/// <summary>One radar row for the drawer's Radars tab.</summary>
public sealed class RadarDeviceListItem
{
    /// <summary>
    /// Nullable, so a row can carry Active with no device details.
    /// </summary>
    public RadarDeviceInfo? Device { get; init; }
    public bool Active { get; init; }
}

/// <summary>One radar product - standalone, or inside a module box.</summary>
public sealed class RadarDeviceInfo
{
    public string Id { get; init; } = "";
    public string Brand { get; init; } = "";
    public string Model { get; init; } = "";
    public string? Serial { get; init; }
    /// <summary>Network address, which may be blank even when serial is known.</summary>
    public string? Address { get; init; }
    public string? Power { get; init; }
    /// <summary>
    /// Nullable: a radar that gives no range leaves this null, not 0.
    /// </summary>
    public int? RangeMetres { get; init; }
    public string? Firmware { get; init; }
    public DateTime? LastSeenUtc { get; init; }
    public bool Doppler { get; init; }
    public string? Scanner { get; init; }
}

/// <summary>The boat end of one pairing. Secrets are not echoed: Wi-Fi networks and
/// the radar key come back as existence flags only.</summary>
public sealed class RadarModuleConfigInfo
{
    public string Name { get; init; } = "";
    public List<RadarModuleWifiInfo> Wifi { get; init; } = new();
    public bool KeySet { get; init; }
    public RadarModuleCable Cable { get; init; } = new();
    public string? CoreName { get; init; }
    public string? CoreSerial { get; init; }
    public DateTime? PairedUtc { get; init; }
    public RadarModuleEmulationInfo? Emulate { get; init; }
    public List<string>? EmulatorModels { get; init; }
}

public sealed class RadarModuleWifiInfo
{
    public string Ssid { get; init; } = "";
    public int Priority { get; init; }
    public bool HasPassword { get; init; }
}

/// <summary>
/// Uses set rather than init, so model and transmit can be changed after deserialising.
/// </summary>
public sealed class RadarModuleEmulationInfo
{
    public string? Model { get; set; }
    public bool Transmit { get; set; }
}

/// <summary>How the module meets the hosts on its cable port.</summary>
public sealed class RadarModuleCable
{
    /// <summary>
    /// These defaults ("auto" mode, DHCP client on, "auto" server) apply when the reply omits a
    /// field.
    /// </summary>
    public string Mode { get; set; } = "auto";
    public string Interface { get; set; } = "";
    public bool DhcpClient { get; set; } = true;
    public string DhcpServer { get; set; } = "auto";
    /// <summary>
    /// Keys compare ignoring case, so brand ids that differ only in case share one entry.
    /// </summary>
    public Dictionary<string, RadarModuleBrandCableInfo> Brands { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<string> ExtraAddresses { get; set; } = new();
}

public sealed class RadarModuleBrandCableInfo
{
    /// <summary>
    /// A brand entry is on unless it is switched off.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string Address { get; set; } = "";
}

/// <summary>The module's own cable picture.</summary>
public sealed class RadarModuleDiagnosticsInfo
{
    public string Platform { get; init; } = "";
    public string? CableInterface { get; init; }
    public bool CableLinkUp { get; init; }
    public string? DhcpClient { get; init; }
    public string? DhcpLease { get; init; }
    public bool DhcpServerRunning { get; init; }
    public string? WifiSsid { get; init; }
    public List<string> CableAddresses { get; init; } = new();
    public List<string> PlannedAddresses { get; init; } = new();
    public List<RadarCableHostInfo> SeenOnCable { get; init; } = new();
    public List<string> MulticastGroupsSeen { get; init; } = new();
    public List<string> DhcpLeasesGiven { get; init; } = new();
    public List<string> WifiAddresses { get; init; } = new();
    public List<RadarDeviceInfo> Radars { get; init; } = new();
    public DateTime? StartedUtc { get; init; }
    /// <summary>
    /// Memory figures in bytes from the module's process; long because they can exceed the int
    /// range.
    /// </summary>
    public long WorkingSetBytes { get; init; }
    public long PrivateBytes { get; init; }
    public long GcHeapBytes { get; init; }
    public long GcCommittedBytes { get; init; }
    public long GcHeapLimitBytes { get; init; }
    /// <summary>The brand id this box is currently emulating, or null.</summary>
    public string? Emulating { get; init; }
    public List<string> Actions { get; init; } = new();
}

public sealed class RadarCableHostInfo
{
    public string Ip { get; init; } = "";
    public string? Mac { get; init; }
    public string? Guess { get; init; }
    public DateTime? FirstSeenUtc { get; init; }
    public DateTime? LastSeenUtc { get; init; }
    public long Packets { get; init; }
    public string? Note { get; init; }
}

/// <summary>
/// Ok and RestartRequired are separate flags, so a successful action can still need a restart.
/// </summary>
public sealed class RadarModuleActionResult
{
    public bool Ok { get; init; }
    public bool RestartRequired { get; init; }
    public string? Error { get; init; }
}

/// <summary>A phone setup QR package from Core. <see cref="Key"/> is base64.</summary>
public sealed class RadarAppPairingPackage
{
    public string Ticket { get; init; } = "";
    public string Key { get; init; } = "";
    /// <summary>
    /// Left as an untyped JsonArray; its entries have no model here.
    /// </summary>
    public System.Text.Json.Nodes.JsonArray? Networks { get; init; }
    public string? CoreName { get; init; }
    public string? CoreSerial { get; init; }
    /// <summary>
    /// Non-nullable: a missing value reads as DateTime.MinValue, which is already in the past.
    /// </summary>
    public DateTime ExpiresUtc { get; init; }
}
