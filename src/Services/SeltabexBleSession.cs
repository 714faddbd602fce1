/*
 * Runs one session with a box over two BLE characteristics. Requests get an id, are split into
 * chunks and written to _rx, and replies arrive as notifications on _tx, where they are
 * reassembled, parsed and matched by id to the task waiting for them. StartAsync has to run before
 * any request, because replies only arrive once notifications are on. HelloAsync fetches the box
 * nonce, and AuthenticateAsync (shared code) or OpenAsync (key pair) then derives the session key
 * that ConnectWifiAsync, ActivateAsync and Unseal need.
 */
using System.IO;
using System.Text.Json.Nodes;
using Seltabex.Display.Models;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Seltabex.Shared;

namespace Seltabex.Display.Services;

/// <summary>
/// A live, authenticated conversation with a box: one connection, a handful of request/reply
/// commands with ids, and a stream of Wi-Fi step events. One of these per connected box.
/// </summary>
public sealed class SeltabexBleSession : IAsyncDisposable
{
    private readonly IAdapter _adapter;
    private readonly DiscoveredSeltabex _box;
    private readonly ICharacteristic _rx, _tx;
    /// <summary>
    /// Maximum size of each piece handed to SeltabexBleProtocol.Split.
    /// </summary>
    private readonly int _chunk;

    private readonly SeltabexBleProtocol.Reassembler _incoming = new();
    /// <summary>
    /// Concurrent because OnValue completes entries from the BLE callback while requests add them.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> _pending = new();
    /// <summary>
    /// Incremented before use, so the first id is 1 and the 0 that OnValue uses for a missing id
    /// never matches a request.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Null until AuthenticateAsync or OpenAsync succeeds.
    /// </summary>
    private byte[]? _sessionKey;
    /// <summary>
    /// Writes one request at a time so the chunks of two requests never interleave.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>The last signal-strength reading for the connected box, in dBm.
    /// Negative; closer to zero is stronger.</summary>
    public async Task<int?> ReadRssiAsync()
    {
        // UpdateRssiAsync refreshes the cached value and returns whether it succeeded.
        try
        {
            if (!await _box.Native.UpdateRssiAsync()) return null;
            var rssi = _box.Native.Rssi;
            // Only readings strictly between -127 and 0 count, so 0 or -127 gives null.
            return rssi < 0 && rssi > -127 ? rssi : null;
        }
        catch { return null; }
    }


    public string? BoxNonce { get; private set; }
    public string? Version { get; private set; }

    internal SeltabexBleSession(IAdapter adapter, DiscoveredSeltabex box, ICharacteristic rx, ICharacteristic tx, int chunk)
    {
        _adapter = adapter;
        _box = box;
        _rx = rx;
        _tx = tx;
        _chunk = chunk;
    }

    internal async Task StartAsync()
    {
        // The handler is attached before updates start, so notifications that arrive straight away
        // are still handled.
        _tx.ValueUpdated += OnValue;
        await _tx.StartUpdatesAsync();
    }

    private void OnValue(object? sender, CharacteristicUpdatedEventArgs e)
    {
        // Add returns null until a whole message has been collected.
        var text = _incoming.Add(e.Characteristic.Value ?? System.Array.Empty<byte>());
        if (text is null) return;
        JsonNode? message;
        // A message that fails to parse is dropped, and its request then runs into its timeout.
        try { message = JsonNode.Parse(text); } catch { return; }
        if (message is null) return;

        var id = message["id"]?.GetValue<int>() ?? 0;
        if (message["ev"]?.GetValue<string>() == "wifi")
        {
            // Step events reach the callback only when their id matches the connect request, and
            // they never complete that request.
            if (id == _stepId) _onStep?.Invoke(new SeltabexWifiStep(message["step"]?.GetValue<string>() ?? "", message["code"]?.GetValue<string>()));
            return;
        }
        // TryRemove completes each request at most once and ignores ids nobody is waiting for.
        if (_pending.TryRemove(id, out var tcs)) tcs.TrySetResult(message);
    }

