using System;
using System.Collections.Generic;

namespace Seltabex.Display.Models;

/// <summary>One Shelly device Core found on the LAN. <see cref="Host"/> is also the key
/// the control surface sends back.</summary>
public sealed class ShellyDevice
{
    public string Name { get; init; } = "";
    public string? DisplayName { get; init; }
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public int? Generation { get; init; }
    public string? App { get; init; }
    public DateTime LastSeenUtc { get; init; }

    /// <summary>The relays and dimmers on the device - one entry each. Null when Core could
    /// not ask for them.</summary>
    public List<ShellyComponent>? Components { get; init; }
}

/// <summary>One relay or dimming channel on a Shelly device.</summary>
public sealed class ShellyComponent
{
    /// <summary>
    /// Only unique within one device; pair it with the device Host, which is the key sent back.
    /// </summary>
    public int Id { get; init; }
    public string Kind { get; init; } = "";

    /// <summary>Relay output on (switch) or channel on (light); null while the device
    /// does not report it yet.</summary>
    public bool? Output { get; init; }

    /// <summary>
    /// These readings are nullable, so a channel that does not report one leaves it null rather
    /// than 0.
    /// </summary>
    public double? BrightnessPercent { get; init; }
    public double? ApparentPowerW { get; init; }
    public double? Voltage { get; init; }
    public double? Current { get; init; }
    public string? DisplayName { get; init; }
    /// <summary>The relay's own switch-off timer in hours; absent when the relay has none.</summary>
    public int? AutoOffHours { get; init; }
    /// <summary>When the running timer runs out; null with no timer running.</summary>
    public DateTime? AutoOffAtUtc { get; init; }

    public bool IsShorePower { get; init; }
}

/// <summary>The Wi-Fi Core would provision a device with, and whether it may.</summary>
public sealed class ShellyProvisioningWifi
{
    public string? Ssid { get; init; }
    public string? Password { get; init; }
    public bool CanProvision { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// Carried in both the provisioning answer and the move check, so the 5 GHz case can be flagged
    /// before a move starts.
    /// </summary>
    public bool Only5Ghz { get; init; }
}

public sealed class ShellyMoveCheck
{
    public int DeviceCount { get; init; }
    public bool Only5Ghz { get; init; }
}

/// <summary>State of a running Wi-Fi move.</summary>
public sealed class ShellyWifiRollout
{
    public int Total { get; init; }
    public int Succeeded { get; init; }
    /// <summary>
    /// Nullable, so take the count from Succeeded rather than from Moved.
    /// </summary>
    public List<string>? Moved { get; init; }
}

/// <summary>Commands Core has queued for devices that were not reachable.</summary>
public sealed class ShellyPendingCommands
{
    public DateTime? LastPolledUtc { get; set; }
    public DateTime? NextPollUtc { get; set; }
    /// <summary>
    /// A plain int: 0 when the reply omits it, so check before using it to schedule anything.
    /// </summary>
    public int PollIntervalSeconds { get; set; }
    public List<ShellyPendingCommand> Commands { get; set; } = new();
}

/// <summary>One queued relay command Core is still trying to land on the device.</summary>
public sealed class ShellyPendingCommand
{
    public int Id { get; set; }
    public string DeviceName { get; set; } = "";
    /// <summary>
    /// Matches ShellyComponent.Id on the device named by DeviceName.
    /// </summary>
    public int ComponentId { get; set; }
    public string Kind { get; set; } = "";
    /// <summary>
    /// Both nullable, so a queued command can set power, brightness, or both.
    /// </summary>
    public bool? On { get; set; }
    public double? BrightnessPercent { get; set; }
    public DateTime CreatedUtc { get; set; }
}
