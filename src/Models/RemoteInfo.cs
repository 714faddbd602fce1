using System;

namespace Seltabex.Display.Models;

/// <summary>GET /api/remote - the boat name and how this Core can be reached, for the
/// mobile app.</summary>
public sealed class RemoteInfo
{
    public DateTime CapturedUtc { get; set; }
    public DateTime ReceivedUtc { get; set; }
    public string? BoatName { get; set; }
    public string? ApiVersion { get; set; }
    /// <summary>
    /// Nullable, so "not reported" stays apart from false.
    /// </summary>
    public bool? Nmea2000Connected { get; set; }
    public RemoteLocalNetwork? LocalNetwork { get; set; }
}

public sealed class RemoteLocalNetwork
{
    public string? Ssid { get; set; }
    public bool Hotspot { get; set; }
    public string? Ip { get; set; }
    public int? PrefixLength { get; set; }
    /// <summary>
    /// Used when the reply omits the port.
    /// </summary>
    public int Port { get; set; } = 5000;
    public string? DeviceName { get; set; }
}
