// Stand-in: a new Seltabex box's Bluetooth side (the box, not Plugin.BLE) — played through the Plugin.BLE stand-in,
// written from the app's calls (SeltabexBleClient, SeltabexBleSession). Not the box's firmware.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Plugin.BLE.Abstractions;

namespace Plugin.BLE.Headless;

/// <summary>
/// The box's side of the Bluetooth setup protocol: it advertises, answers hello/open/auth/status/scan/connect/activate,
/// and reports the Wi-Fi steps. Activation is refused, as the real licence server refuses it here.
/// </summary>
public sealed class FakeSeltabexBox
{
    public static readonly Guid Service = Guid.Parse("6a1f0001-7c3e-4d5b-9a2e-a71000000001");
    static readonly Guid RxId = Guid.Parse("6a1f0002-7c3e-4d5b-9a2e-a71000000001");
    static readonly Guid TxId = Guid.Parse("6a1f0003-7c3e-4d5b-9a2e-a71000000001");

    public FakeDevice Device { get; }
    /// <summary>The sticker code: 12 letters and digits, lower case.</summary>
    public string Code { get; }
    /// <summary>As the sticker prints it, "abcd-2345-efgh"; also the hotspot's Wi-Fi password.</summary>
    public string StickerCode => $"{Code[..4]}-{Code[4..8]}-{Code[8..]}";
    /// <summary>The text of the sticker's QR code: the box's hotspot.</summary>
    public string HotspotQr => $"WIFI:T:WPA;S:{Name};P:{StickerCode};;";
    /// <summary>Without a code the box meets the app with ECDH ("open"); with one it wants "auth".</summary>
    public bool RequireCode { get; set; }
    public string WifiMode { get; private set; } = "ap";
    public string? WifiSsid { get; private set; }
    /// <summary>The password of the harbour's network "Havnen", the one its Wi-Fi scan finds first.</summary>
    public string WifiPassword { get; set; } = "havnen123";
    public List<string> Ops { get; } = [];

    readonly FakeCharacteristic _tx;
    readonly Func<byte[], string?> _in = Protocol.NewReassembler();
    readonly string _nonce = Protocol.Call<string>("NewNonce");
    byte[]? _session;

    /// <summary>A box named after its sticker code, as boxes are made.</summary>
    public FakeSeltabexBox(string code, byte flags = 0, int rssi = -55)
    {
        Code = new string(code.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        if (Code.Length != 12) throw new ArgumentException("A sticker code has 12 letters and digits.", nameof(code));
        var name = "SELTABEX-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("seltabex-hotspot|" + Code)), 0, 2);
        Device = new FakeDevice(name, rssi,
            new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, [0xFF, 0xFF, (byte)'S', (byte)'X', 1, flags]),
            new AdvertisementRecord(AdvertisementRecordType.CompleteLocalName, Encoding.UTF8.GetBytes(name)));
        var service = Device.AddService(Service);
        var rx = service.AddCharacteristic(RxId, CharacteristicPropertyType.Write);
        _tx = service.AddCharacteristic(TxId, CharacteristicPropertyType.Notify);
        rx.Written += chunk => { if (_in(chunk) is { } text) Handle(JsonNode.Parse(text)!.AsObject()); };
    }

    public string Name => Device.Name;

    void Send(JsonObject message)
    {
        foreach (var chunk in Protocol.Call<IEnumerable<byte[]>>("Split", message.ToJsonString(), 20)) _tx.Notify(chunk);
    }

    string Seal(string plain) => Protocol.Call<string>("Encrypt", _session!, plain);
    string? Open(string sealedText) => Protocol.Call<string?>("Decrypt", _session!, sealedText);

