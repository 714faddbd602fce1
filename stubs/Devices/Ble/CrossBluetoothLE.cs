// Stand-in: Plugin.BLE (Bluetooth LE radio) — headless replacement, not Plugin.BLE itself.
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Headless;

namespace Plugin.BLE;

public static class CrossBluetoothLE
{
    public static IBluetoothLE Current { get; } = new HeadlessBluetoothLE();
}

/// <summary>The radio: its state comes from <see cref="FakeRadio.State"/> (on unless a test turns it off).</summary>
internal sealed class HeadlessBluetoothLE : IBluetoothLE
{
    public BluetoothState State => FakeRadio.State;
    public bool IsAvailable => FakeRadio.State != BluetoothState.Unavailable;
    public IAdapter Adapter { get; } = new HeadlessAdapter();
}

/// <summary>A scan sees the devices added to <see cref="FakeRadio"/> and runs until it is cancelled (or 10 s).</summary>
internal sealed class HeadlessAdapter : IAdapter
{
    public event EventHandler<DeviceEventArgs>? DeviceDiscovered;
    private CancellationTokenSource? _scan;

    public async Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default)
    {
        if (FakeRadio.State != BluetoothState.On) throw new InvalidOperationException("Bluetooth is off.");
        using var scan = _scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await Task.Yield();
        foreach (var device in FakeRadio.Devices)
            DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
        // A scan always lasts 10 s unless cancelled; this adapter has no ScanTimeout setting, as
        // Plugin.BLE's does.
        try { await Task.Delay(TimeSpan.FromSeconds(10), scan.Token); }
        catch (OperationCanceledException) { }
        finally { _scan = null; }
    }

    public Task StopScanningForDevicesAsync()
    {
        try { _scan?.Cancel(); } catch (ObjectDisposedException) { }
        return Task.CompletedTask;
    }

    public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Connecting succeeds at once for any device still in FakeRadio; no link timeout or
        // failure is simulated.
        if (device is not FakeDevice fake || !FakeRadio.Devices.Contains(fake))
            throw new InvalidOperationException($"Could not connect to {device.Name}: out of range.");
        fake.SetConnected(true);
        return Task.CompletedTask;
    }

    public Task DisconnectDeviceAsync(IDevice device)
    {
        (device as FakeDevice)?.SetConnected(false);
        return Task.CompletedTask;
    }
}
