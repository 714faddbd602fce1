using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Seltabex.Display.Services;

/// <summary>En boks hørt over bluetooth. Flags er flagbyten fra boksens annonce.</summary>
public sealed record DiscoveredSeltabex(string Name, int Rssi, byte Flags, IDevice Native)
{
    /// <summary>flags bit 0: boksen har en aktiv licens.</summary>
    public bool IsActivated => (Flags & SeltabexBleClient.FlagActivated) != 0;

    /// <summary>flags bit 1: boksen gør sig klar efter første opstart.</summary>
    public bool IsPreparing => (Flags & SeltabexBleClient.FlagPreparing) != 0;

    /// <summary>flags bit 2: boksen er på et wifi.</summary>
    public bool OnWifi => (Flags & SeltabexBleClient.FlagOnWifi) != 0;

    /// <summary>flags bit 3: boksen har et mobilmodem.</summary>
    public bool HasCellular => (Flags & SeltabexBleClient.FlagCellular) != 0;
}

/// <summary>
/// Finder bokse over bluetooth og åbner en <see cref="SeltabexBleSession"/> til en af dem:
/// kommandoer skrives i stykker på Rx, svar og wifi-trin kommer som notifikationer på Tx.
/// </summary>
public sealed class SeltabexBleClient
{
    private const string ServiceUuid = "6a1f0001-7c3e-4d5b-9a2e-a71000000001";
    private const string RxUuid      = "6a1f0002-7c3e-4d5b-9a2e-a71000000001";
    private const string TxUuid      = "6a1f0003-7c3e-4d5b-9a2e-a71000000001";

    // Producent-id i boksens producentspecifikke annoncedata.
    private const ushort ManufacturerId = 0xFFFF;
    /// <summary>
    /// Bit values of the advertisement flag byte; DiscoveredSeltabex tests them.
    /// </summary>
    public const byte FlagActivated = 0x01;
    public const byte FlagPreparing = 0x02;
    public const byte FlagOnWifi = 0x04;
    public const byte FlagCellular = 0x08;

    /// <summary>Svagere end dette kan boksen høres, men ikke forbindes til.</summary>
    private const int ReachableRssi = -90;

    private static IBluetoothLE Ble => CrossBluetoothLE.Current;
    private static IAdapter Adapter => Ble.Adapter;

    public bool IsAvailable => Ble.IsAvailable;

    /// <summary>Boksens annonce: to magic-bytes 'SX', en version; flagbyten ligger i byte 3.</summary>
    private static byte? ParseAdvertisement(ReadOnlySpan<byte> payload)
    {
        // Needs at least four bytes: 'S', 'X', version, flags. The version is not checked.
        if (payload.Length < 4 || payload[0] != (byte)'S' || payload[1] != (byte)'X') return null;
        return payload[3];
    }

