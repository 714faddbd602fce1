// Stand-in: a Shelly Gen2 relay in Bluetooth pairing mode (its RPC service over GATT; the relay, not Plugin.BLE) —
// played through the Plugin.BLE stand-in, written from the calls ShellyBleProvisioner (src/) makes. Not Shelly's firmware.
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Plugin.BLE.Abstractions;

namespace Plugin.BLE.Headless;

/// <summary>
/// A relay that advertises its name and Shelly's maker id, and answers RPC frames: the app writes the frame's length
/// (4 bytes, big endian) on the tx control channel and the JSON on the data channel; the relay then gives the reply's
/// length on a read of the rx control channel and the reply on reads of the data channel. It answers Sys.SetConfig
/// (its name), WiFi.SetConfig (the network to join), WiFi.GetStatus ("connecting" once after a new network, then
/// "got ip") and Shelly.Reboot. It knows no real network, so any network it is given lets it on. Once on Wi-Fi it
/// leaves pairing mode: it stops advertising when the app lets go of it.
/// </summary>
public sealed class FakeShelly
{
    static readonly Guid RpcService = Guid.Parse("5f6d4f53-5f52-5043-5f53-56435f49445f");
    static readonly Guid RpcData = Guid.Parse("5f6d4f53-5f52-5043-5f64-6174615f5f5f");
    static readonly Guid RpcTxControl = Guid.Parse("5f6d4f53-5f52-5043-5f74-785f63746c5f");
    static readonly Guid RpcRxControl = Guid.Parse("5f6d4f53-5f52-5043-5f72-785f63746c5f");

    public FakeDevice Device { get; }
    public string Name => Device.Name;
    /// <summary>The name the app gave it (Sys.SetConfig).</summary>
    public string? GivenName { get; private set; }
    public string? Ssid { get; private set; }
    public string? Password { get; private set; }
    /// <summary>As WiFi.GetStatus says it: "disconnected", "connecting", "got ip".</summary>
    public string WifiStatus { get; private set; } = "disconnected";
    public List<string> Calls { get; } = [];

    readonly object _gate = new();
    readonly List<byte> _request = [];
    int _expected;
    byte[] _reply = [];
    int _replied;

    public FakeShelly(string name, int rssi = -50)
    {
        Device = new FakeDevice(name, rssi, new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, [0xA9, 0x0B, 1]));
        var service = Device.AddService(RpcService);
        var data = service.AddCharacteristic(RpcData, CharacteristicPropertyType.Read | CharacteristicPropertyType.Write);
        var tx = service.AddCharacteristic(RpcTxControl, CharacteristicPropertyType.Write);
        var rx = service.AddCharacteristic(RpcRxControl, CharacteristicPropertyType.Read | CharacteristicPropertyType.Notify);
        tx.Written += length => { lock (_gate) { _expected = (int)BinaryPrimitives.ReadUInt32BigEndian(length); _request.Clear(); _reply = []; _replied = 0; } };
        data.Written += chunk =>
        {
            lock (_gate)
            {
                _request.AddRange(chunk);
                if (_request.Count >= _expected && _expected > 0)
                    _reply = JsonNode.Parse(_request.GetRange(0, _expected).ToArray()) is JsonObject frame ? Answer(frame) : [];
            }
        };
        rx.OnRead = () => { var n = new byte[4]; lock (_gate) BinaryPrimitives.WriteUInt32BigEndian(n, (uint)_reply.Length); return n; };
        data.OnRead = () =>
        {
            lock (_gate)
            {
                var n = Math.Min(Device.Mtu - 3, _reply.Length - _replied);
                var chunk = _reply.AsSpan(_replied, n).ToArray();
                _replied += n;
                return chunk;
            }
        };
        Device.ConnectionChanged += on => { if (!on && WifiStatus == "got ip") FakeRadio.Remove(Device); };
    }

    byte[] Answer(JsonObject frame)
    {
        var method = frame["method"]?.GetValue<string>() ?? "";
        var p = frame["params"] as JsonObject;   // the arguments (Shelly RPC: id, src, method, params)
        lock (Calls) Calls.Add(method);
        JsonNode? result = null;
        switch (method)
        {
            case "Sys.SetConfig":
                GivenName = p?["config"]?["device"]?["name"]?.GetValue<string>() ?? GivenName;
                result = new JsonObject { ["restart_required"] = false };
                break;
            case "WiFi.SetConfig":
                var sta = p?["config"]?["sta"];
                Ssid = sta?["ssid"]?.GetValue<string>();
                Password = sta?["pass"]?.GetValue<string>();
                WifiStatus = string.IsNullOrEmpty(Ssid) || sta?["enable"]?.GetValue<bool>() == false ? "disconnected" : "connecting";
                result = new JsonObject { ["restart_required"] = false };
                break;
            case "WiFi.GetStatus":
                result = new JsonObject
                {
                    ["sta_ip"] = WifiStatus == "got ip" ? "192.168.8.60" : null,
                    ["status"] = WifiStatus,
                    ["ssid"] = WifiStatus == "got ip" ? Ssid : null,
                    ["rssi"] = WifiStatus == "got ip" ? -58 : 0,
                };
                if (WifiStatus == "connecting") WifiStatus = "got ip";   // on the network by the next question
                break;
            case "Shelly.Reboot":
                break;
            default:
                return Reply(frame, "error", new JsonObject { ["code"] = 404, ["message"] = "No handler for " + method });
        }
        return Reply(frame, "result", result);
    }

    byte[] Reply(JsonObject frame, string kind, JsonNode? body) => System.Text.Encoding.UTF8.GetBytes(new JsonObject
    {
        ["id"] = frame["id"]?.DeepClone(), ["src"] = Name.ToLowerInvariant(), ["dst"] = frame["src"]?.DeepClone(), [kind] = body,
    }.ToJsonString());
}
