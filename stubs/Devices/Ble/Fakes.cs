// Stand-in: Plugin.BLE (Bluetooth LE radio) — headless replacement, not Plugin.BLE itself.
// The test-facing side: the devices "in the air", their GATT services, and the device end of each characteristic.
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Headless;

/// <summary>What the radio can see. Empty by default; a test adds the devices it simulates.</summary>
public static class FakeRadio
{
    private static readonly List<FakeDevice> _devices = [];
    public static BluetoothState State { get; set; } = BluetoothState.On;
    public static IReadOnlyList<FakeDevice> Devices { get { lock (_devices) return [.. _devices]; } }
    public static void Add(FakeDevice device) { lock (_devices) _devices.Add(device); }
    public static void Remove(FakeDevice device) { lock (_devices) _devices.Remove(device); }
    public static void Clear() { lock (_devices) _devices.Clear(); }
}

public class FakeDevice(string name, int rssi = -60, params AdvertisementRecord[] advertisement) : IDevice
{
    private readonly List<FakeService> _services = [];
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = name;
    public int Rssi { get; set; } = rssi;
    public IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; set; } = advertisement;
    /// <summary>The largest MTU the device accepts.</summary>
    public int Mtu { get; set; } = 185;
    public bool IsConnected { get; private set; }
    /// <summary>Device side: raised with true on connect, false on disconnect.</summary>
    public event Action<bool>? ConnectionChanged;

    public FakeService AddService(Guid id) { var s = new FakeService(id); _services.Add(s); return s; }

    internal void SetConnected(bool on)
    {
        if (IsConnected == on) return;
        IsConnected = on;
        if (!on) foreach (var c in _services.SelectMany(s => s.Characteristics)) c.Updating = false;
        ConnectionChanged?.Invoke(on);
    }

    public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (!IsConnected) throw new InvalidOperationException($"{Name} is not connected.");
        return Task.FromResult<IService>(_services.FirstOrDefault(s => s.Id == id)!);
    }

    public Task<int> RequestMtuAsync(int requestValue) => Task.FromResult(Math.Min(requestValue, Mtu));
    public Task<bool> UpdateRssiAsync() => Task.FromResult(IsConnected);
}

public class FakeService(Guid id) : IService
{
    internal readonly List<FakeCharacteristic> Characteristics = [];
    public Guid Id { get; } = id;

    public FakeCharacteristic AddCharacteristic(Guid id, CharacteristicPropertyType properties)
    {
        var c = new FakeCharacteristic(id, properties);
        Characteristics.Add(c);
        return c;
    }

    public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        => Task.FromResult<ICharacteristic>(Characteristics.FirstOrDefault(c => c.Id == id)!);
}

public class FakeCharacteristic(Guid id, CharacteristicPropertyType properties) : ICharacteristic
{
    private Task _notifications = Task.CompletedTask;
    private readonly object _gate = new();
    public Guid Id { get; } = id;
    public byte[] Value { get; private set; } = [];
    public CharacteristicPropertyType Properties { get; } = properties;
    public CharacteristicWriteType WriteType { get; set; }
    public bool Updating { get; internal set; }
    public event EventHandler<CharacteristicUpdatedEventArgs>? ValueUpdated;

    /// <summary>Device side: sees every write from the app, in order.</summary>
    public event Action<byte[]>? Written;
    /// <summary>Device side: the status code a write answers (0 = accepted).</summary>
    public int WriteResult { get; set; }
    /// <summary>Device side: answers a read; unset, a read gives the current value.</summary>
    public Func<byte[]>? OnRead { get; set; }

    /// <summary>Device side: sets the value and, while the app listens, notifies it (in order, off the caller's thread).</summary>
    public void Notify(byte[] data)
    {
        lock (_gate)
            _notifications = _notifications.ContinueWith(_ =>
            {
                Value = data;
                if (Updating) ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }, TaskScheduler.Default);
    }

    public Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (WriteResult == 0) Written?.Invoke(data);
        return Task.FromResult(WriteResult);
    }

    public Task<(byte[] data, int resultCode)> ReadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult((OnRead?.Invoke() ?? Value, 0));
    }

    public Task StartUpdatesAsync(CancellationToken cancellationToken = default) { Updating = true; return Task.CompletedTask; }
    public Task StopUpdatesAsync(CancellationToken cancellationToken = default) { Updating = false; return Task.CompletedTask; }
}
