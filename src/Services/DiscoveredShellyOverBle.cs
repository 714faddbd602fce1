using Plugin.BLE.Abstractions.Contracts;

namespace Seltabex.Display.Services;

/// <summary>Et Shelly-relæ hørt over bluetooth, f.eks. "shellyplus1pm-f012345678ab" af modellen "shellyplus1pm".</summary>
public sealed record DiscoveredShellyOverBle(string Name, string Model, int Rssi, IDevice Native)
{
    /// <summary>Relæets eget id: det annoncerede navn, som det også bærer på nettet.</summary>
    public string DeviceId => Name;
}
