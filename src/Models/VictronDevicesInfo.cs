/*
 * Victron devices found nearby by radio, with any radio problem reported as text.
 */
namespace Seltabex.Display.Models;

public sealed class VictronDevicesInfo
{
    public string? RadioProblem { get; init; }
    public List<VictronNearbyDevice> Devices { get; init; } = new();
}

public sealed class VictronNearbyDevice
{
    public string Mac { get; init; } = "";
    public string? Name { get; init; }
    /// <summary>
    /// Kind defaults to "other". Configured marks devices already set up.
    /// </summary>
    public string Kind { get; init; } = "other";
    public string? ModelId { get; init; }
    public int? Rssi { get; init; }
    public DateTime LastSeenUtc { get; init; }
    public bool Configured { get; init; }
}
