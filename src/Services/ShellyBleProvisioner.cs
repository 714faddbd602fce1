using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using DeviceEventArgs = Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs;

namespace Seltabex.Display.Services;

/// <summary>Resultatet af en Bluetooth-scanning efter Shelly-enheder i nærheden.</summary>
public sealed record ShellyScanResult(
    IReadOnlyList<DiscoveredShellyOverBle> Shellys,
    int TotalSeen,
    string? Problem,
    BleScanProblem Kind = BleScanProblem.None);

/// <summary>
/// Pairer Shelly-relæer over Bluetooth, så de kommer på wifi uden nogen app.
/// </summary>
public sealed class ShellyBleProvisioner
{
    /// <summary>Shelly-apparaternes annoncerede navn (f.eks. "shellyplus1pm-f012345678ab").</summary>
    private const string NamePrefix = "shelly";

    /// <summary>Shellys Gen2-Bluetooth-API.</summary>
    private static readonly Guid RpcService = Guid.Parse("5f6d4f53-5f52-5043-5f53-56435f49445f");
    private static readonly Guid RpcData = Guid.Parse("5f6d4f53-5f52-5043-5f64-6174615f5f5f");
    private static readonly Guid RpcTxControl = Guid.Parse("5f6d4f53-5f52-5043-5f74-785f63746c5f");
    private static readonly Guid RpcRxControl = Guid.Parse("5f6d4f53-5f52-5043-5f72-785f63746c5f");

    /// <summary>Hvor længe vi venter på at et svar på én RPC begynder at komme.</summary>
    private static readonly TimeSpan RpcTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Hvor længe vi lader Shelly'en prøve nettet, doseret i WiFi.GetStatus-forespørgsler.</summary>
    private static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(45);

    /// <summary>Skriver JSON uden unødig escaping af ikke-ASCII-tegn.</summary>
    private static readonly JsonSerializerOptions RawUtf8 = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private IBluetoothLE _ble => CrossBluetoothLE.Current;
    private IAdapter _adapter => _ble.Adapter;

    /// <summary>Er Bluetooth tilgængelig (slået til) lige nu?</summary>
    public bool IsAvailable => _ble.IsAvailable;

    /// <summary>Har denne enhed overhovedet en Bluetooth-radio?</summary>
    public async Task<bool> HasRadioAsync()
    {
        if (!_ble.IsAvailable) return false;
#if WINDOWS
        try
        {
            var adapter = await Windows.Devices.Bluetooth.BluetoothAdapter.GetDefaultAsync();
            return adapter is { IsLowEnergySupported: true } && await adapter.GetRadioAsync() != null;
        }
        catch { return false; }
#else
        return true;
#endif
    }