    private async Task<JsonNode> RequestAsync(JsonObject request, TimeSpan timeout)
    {
        var id = Interlocked.Increment(ref _nextId);
        request["id"] = id;
        // Continuations run asynchronously so the awaiting code does not run inside OnValue on the
        // BLE callback.
        var tcs = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a reply that comes back quickly is still matched.
        _pending[id] = tcs;

        await _writeGate.WaitAsync();
        try
        {
            foreach (var chunk in SeltabexBleProtocol.Split(request.ToJsonString(), _chunk))
            {
                var status = await _rx.WriteAsync(chunk);
                // A non-zero write status throws IOException, and the remaining chunks are not
                // sent.
                if (status != 0) throw new System.IO.IOException("Boksen tog ikke imod beskeden.");
            }
        }
        finally { _writeGate.Release(); }

        var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeout));
        // Removed after either outcome, so a reply that arrives after the timeout is ignored.
        _pending.TryRemove(id, out _);
        if (completed != tcs.Task) throw new TimeoutException("Boksen svarede ikke.");
        return tcs.Task.Result;
    }

    public async Task HelloAsync()
    {
        var reply = await RequestAsync(new JsonObject { ["op"] = "hello" }, TimeSpan.FromSeconds(10));
        BoxNonce = reply["nonce"]?.GetValue<string>();
        Version = reply["version"]?.GetValue<string>();
    }

    public async Task<(bool ok, string? error)> AuthenticateAsync(string code)
    {
        // Fetches the box nonce first if no hello has happened yet.
        if (BoxNonce is null) await HelloAsync();
        var key = SeltabexBleProtocol.KeyFromCode(code);
        var appNonce = SeltabexBleProtocol.NewNonce();
        var reply = await RequestAsync(new JsonObject
        {
            ["op"] = "auth",
            ["appNonce"] = appNonce,
            ["proof"] = SeltabexBleProtocol.ClientProof(key, BoxNonce!, appNonce),
        }, TimeSpan.FromSeconds(10));

        // When the box refuses, the box's own error text is passed back.
        if (reply["ok"]?.GetValue<bool>() != true) return (false, reply["error"]?.GetValue<string>());

        // Verify the box knows the code too: the proof it sent must be exactly right.
        var expected = SeltabexBleProtocol.BoxProof(key, BoxNonce!, appNonce);
        // A missing proof is compared as an empty string and fails.
        if (!SeltabexBleProtocol.ProofEquals(reply["proof"]?.GetValue<string>() ?? "", expected))
            return (false, "notGenuine");

        // The session key is set only after both sides have proved they know the code.
        _sessionKey = SeltabexBleProtocol.SessionKey(key, BoxNonce!, appNonce);
        return (true, null);
    }

    /// <summary>Meet the box with our own key pair, so that Wi-Fi passwords can be sealed end to end.</summary>
    public async Task<bool> OpenAsync()
    {
        if (BoxNonce is null) await HelloAsync();
        var (mine, publicPart) = SeltabexBleProtocol.NewKeyPair();
        // The private key is disposed when this block ends, after the session key has been derived
        // from it.
        using (mine)
        {
            var appNonce = SeltabexBleProtocol.NewNonce();
            var reply = await RequestAsync(new JsonObject
            {
                ["op"] = "open",
                ["appPublic"] = publicPart,
                ["appNonce"] = appNonce,
            }, TimeSpan.FromSeconds(10));
            if (reply["ok"]?.GetValue<bool>() != true) return false;
            var boxPublic = reply["boxPublic"]?.GetValue<string>();
            // Without the box's public part no key can be derived, so the session stays without
            // one.
            if (boxPublic is null) return false;
            _sessionKey = SeltabexBleProtocol.OpenSessionKey(mine, boxPublic, BoxNonce!, appNonce);
            return true;
        }
    }

    public async Task<JsonNode> StatusAsync()
        => await RequestAsync(new JsonObject { ["op"] = "status" }, TimeSpan.FromSeconds(30));

    public async Task<IReadOnlyList<WifiNetwork>> ScanWifiAsync()
    {
        var reply = await RequestAsync(new JsonObject { ["op"] = "scan" }, TimeSpan.FromSeconds(45));
        // A reply without networks gives an empty list.
        var list = reply["networks"]?.AsArray() ?? new JsonArray();
        // Missing fields default to unsecured false becoming secured true and band "2.4", and
        // entries without an SSID are dropped.
        return list
            .Select(n => new WifiNetwork
            {
                Ssid = n?["ssid"]?.GetValue<string>() ?? "",
                SignalPercent = n?["signal"]?.GetValue<int>() ?? 0,
                Secured = n?["secured"]?.GetValue<bool>() ?? true,
                Band = n?["band"]?.GetValue<string>() ?? "2.4",
            })
            .Where(n => n.Ssid.Length > 0).ToList();
    }

    /// <summary>Sends the chosen network and password and stays until the box reports the final outcome.</summary>
    public async Task<string?> ConnectWifiAsync(string ssid, string password, Action<SeltabexWifiStep> onStep)
    {
        // Returns an error code instead of throwing, in the same way as the box's own errors.
        if (_sessionKey is null) return "notAuthenticated";

        var request = new JsonObject
        {
            ["op"] = "connect",
            ["ssid"] = ssid,
            ["password"] = SeltabexBleProtocol.Encrypt(_sessionKey, password),
        };
        // Relies on RequestAsync taking _nextId + 1 as its id, so when _nextId is 4 the steps
        // tagged 5 are forwarded.
        _stepId = _nextId + 1;                 // the id this request will get
        _onStep = onStep;
        var reply = await RequestAsync(request, TimeSpan.FromSeconds(20));
        // Null means success; otherwise it returns the box's error, or "failed" when the box gives
        // none.
        return reply["ok"]?.GetValue<bool>() == true ? null : reply["error"]?.GetValue<string>() ?? "failed";
    }

    /// <summary>Decrypts a sealed value with the session key.</summary>
    public string? Unseal(string sealedText)
        => sealedText is null || _sessionKey is null ? null
            : SeltabexBleProtocol.Decrypt(_sessionKey, sealedText);

    public async Task<ActivateLicenseResult?> ActivateAsync(string email, string password, string phone, string code, string licenseKey)
    {
        // Sealed like every other personal thing that crosses the air (the Wi-Fi password):
        // the e-mail, the password and the phone number go out encrypted,
        // so a phone in the same saloon cannot read them off the radio.
        if (_sessionKey is null) return null;
        // The whole login object is serialized and encrypted as one string, and the language comes
        // from the current UI culture, such as "en-GB".
        var login = new JsonObject
        {
            ["email"] = email,
            ["password"] = password,
            ["phone"] = phone,
            ["code"] = code,
            ["licenseKey"] = licenseKey,
            ["language"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
        };
        var reply = await RequestAsync(new JsonObject
        {
            ["op"] = "activate",
            ["login"] = SeltabexBleProtocol.Encrypt(_sessionKey, login.ToJsonString()),
        }, TimeSpan.FromSeconds(100));
        // Returns null unless ok is true and result is an object; the Web defaults match camelCase
        // property names without regard to case.
        return reply["ok"]?.GetValue<bool>() == true && reply["result"] is JsonObject result
            ? System.Text.Json.JsonSerializer.Deserialize<ActivateLicenseResult>(result, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
            : null;
    }

    /// <summary>
    /// Set by ConnectWifiAsync and read by OnValue to route Wi-Fi step events.
    /// </summary>
    private int _stepId;
    private Action<SeltabexWifiStep>? _onStep;

    public async ValueTask DisposeAsync()
    {
        // The handler is detached first, and failures while stopping updates or disconnecting are
        // ignored so that both steps are always attempted.
        _tx.ValueUpdated -= OnValue;
        try { await _tx.StopUpdatesAsync(); } catch { }
        try { await _adapter.DisconnectDeviceAsync(_box.Native); } catch { }
    }
}