    void Handle(JsonObject m)
    {
        var op = m["op"]!.GetValue<string>();
        var id = m["id"]!.GetValue<int>();
        lock (Ops) Ops.Add(op);
        switch (op)
        {
            case "hello":
                Send(new() { ["id"] = id, ["nonce"] = _nonce, ["version"] = "1.0" });
                break;
            case "open":
                if (RequireCode) { Send(new() { ["id"] = id, ["ok"] = false }); break; }
                var (mine, pub) = Protocol.Call<(ECDiffieHellman, string)>("NewKeyPair");
                _session = Protocol.Call<byte[]>("OpenSessionKey", mine, m["appPublic"]!.GetValue<string>(), _nonce, m["appNonce"]!.GetValue<string>());
                Send(new() { ["id"] = id, ["ok"] = true, ["boxPublic"] = pub });
                break;
            case "auth":
                var key = Protocol.Call<byte[]>("KeyFromCode", Code);
                var appNonce = m["appNonce"]!.GetValue<string>();
                if (!Protocol.Call<bool>("ProofEquals", m["proof"]!.GetValue<string>(), Protocol.Call<string>("ClientProof", key, _nonce, appNonce)))
                { Send(new() { ["id"] = id, ["ok"] = false, ["error"] = "wrongCode" }); break; }
                _session = Protocol.Call<byte[]>("SessionKey", key, _nonce, appNonce);
                Send(new() { ["id"] = id, ["ok"] = true, ["proof"] = Protocol.Call<string>("BoxProof", key, _nonce, appNonce) });
                break;
            case "status":
                Send(new()
                {
                    ["id"] = id, ["activated"] = false,
                    ["wifi"] = new JsonObject { ["mode"] = WifiMode, ["ssid"] = WifiSsid, ["ip"] = WifiMode == "client" ? "127.0.0.1" : null, ["cloud"] = WifiMode == "client" },
                    ["cellular"] = new JsonObject { ["modem"] = false },
                    ["hotspot"] = new JsonObject { ["ssid"] = Name, ["password"] = Seal(StickerCode) },
                });
                break;
            case "scan":
                Send(new() { ["id"] = id, ["networks"] = new JsonArray(
                    new JsonObject { ["ssid"] = "Havnen", ["signal"] = 80, ["secured"] = true, ["band"] = "2.4" },
                    new JsonObject { ["ssid"] = "Klubhuset-5G", ["signal"] = 90, ["secured"] = true, ["band"] = "5" }) });
                break;
            case "connect":
                var ssid = m["ssid"]!.GetValue<string>();
                var password = Open(m["password"]!.GetValue<string>());
                Send(new() { ["id"] = id, ["ok"] = true });
                Send(new() { ["ev"] = "wifi", ["id"] = id, ["step"] = "associated" });
                if (password == WifiPassword) { WifiMode = "client"; WifiSsid = ssid; Send(new() { ["ev"] = "wifi", ["id"] = id, ["step"] = "done" }); }
                else Send(new() { ["ev"] = "wifi", ["id"] = id, ["step"] = "failed", ["code"] = "wrongPassword" });
                break;
            case "activate":
                // The login arrives sealed; the licence server refuses it (not activated), as always here.
                var login = Open(m["login"]!.GetValue<string>());
                Send(new() { ["id"] = id, ["ok"] = true, ["result"] = new JsonObject
                {
                    ["success"] = false, ["code"] = "notActivated",
                    ["message"] = login is null ? "Forseglingen kunne ikke åbnes." : "Licensen blev ikke aktiveret.",
                } });
                break;
        }
    }

    /// <summary>
    /// The protocol both ends speak is the app's <c>Seltabex.Shared.SeltabexBleProtocol</c> (src/Shared), which box and
    /// app share. This project cannot reference the app (the app references it), so the box binds to that class by
    /// name: one copy of the protocol, in the app.
    /// </summary>
    static class Protocol
    {
        static readonly Type Shared = Type.GetType("Seltabex.Shared.SeltabexBleProtocol, Seltabex.Display", throwOnError: true)!;

        public static T Call<T>(string method, params object[] args)
        {
            try { return (T)Shared.GetMethod(method)!.Invoke(null, args)!; }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
        }

        /// <summary>A reassembler of the app's chunks: each chunk in, a whole message out when one is complete.</summary>
        public static Func<byte[], string?> NewReassembler()
        {
            var type = Shared.GetNestedType("Reassembler")!;
            var joiner = Activator.CreateInstance(type)!;
            var add = type.GetMethod("Add")!;
            return chunk => (string?)add.Invoke(joiner, [chunk]);
        }
    }
}