    /// <summary>Sikrer at appen har Bluetooth-tilladelsen, og beder om den hvis ikke.</summary>
    private static async Task<bool> HasPermissionAsync()
    {
        return await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var status = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();
            return status == PermissionStatus.Granted
                ? status
                : await Permissions.RequestAsync<Permissions.Bluetooth>();
        }).ConfigureAwait(false) == PermissionStatus.Granted;
    }

    /// <summary>
    /// Scanner efter Shelly-enheder i nærheden over Bluetooth i den givne tid.
    /// </summary>
    public async Task<ShellyScanResult> ScanAsync(TimeSpan duration, CancellationToken ct = default)
    {
        var empty = Array.Empty<DiscoveredShellyOverBle>();

        if (!await HasRadioAsync())
            return new ShellyScanResult(empty, 0, "Denne enhed har ikke Bluetooth.", BleScanProblem.NoRadio);
        if (!await HasPermissionAsync())
            return new ShellyScanResult(empty, 0,
                "SELTABEX har ikke fået lov at bruge Bluetooth. Giv tilladelsen i Indstillinger, og prøv igen.",
                BleScanProblem.NoPermission);

        // Det sker at Bluetooth er slået fra selvom tilladelsen sidder på.
        if (_ble.State != BluetoothState.On)
            return new ShellyScanResult(empty, 0, "Bluetooth er slået fra. Tænd det, og prøv igen.",
                BleScanProblem.Off);

        var found = new Dictionary<string, DiscoveredShellyOverBle>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nameless = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void OnDiscovered(object? sender, DeviceEventArgs e)
        {
            var d = e.Device;
            if (d == null) return;
            seen.Add(d.Id.ToString());
            var name = d.Name;
            var ours = HasShellyManufacturerData(d);
            if (!(!string.IsNullOrWhiteSpace(name)
                  && (name.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase)
                      || name.Contains("PbS-", StringComparison.OrdinalIgnoreCase)))
                && !ours)
                return;

            // Et navneløst Shelly kendes kun på producent-id'et; det tælles, men kan ikke vælges.
            if (string.IsNullOrWhiteSpace(name))
            {
                nameless.Add(d.Id.ToString());
                return;
            }

            var dot = name.LastIndexOf('-');
            var model = dot > 0 ? name[..dot] : name;
            found[name] = new DiscoveredShellyOverBle(name, model, d.Rssi, d);
        }

        _adapter.DeviceDiscovered += OnDiscovered;
        try
        {
            try
            {
                using var scanCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                scanCts.CancelAfter(duration);
                await _adapter.StartScanningForDevicesAsync(cancellationToken: scanCts.Token);
            }
            catch (OperationCanceledException) { /* Færdig med tidsfristen - eller af dialogen. */ }
            catch (Exception ex)
            {
                return new ShellyScanResult(empty, seen.Count, "Scanningen fejlede: " + ex.Message,
                    BleScanProblem.Failed);
            }
        }
        finally
        {
            _adapter.DeviceDiscovered -= OnDiscovered;
            try { await _adapter.StopScanningForDevicesAsync(); } catch { }
        }

        // Log hvad scanningen fandt, også Shellys der annoncerer uden navn.
        if (found.Count > 0 || nameless.Count > 0)
            DebugLog.Write("SHELLY-BLE",
                $"{seen.Count} i luften; Shelly: {string.Join(", ", found.Keys)}"
                + (nameless.Count > 0 ? $"; {nameless.Count} uden navn med Shellys producent-id" : ""));

        return new ShellyScanResult(
            found.Values.OrderByDescending(d => d.Rssi).ToList(), seen.Count, null);
    }

    /// <summary>
    /// Annoncerer enheden med Shellys producent-id (0x0BA9)?
    /// </summary>
    private static bool HasShellyManufacturerData(IDevice device)
    {
        try
        {
            return device.AdvertisementRecords is { } records
                && records.Any(r => r.Type == AdvertisementRecordType.ManufacturerSpecificData
                                    && r.Data is [0xA9, 0x0B, ..]);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Giver et Shelly et navn og dets wifi, og forlader Bluetooth igen.</summary>
    public async Task ProvisionAsync(DiscoveredShellyOverBle device, string ssid, string? password,
        string name, CancellationToken ct)
    {
        var native = (IDevice)device.Native;
        await _adapter.ConnectToDeviceAsync(native, cancellationToken: ct);
        try
        {
            var service = await native.GetServiceAsync(RpcService, ct)
                ?? throw new InvalidOperationException(
                    "Enheden svarer ikke på Shellys Bluetooth-API. Den er formentlig en Gen1 eller har BLE slået fra - sæt den op i Shelly-appen først.");
            var data = await service.GetCharacteristicAsync(RpcData);
            var tx = await service.GetCharacteristicAsync(RpcTxControl);
            var rx = await service.GetCharacteristicAsync(RpcRxControl);
            if (data is null || tx is null || rx is null)
                throw new InvalidOperationException("Enhedens Bluetooth-API mangler de forventede kanaler.");
            PreferAckedWrites(data);
            PreferAckedWrites(tx);

            // Standard-MTU er 23 bytes; bed om en større, så hver skrivning kan bære mere.
            var mtu = 23;
            try { mtu = await native.RequestMtuAsync(512); }
            catch { /* ikke alle BLE-stakke understøtter det */ }
            // ATT-headeren tager 3 bytes af hver pakke.
            var chunkSize = Math.Max(20, mtu - 3);

            try
            {
                await CallAsync(data, tx, rx, "Sys.SetConfig",
                    new { config = new { device = new { name } } }, chunkSize, ct);
            }
            catch (Exception) { /* navnet er ikke nødvendigt for at komme på wifi */ }
            var result = await CallAsync(data, tx, rx, "WiFi.SetConfig",
                new { config = new { sta = new { ssid, pass = password ?? "", enable = true } } },
                chunkSize, ct);

            // Kræver enheden en genstart for at skifte til wifi, genstarter vi den.
            var needsRestart = result is { } r && r.TryGetProperty("restart_required", out var rr)
                               && rr.ValueKind == JsonValueKind.True;
            if (needsRestart)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                try { await CallAsync(data, tx, rx, "Shelly.Reboot", new { }, chunkSize, ct); }
                catch { /* den forsvinder ofte før svaret når frem */ }
            }
            else
            {
                await WaitUntilOnWifiAsync(data, tx, rx, chunkSize, ct);
            }
        }
        finally
        {
            try { await _adapter.DisconnectDeviceAsync(native); } catch { /* allerede væk */ }
        }
    }

    /// <summary>
    /// Vælger ATT-skrivningen med bekræftelse, når kanalen understøtter den.
    /// </summary>
    private static void PreferAckedWrites(ICharacteristic characteristic)
    {
        if (characteristic.Properties.HasFlag(CharacteristicPropertyType.Write))
            characteristic.WriteType = CharacteristicWriteType.WithResponse;
    }

    /// <summary>Venter på at Shelly'en kommer på nettet, og forklarer ellers hvorfor ikke.</summary>
    private static async Task WaitUntilOnWifiAsync(ICharacteristic data, ICharacteristic tx,
        ICharacteristic rx, int chunkSize, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + JoinTimeout;
        string? status = null;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var result = await CallAsync(data, tx, rx, "WiFi.GetStatus", new { }, chunkSize, ct);
            status = result is { } s && s.TryGetProperty("status", out var sv) ? sv.GetString() : null;
            // "got ip" betyder at relæet har fået en ip-adresse på nettet.
            if (string.Equals(status, "got ip", StringComparison.OrdinalIgnoreCase)) return;
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
        throw new InvalidOperationException(DescribeJoinFailure(status));
    }

    private static string DescribeJoinFailure(string? status) => status switch
    {
        "bad password" or "bad_password" =>
            "Relæet blev afvist af nettet - adgangskoden passer ikke. Tjek den, og prøv igen.",
        "no network" or "no_network" =>
            "Relæet kan ikke se nettet. En Shelly kan kun 2,4 GHz - kører nettet kun på 5 GHz, kommer den aldrig på. Ellers står den for langt fra routeren.",
        _ => $"Relæet kom ikke på wifi'et (status: {status ?? "intet svar"}). Det står stadig og prøver - vent et minut, og se om det dukker op på lys-siden.",
    };

    /// <summary>
    /// Shelly'ens RPC over Bluetooth: 4 bytes længde i big endian på kontrolkanalen, så JSON'en
    /// på datakanalen. Svaret kommer tilbage på samme måde. Returnerer svarets "result"-element,
    /// eller kaster når enheden afviser kaldet.
    /// </summary>
    private static async Task<JsonElement?> CallAsync(ICharacteristic data, ICharacteristic tx,
        ICharacteristic rx, string method, object parameters, int chunkSize, CancellationToken ct)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new { id = Random.Shared.Next(1, int.MaxValue), src = "seltabex", method, @params = parameters }, RawUtf8);
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)payload.Length);
        if (await tx.WriteAsync(length, ct) != 0)
            throw new InvalidOperationException($"Enheden tog ikke imod {method}.");

        // ATT bærer kun en begrænset mængde bytes ad gangen, så del op efter chunkSize.
        for (var offset = 0; offset < payload.Length; offset += chunkSize)
        {
            var n = Math.Min(chunkSize, payload.Length - offset);
            if (await data.WriteAsync(payload.AsSpan(offset, n).ToArray(), ct) != 0)
                throw new InvalidOperationException($"Enheden afbrød midt i {method}.");
        }

        var expected = await WaitForFrameLengthAsync(rx, ct);
        if (expected <= 0)
            throw new InvalidOperationException($"Enheden svarede ikke på {method}.");

        var buffer = new List<byte>(expected);
        var emptyReads = 0;
        while (buffer.Count < expected)
        {
            ct.ThrowIfCancellationRequested();
            var chunk = (await data.ReadAsync(ct)).data;
            if (chunk is null || chunk.Length == 0)
            {
                // En tom læsning betyder at resten ikke er nået frem endnu; giv op efter 20 i træk.
                if (++emptyReads > 20) break;
                await Task.Delay(50, ct);
                continue;
            }
            emptyReads = 0;
            buffer.AddRange(chunk);
        }
        if (buffer.Count < expected)
            throw new InvalidOperationException($"Svaret på {method} kom kun halvt igennem.");

        using var reply = JsonDocument.Parse(buffer.GetRange(0, expected).ToArray());
        var root = reply.RootElement;
        if (root.TryGetProperty("error", out var err))
        {
            var message = err.TryGetProperty("message", out var m) ? m.GetString() : null;
            throw new InvalidOperationException($"Relæet afviste {method}: {message ?? "ukendt fejl"}.");
        }
        return root.TryGetProperty("result", out var result) ? result.Clone() : null;
    }

    /// <summary>Enheden annoncerer først længden af svaret, og derefter kommer selve svaret.</summary>
    private static async Task<int> WaitForFrameLengthAsync(ICharacteristic rx, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + RpcTimeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var notification = (await rx.ReadAsync(ct)).data;
            // En længde på 0 betyder at svaret ikke er klar endnu.
            if (notification is [_, _, _, _])
            {
                var value = BinaryPrimitives.ReadUInt32BigEndian(notification);
                if (value > MaxFrameBytes)
                    throw new InvalidOperationException("Enhedens svar gav ingen mening.");
                if (value > 0) return (int)value;
            }
            await Task.Delay(100, ct);
        }
        return 0;
    }

    /// <summary>Det største svar vi vil tage imod.</summary>
    private const int MaxFrameBytes = 64 * 1024;
}
