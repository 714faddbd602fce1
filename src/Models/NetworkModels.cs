/*
 * Mutable data holders for Wi-Fi state and scans, pending network switches and their results,
 * uplink channels, NMEA 2000 bus status and cellular health. They are all settable classes with
 * empty-string or null defaults, so missing fields deserialize without errors.
 */
namespace Seltabex.Display.Models;

/// <summary>
/// A switch to NewSsid that is awaiting confirmation, with an expiry time in UTC and a flag for
/// whether it was confirmed.
/// </summary>
public sealed class WifiPendingSwitch
{
    public string NewSsid { get; set; } = "";
    public DateTime ExpiresUtc { get; set; }
    public bool Confirmed { get; set; }
}

public sealed class WifiStatus
{
    public string State { get; set; } = "";
    public string? ConnectionName { get; set; }
    public string? Ssid { get; set; }
    public bool IsApMode { get; set; }
    public int? FrequencyMhz { get; set; }
    public string? Band { get; set; }
    public WifiPendingSwitch? PendingSwitch { get; set; }
    public DateTime? LastAutoRevertUtc { get; set; }
    public string? LastAutoRevertReason { get; set; }
}

public sealed class UplinkChannel
{
    public string Channel { get; set; } = "";
    public string? Interface { get; set; }
    /// <summary>
    /// A channel counts as metered unless it is explicitly set to false.
    /// </summary>
    public bool Metered { get; set; } = true;
}

public sealed class WifiNetwork
{
    public string Ssid { get; set; } = "";
    public int SignalPercent { get; set; }
    public bool Secured { get; set; }
    public string? Band { get; set; }
    /// <summary>
    /// True only when Band is exactly "5". A null band or any other string gives false.
    /// </summary>
    public bool Only5Ghz => Band == "5";
}

public sealed class WifiSwitchResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string? Token { get; set; }
}

public sealed class WifiConfirmResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}

public sealed class SimulateCellularResult
{
    public bool Enabled { get; set; }
}

/// <summary>
/// Devices is a plain count and defaults to 0, while the state, link and last traffic time stay
/// null when they are unknown.
/// </summary>
public sealed class Nmea2000BusStatus
{
    public string? State { get; set; }
    public int Devices { get; set; }
    public DateTime? LastTrafficUtc { get; set; }
    public string? Link { get; set; }
}

public sealed class CellularInfo
{
    public bool Healthy { get; set; }
    public string? InterfaceName { get; set; }
    public string? ReasonCode { get; set; }
    public string? Summary { get; set; }
    public string? SimRaw { get; set; }
}
