using System.Text.Json;
using System.Text.Json.Nodes;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Seltabex.Display.Models;
using Seltabex.Shared;

namespace Seltabex.Display.Services;

/// <summary>Et synligt radarmodul fra scanningen. Flags er flagbyten fra
/// modulets annonce.</summary>
public sealed record DiscoveredRadarModule(string Name, int Rssi, byte Flags, IDevice Native)
{
    /// <summary>flags bit 0: modulet er parret med en core.</summary>
    public bool Paired => (Flags & RadarModuleBleClient.FlagPaired) != 0;

    /// <summary>flags bit 1: parringsvinduet er åbent.</summary>
    public bool PairingWindowOpen => (Flags & RadarModuleBleClient.FlagPairingWindow) != 0;
}

/// <summary>Parringen afbrydes med kendte koder, så appen kan svare
/// ærligt.</summary>
public sealed class RadarModulePairingException(string code, string? coreName = null) : Exception(code)
{
    /// <summary>no_service | write_failed | timeout | empty_reply |
    /// hello_failed | paired_elsewhere | pairing_window_closed | pair_failed,
    /// eller modulets egen fejlkode</summary>
    public string Code { get; } = code;

    /// <summary>Den anden core - navnet fra hello-svaret.</summary>
    public string? CoreName { get; } = coreName;
}

/// <summary>
/// BLE-klient til radarmodulets parringstjeneste: scanner efter modulets
/// annonce og parrer med hello og pair over en ECDH-nøgleudveksling, hvor
/// parringsindholdet sendes krypteret.
/// </summary>
public sealed class RadarModuleBleClient
{
    /// <summary>Parringstjenesten: kommandoer skrives på Rx, svarene kommer
    /// som notifikationer på Tx.</summary>
    private const string ServiceUuid = "6a1f0101-7c3e-4d5b-9a2e-a71000000001";
    private const string RxUuid      = "6a1f0102-7c3e-4d5b-9a2e-a71000000001";
    private const string TxUuid      = "6a1f0103-7c3e-4d5b-9a2e-a71000000001";

    // Producent-id i modulets producentspecifikke annoncedata.
    private const ushort ManufacturerId = 0xFFFF;
    public const byte FlagPaired = 0x01;
    public const byte FlagPairingWindow = 0x02;

    private const int ChunkSize = 20;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static IBluetoothLE Ble => CrossBluetoothLE.Current;
    private static IAdapter Adapter => Ble.Adapter;

    /// <summary>Modulets annonce: to magic-bytes 'AR'; flagbyten ligger i
    /// byte 3.</summary>
    private static byte? ParseAdvertisement(ReadOnlySpan<byte> payload)
    {
        // At least four bytes are needed: the two magic bytes, one byte not read here, and the
        // flag byte. For example, 'A','R',x,0x03 gives flags 0x03, which means paired with the
        // pairing window open.
        if (payload.Length < 4 || payload[0] != (byte)'A' || payload[1] != (byte)'R') return null;
        return payload[3];
    }

