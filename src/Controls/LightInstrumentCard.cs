/*
 * Binds one component of a named device to a LightCardView. Refresh looks the component up in the
 * LiveDataStore and pushes its state to the card, while toggle and brightness events from the card
 * go to the API, either queued when remote or sent directly. A tapped state overrides the reported
 * one for a while.
 */
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

public sealed class LightInstrumentCard : ContentView, IInstrumentCard
{
    private readonly string _deviceName;
    private readonly int _componentId;
    private readonly IApiClient _api;
    private readonly RemoteConnectionState _remote;
    private readonly LightCardView _card = new();
    private bool _isLightComponent;
    // A fresh tap is authoritative until the device reports the new state
    // or the hold expires, so a refresh landing just after the tap can't
    // snap the slider back to the old position.
    private bool? _requestedOn;
    private DateTime _requestedUtc;
    private static readonly TimeSpan RequestHoldsFor = TimeSpan.FromMinutes(6);

    public LightInstrumentCard(string deviceName, int componentId, IApiClient api, RemoteConnectionState remote, bool wide = false)
    {
        _deviceName = deviceName;
        _componentId = componentId;
        _api = api;
        _remote = remote;
        _card.IsWide = wide;
        _card.FitToHeight = true;
        _card.ShowEditButton = false;
        _card.ToggledChanged += OnToggled;
        _card.BrightnessChanged += OnBrightness;
        Content = _card;
    }

    public static string MakeRef(string deviceName, int componentId) => $"{deviceName}:{componentId}";

    public static bool TryParseRef(string reference, out string deviceName, out int componentId)
    {
        deviceName = "";
        componentId = 0;
        if (string.IsNullOrWhiteSpace(reference)) return false;
        // LastIndexOf lets the device name itself contain colons, so "a:b:2" gives device "a:b"
        // and id 2.
        int sep = reference.LastIndexOf(':');
        // Rejects a leading colon, which would leave an empty name, and a trailing one, which
        // would leave an empty id.
        if (sep <= 0 || sep == reference.Length - 1) return false;
        if (!int.TryParse(reference[(sep + 1)..], out componentId)) return false;
        deviceName = reference[..sep];
        return true;
    }

    public void Refresh(LiveDataStore store)
    {
        var device = store.ShellyDevices.FirstOrDefault(d => string.Equals(d.Name, _deviceName, StringComparison.OrdinalIgnoreCase));
        var comp = device?.Components?.FirstOrDefault(c => c.Id == _componentId);
        if (device == null || comp == null)
        {
            _card.IsReachable = false;
            return;
        }

        _isLightComponent = comp.Kind == "light";
        _card.GroupName = comp.DisplayName ?? device.DisplayName ?? device.Name;
        _card.IsReachable = true;

        // A missing output counts as off.
        bool reported = comp.Output ?? false;
        // The request wins only while it is under six minutes old and still differs from the
        // report; once the device agrees or the time runs out, it is dropped.
        if (_requestedOn is bool requested
            && DateTime.UtcNow - _requestedUtc < RequestHoldsFor
            && requested != reported)
            _card.IsOn = requested;
        else
        {
            _requestedOn = null;
            _card.IsOn = reported;
        }

        _card.IsDimmer = _isLightComponent; // switch components are on/off only
        // Brightness is left unchanged when the component reports none.
        if (comp.BrightnessPercent is { } bri)
            _card.Brightness = bri;
    }

    public bool IsDimmer => _isLightComponent;

    private void OnToggled(object? sender, bool isOn)
    {
        // Recorded before any call goes out, so a Refresh arriving meanwhile already honours it.
        _requestedOn = isOn;
        _requestedUtc = DateTime.UtcNow;
        if (_remote.IsRemote)
        {
            // Until the first successful Refresh, _isLightComponent is false, so commands go out
            // with the switch kind. The returned tasks are not awaited.
            _ = _api.QueueShellyCommandAsync(_deviceName, _componentId, _isLightComponent ? "light" : "switch", isOn, null);
            return;
        }
        if (!_isLightComponent)
            _ = _api.SetShellySwitchAsync(_deviceName, _componentId, isOn);
        else
            _ = _api.SetShellyLightAsync(_deviceName, _componentId, on: isOn, brightnessPercent: null);
    }

    private void OnBrightness(object? sender, double brightness)
    {
        if (_remote.IsRemote)
        {
            // Brightness changes always use the light kind with on/off left null, and they set no
            // pending request.
            _ = _api.QueueShellyCommandAsync(_deviceName, _componentId, "light", null, brightnessPercent: brightness);
            return;
        }
        _ = _api.SetShellyLightAsync(_deviceName, _componentId, null, brightnessPercent: brightness);
    }
}
