// Stand-in: Plugin.BLE (Bluetooth LE radio) — headless replacement, not Plugin.BLE itself.
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts;

public interface IBluetoothLE
{
    BluetoothState State { get; }
    bool IsAvailable { get; }
    IAdapter Adapter { get; }
}

/// <summary>
/// Only part of Plugin.BLE's IAdapter: scanning takes just a cancellation token, and the real
/// adapter's scan settings, device lists and connection events are absent here.
/// </summary>
public interface IAdapter
{
    event EventHandler<DeviceEventArgs> DeviceDiscovered;
    Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default);
    Task StopScanningForDevicesAsync();
    Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
    Task DisconnectDeviceAsync(IDevice device);
}

public interface IDevice
{
    Guid Id { get; }
    string Name { get; }
    int Rssi { get; }
    IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }
    Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
    Task<int> RequestMtuAsync(int requestValue);
    Task<bool> UpdateRssiAsync();
}

public interface IService
{
    Guid Id { get; }
    Task<ICharacteristic> GetCharacteristicAsync(Guid id);
}

public interface ICharacteristic
{
    Guid Id { get; }
    byte[] Value { get; }
    CharacteristicPropertyType Properties { get; }
    CharacteristicWriteType WriteType { get; set; }
    event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
    Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
    Task<(byte[] data, int resultCode)> ReadAsync(CancellationToken cancellationToken = default);
    Task StartUpdatesAsync(CancellationToken cancellationToken = default);
    Task StopUpdatesAsync(CancellationToken cancellationToken = default);
}