    /// <summary>Scanner i den givne tid og returnerer de synlige
    /// radarmoduler, stærkeste signal først, eller hvorfor der ikke kunne
    /// scannes.</summary>
    public async Task<(IReadOnlyList<DiscoveredRadarModule> Modules, BleScanProblem Problem)> ScanAsync(TimeSpan duration, CancellationToken ct)
    {
        if (!Ble.IsAvailable)
            return ([], BleScanProblem.NoRadio);
        // Uden Bluetooth-tilladelse kan der ikke scannes.
        var permission = await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Permission is requested only when not already granted. The check and request run on
            // the main thread.
            var status = await Permissions.CheckStatusAsync<Permissions.Bluetooth>();
            return status == PermissionStatus.Granted
                ? status
                : await Permissions.RequestAsync<Permissions.Bluetooth>();
        })!;
        if (permission != PermissionStatus.Granted)
            return ([], BleScanProblem.NoPermission);
        // Og Bluetooth skal være slået til.
        if (Ble.State != BluetoothState.On)
            return ([], BleScanProblem.Off);

        // Entries are keyed by device id, so repeated advertisements replace the entry, keeping
        // the latest RSSI and flags without duplicates.
        var found = new System.Collections.Concurrent.ConcurrentDictionary<Guid, DiscoveredRadarModule>();
        void OnDiscovered(object? _, DeviceEventArgs e)
        {
            var device = e.Device;
            if (device is null) return;

            byte? badge = null;
            string? advertisedName = null;
            foreach (var record in device.AdvertisementRecords ?? [])
            {
                // The company id is little-endian in the first two bytes, and the module payload
                // starts at offset 2. A length of at least 6 leaves ParseAdvertisement four bytes.
                // With several matching records, the last one wins.
                if (record.Type == AdvertisementRecordType.ManufacturerSpecificData
                    && record.Data is { Length: >= 6 } data
                    && (data[0] | (data[1] << 8)) == ManufacturerId)
                {
                    badge = ParseAdvertisement(data.AsSpan(2));
                }
                if (record.Type == AdvertisementRecordType.CompleteLocalName
                    || record.Type == AdvertisementRecordType.ShortLocalName)
                {
                    if (record.Data is { } nameData)
                        advertisedName = System.Text.Encoding.UTF8.GetString(nameData);
                }
            }
            // Devices without a valid module advertisement are skipped, even if their name
            // matches.
            if (badge is not byte b) return; // ingen annonce fra et modul

            // Annoncens eget navn går forud for enhedens gemte navn.
            found[device.Id] = new(advertisedName ?? device.Name ?? "SELTABEX Radar", device.Rssi, b, device);
        }

        // Scanning ends after the duration or on caller cancellation. Both are swallowed, so
        // whatever was found is returned with BleScanProblem.None.
        using var scan = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Adapter.DeviceDiscovered += OnDiscovered;
        try
        {
            scan.CancelAfter(duration);
            await Adapter.StartScanningForDevicesAsync(cancellationToken: scan.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DebugLog.Write("Radarmodul-BLE", "scanning fejlede: " + ex.Message);
            return ([], BleScanProblem.Failed);
        }
        finally
        {
            // The handler is removed before stopping, and stop errors are ignored so they cannot
            // replace the result.
            Adapter.DeviceDiscovered -= OnDiscovered;
            try { await Adapter.StopScanningForDevicesAsync(); } catch { }
        }
        return (found.Values.OrderByDescending(m => m.Rssi).ToList(), BleScanProblem.None);
    }

    /// <summary>Parrer modulet: hello udveksler nøgler og nonces, pair sender
    /// parringspakken krypteret med sessionsnøglen. Returnerer modulets
    /// serienummer.</summary>
    public async Task<string> PairAsync(
        DiscoveredRadarModule module,
        RadarAppPairingPackage package,
        bool takeover,
        Action<string>? step,
        CancellationToken ct)
    {
        step?.Invoke("connecting");
        // Connect is outside the try, so a failed connect skips the teardown below.
        await Adapter.ConnectToDeviceAsync(module.Native, default, ct);
        ICharacteristic? tx = null;
        EventHandler<CharacteristicUpdatedEventArgs>? onValue = null;
        try
        {
            var service = await module.Native.GetServiceAsync(Guid.Parse(ServiceUuid), ct)
                          ?? throw new RadarModulePairingException("no_service");
            var rx = await service.GetCharacteristicAsync(Guid.Parse(RxUuid))
                     ?? throw new RadarModulePairingException("no_service");
            tx = await service.GetCharacteristicAsync(Guid.Parse(TxUuid))
                 ?? throw new RadarModulePairingException("no_service");
            // The write type is left unchanged when Rx does not advertise Write.
            if (rx.Properties.HasFlag(CharacteristicPropertyType.Write))
                rx.WriteType = CharacteristicWriteType.WithResponse;

            // Svarene kommer i stykker og samles, til et helt JSON-objekt
            // er modtaget.
            var incoming = new Seltabex.Shared.SeltabexBleProtocol.Reassembler();
            TaskCompletionSource<string>? waiting = null;
            onValue = (_, e) =>
            {
                // Notifications arriving while no exchange is waiting still go into the
                // reassembler but complete nothing.
                var obj = incoming.Add(e.Characteristic.Value ?? []);
                if (obj is not null) waiting?.TrySetResult(obj);
            };
            tx.ValueUpdated += onValue;
            // The handler is attached before updates start, so no early notification is lost.
            await tx.StartUpdatesAsync();

            // Sender en kommando i stykker og venter op til 15 sekunder på svaret.
            async Task<JsonNode> Exchange(string json)
            {
                // RunContinuationsAsynchronously keeps TrySetResult in the notification handler
                // from running the rest of pairing inline on that callback.
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                // This is set before writing, so a reply arriving during the last write still
                // completes this exchange. Only one exchange runs at a time.
                waiting = tcs;
                foreach (var chunk in Seltabex.Shared.SeltabexBleProtocol.Split(json, ChunkSize))
                    if (await rx.WriteAsync(chunk) != 0)
                        throw new RadarModulePairingException("write_failed");
                // Caller cancellation ends the delay early and is also reported as timeout.
                if (await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(15), ct)) != tcs.Task)
                    throw new RadarModulePairingException("timeout");
                // A reply of the JSON literal null gives empty_reply.
                return JsonNode.Parse(await tcs.Task) ?? throw new RadarModulePairingException("empty_reply");
            }

            // hello: offentlig nøgle og nonce sendes ukrypteret; modulet
            // svarer med sine egne og med sin parringsstatus.
            step?.Invoke("hello");
            // The key pair is disposed when the block ends, after the pair exchange.
            var (ecdh, pub) = Seltabex.Shared.SeltabexBleProtocol.NewKeyPair();
            using (ecdh)
            {
                var nonce = Seltabex.Shared.SeltabexBleProtocol.NewNonce();
                var hello = await Exchange(new JsonObject
                {
                    ["op"] = "hello",
                    ["publicKey"] = pub,
                    ["nonce"] = nonce,
                    ["coreName"] = package.CoreName,
                    ["coreSerial"] = package.CoreSerial,
                }.ToJsonString(Json));
                // The module's own error code takes precedence over hello_failed.
                if (hello["ok"]?.GetValue<bool>() != true
                    || hello["publicKey"]?.GetValue<string>() is not { } devicePub
                    || hello["nonce"]?.GetValue<string>() is not { } deviceNonce)
                    throw new RadarModulePairingException(hello["error"]?.GetValue<string>() ?? "hello_failed");
                var paired = hello["paired"]?.GetValue<bool>() == true;
                string? otherCore = hello["coreName"]?.GetValue<string>();
                // Et parret modul kræver takeover og et åbent parringsvindue.
                if (paired && !takeover) throw new RadarModulePairingException("paired_elsewhere", otherCore);
                if (paired && hello["pairingWindowOpen"]?.GetValue<bool>() != true)
                    throw new RadarModulePairingException("pairing_window_closed", otherCore);

                // pair: parringspakken krypteres med sessionsnøglen fra ECDH.
                step?.Invoke("pairing");
                // Both nonces bind the key to this one hello exchange.
                var sessionKey = SessionKey(ecdh, devicePub, nonce, deviceNonce);

                // Networks is deep-cloned because a JsonNode can have only one parent. Missing
                // networks become an empty array.
                var inner = new JsonObject
                {
                    ["key"] = package.Key,
                    ["networks"] = package.Networks?.DeepClone() ?? new JsonArray(),
                    ["coreName"] = package.CoreName,
                    ["coreSerial"] = package.CoreSerial,
                    ["takeover"] = takeover,
                }.ToJsonString(Json);
                // Only the inner package is encrypted. The module nonce travels in clear as the
                // session reference.
                var reply = await Exchange(new JsonObject
                {
                    ["op"] = "pair",
                    ["session"] = deviceNonce,
                    ["sealed"] = Seltabex.Shared.SeltabexBleProtocol.Encrypt(sessionKey, inner),
                }.ToJsonString(Json));
                if (reply["ok"]?.GetValue<bool>() != true)
                    throw new RadarModulePairingException(reply["error"]?.GetValue<string>() ?? "pair_failed", otherCore);
                // The serial comes from the pair reply, then from hello, otherwise it is an empty
                // string.
                return reply["serial"]?.GetValue<string>()
                       ?? hello["serial"]?.GetValue<string>() ?? "";
            }
        }
        finally
        {
            // tx is null when the service lookup failed, and then only the disconnect runs.
            if (tx is not null)
            {
                if (onValue is not null) tx.ValueUpdated -= onValue;
                try { await tx.StopUpdatesAsync(); } catch { }
            }
            // Teardown errors are swallowed so they never replace the pairing result or its
            // exception.
            try { await Adapter.DisconnectDeviceAsync(module.Native); } catch { }
        }
    }

    /// <summary>ECDH mellem appens nøgle og modulets offentlige nøgle; den
    /// fælles hemmelighed bindes til begge nonces med HMAC-SHA256.</summary>
    private static byte[] SessionKey(System.Security.Cryptography.ECDiffieHellman mine, string otherPublicKey,
        string appNonce, string moduleNonce)
    {
        using var theirs = System.Security.Cryptography.ECDiffieHellman.Create();
        // The module key must be base64 SubjectPublicKeyInfo. Anything else throws here rather
        // than as a pairing code.
        theirs.ImportSubjectPublicKeyInfo(Convert.FromBase64String(otherPublicKey), out _);
        // This is the SHA-256 hash of the raw ECDH shared secret.
        var master = mine.DeriveKeyFromHash(theirs.PublicKey, System.Security.Cryptography.HashAlgorithmName.SHA256);
        // The master key is the HMAC key. The message is label, app nonce, module nonce in that
        // order, and the module must build the same string.
        return System.Security.Cryptography.HMACSHA256.HashData(master,
            System.Text.Encoding.UTF8.GetBytes("seltabex-radar-pair|" + appNonce + "|" + moduleNonce));
    }
}
