// Stand-in: Plugin.BLE (Bluetooth LE radio) — headless replacement, not Plugin.BLE itself.
namespace Plugin.BLE.Abstractions;

public enum BluetoothState { Unknown, Unavailable, Unauthorized, TurningOn, On, TurningOff, Off }

public enum AdvertisementRecordType { Flags = 0x01, ShortLocalName = 0x08, CompleteLocalName = 0x09, ManufacturerSpecificData = 0xFF }

/// <summary>One record of a device's advertisement.</summary>
public class AdvertisementRecord(AdvertisementRecordType type, byte[] data)
{
    public AdvertisementRecordType Type { get; } = type;
    public byte[] Data { get; } = data;
}

[Flags]
public enum CharacteristicPropertyType { Broadcast = 1, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32 }

public enum CharacteristicWriteType { Default, WithResponse, WithoutResponse }

public readonly struct ConnectParameters { }
