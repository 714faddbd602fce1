// Stand-in: Plugin.BLE (Bluetooth LE radio) — headless replacement, not Plugin.BLE itself.
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions.EventArgs;

public class DeviceEventArgs : System.EventArgs
{
    public IDevice Device { get; set; } = null!;
}

public class CharacteristicUpdatedEventArgs(ICharacteristic characteristic) : System.EventArgs
{
    public ICharacteristic Characteristic { get; } = characteristic;
}