    /// <summary>
    /// Lytter i den givne tid og giver de bokse der blev hørt, stærkeste signal først, aktiverede
    /// som ikke-aktiverede; eller hvorfor der ikke kunne scannes. <paramref name="includeThisDevice"/>:
    /// mangler tilladelsen, spørges brugeren af denne enhed (første runde af en søgning), ellers
    /// meldes den blot som et problem. <paramref name="requireReachable"/>: kun bokse med et signal
    /// der er til at forbinde over.
    /// </summary>
    public async Task<(IReadOnlyList<DiscoveredSeltabex> Boxes, BleScanProblem Problem)> ScanAsync(
        TimeSpan duration, CancellationToken ct, bool includeThisDevice = false, bool requireReachable = false)
    {
        if (!Ble.IsAvailable)
            return ([], BleScanProblem.NoRadio);
        // Permission is checked, and requested only when includeThisDevice is set, on the main
        // thread.
        var permission = await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var status = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();
            return status == PermissionStatus.Granted || !includeThisDevice
                ? status
                : await Permissions.RequestAsync<Permissions.Bluetooth>();
        });
        if (permission != PermissionStatus.Granted)
            return ([], BleScanProblem.NoPermission);
        if (Ble.State != BluetoothState.On)
            return ([], BleScanProblem.Off);

        // Keyed by device id, so a repeated advert replaces the earlier entry with the latest
        // RSSI.
        var found = new System.Collections.Concurrent.ConcurrentDictionary<Guid, DiscoveredSeltabex>();
        void OnDiscovered(object? _, DeviceEventArgs e)
        {
            var device = e.Device;
            if (device is null) return;
            // E.g. -95 is dropped when requireReachable is set, while -85 passes.
            if (requireReachable && device.Rssi < ReachableRssi) return;

            byte? flags = null;
            string? advertisedName = null;
            foreach (var record in device.AdvertisementRecords ?? [])
            {
                // The first two bytes are the company id, little-endian; the payload starts at
                // byte 2, so six bytes gives the four the parser needs.
                if (record.Type == AdvertisementRecordType.ManufacturerSpecificData
                    && record.Data is { Length: >= 6 } data
                    && (data[0] | (data[1] << 8)) == ManufacturerId)
                    flags = ParseAdvertisement(data.AsSpan(2));
                if (record.Type is AdvertisementRecordType.CompleteLocalName or AdvertisementRecordType.ShortLocalName
                    && record.Data is { } nameData)
                    advertisedName = System.Text.Encoding.UTF8.GetString(nameData);
            }
            if (flags is not byte f) return; // ingen annonce fra en boks

            // Name order: advertised name, then the platform's name, then a fixed default.
            found[device.Id] = new(advertisedName ?? device.Name ?? "SELTABEX", device.Rssi, f, device);
        }

        using var scan = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Adapter.DeviceDiscovered += OnDiscovered;
        try
        {
            // The scan ends by cancellation after duration; that is the normal end and is
            // swallowed, returning what was found so far.
            scan.CancelAfter(duration);
            await Adapter.StartScanningForDevicesAsync(cancellationToken: scan.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DebugLog.Write("SELTABEX-BLE", "scanning fejlede: " + ex.Message);
            return ([], BleScanProblem.Failed);
        }
        finally
        {
            // The handler is removed on every exit path, before scanning is stopped.
            Adapter.DeviceDiscovered -= OnDiscovered;
            try { await Adapter.StopScanningForDevicesAsync(); } catch { }
        }
        return (found.Values.OrderByDescending(b => b.Rssi).ToList(), BleScanProblem.None);
    }

    /// <summary>Forbinder til boksen og giver en startet samtale; hello, auth og open er op til den der kalder.</summary>
    public async Task<SeltabexBleSession> ConnectAsync(DiscoveredSeltabex box, CancellationToken ct)
    {
        // Connect first; any later failure disconnects in the catch below.
        await Adapter.ConnectToDeviceAsync(box.Native, default, ct);
        try
        {
            var service = await box.Native.GetServiceAsync(Guid.Parse(ServiceUuid), ct)
                          ?? throw new IOException("Boksen har ikke opsætningstjenesten.");
            var rx = await service.GetCharacteristicAsync(Guid.Parse(RxUuid))
                     ?? throw new IOException("Boksen har ikke opsætningstjenesten.");
            var tx = await service.GetCharacteristicAsync(Guid.Parse(TxUuid))
                     ?? throw new IOException("Boksen har ikke opsætningstjenesten.");
            // Writes wait for a response when the characteristic supports it.
            if (rx.Properties.HasFlag(CharacteristicPropertyType.Write))
                rx.WriteType = CharacteristicWriteType.WithResponse;

            // Standard-MTU er 23 bytes; ATT-headeren tager 3 af hver pakke.
            var mtu = 23;
            // Asks for 185; if refused, 23 stays. Chunk size is MTU minus the 3-byte header, at
            // least 20: 185 gives 182, 23 gives 20.
            try { mtu = await box.Native.RequestMtuAsync(185); } catch { }
            var session = new SeltabexBleSession(Adapter, box, rx, tx, Math.Max(20, mtu - 3));
            await session.StartAsync();
            return session;
        }
        catch
        {
            // Disconnect so the box is not left connected, then rethrow the original error.
            try { await Adapter.DisconnectDeviceAsync(box.Native); } catch { }
            throw;
        }
    }
}
