using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Views;

namespace Seltabex.Display.Views;

/// <summary>
/// Lookup lists for the step editor. Every method rebuilds its list from the store on each call, so
/// labels follow names set later.
/// </summary>
internal sealed record StepOptions(
    LiveDataStore Store,
    List<ShellyDevice> Shelly,
    List<AutomationScene> Scenes,
    IApiClient? Api = null)
{
    /// Channels that drive a switch/light output: an external switch feeding a bank input, or
    /// a bank's own physical keys. A channel with a sensor name reads "Name · channel".
    public List<SwitchOption> SwitchChannels()
    {
        var banks = Store.BusData?.SwitchBanks ?? [];
        // Instances reported by more than one source. Only for these does an option keep its
        // Source, so a bank seen from a single source stores null. For example, instance 0 from
        // sources 1 and 2 gives two sets of options that carry 1 and 2.
        var multiSource = banks.GroupBy(b => b.Instance)
            .Where(g => g.Select(b => b.Source).Distinct().Count() > 1)
            .Select(g => g.Key).ToHashSet();
        var list = new List<SwitchOption>();
        foreach (var bank in banks.OrderBy(b => b.Instance).ThenBy(b => b.Source))
        foreach (var ch in bank.Channels.OrderBy(c => c.Channel))
        {
            var label = Strings.Format("Flows_ChannelLabel", bank.Instance, ch.Channel);
            // The sensor name is looked up by "instance:channel", e.g. "2:5".
            var sensor = Store.FindSensorName("switch", $"{bank.Instance}:{ch.Channel}");
            if (sensor is { Length: > 0 }) label = sensor + " · " + label;
            list.Add(new SwitchOption(bank.Instance, ch.Channel,
                multiSource.Contains(bank.Instance) ? bank.Source : null, label));
        }
        return list;
    }

    /// Shelly outputs an action can drive: every switch and light component.
    public List<OutputOption> Outputs()
    {
        var list = new List<OutputOption>();
        foreach (var device in Shelly.OrderBy(d => d.DisplayName ?? d.Name))
        {
            var outputs = (device.Components ?? [])
                .Where(c => c.Kind is "switch" or "light")
                .ToList();
            foreach (var c in outputs)
            {
                var label = c.DisplayName ?? device.DisplayName ?? device.Name;
                // The 1-based number is added only to unnamed components of a device with several
                // switch/light outputs. Id 0 reads "(1)".
                if (c.DisplayName == null && outputs.Count > 1) label += $" ({c.Id + 1})";
                list.Add(new OutputOption(device.Name, c.Id, c.Kind, label));
            }
        }
        return list;
    }

    /// <summary>
    /// A null component is matched as component 0.
    /// </summary>
    public string? OutputLabel(string? device, int? component) =>
        Outputs().FirstOrDefault(o => o.Device == device && o.Component == (component ?? 0))?.Label;

    public List<(string Key, string Label)> BatteryOptions()
    {
        var all = Store.Batteries;
        return all.Select(b => (b.Key, Controls.BatteryLabel.For(Store, b, all.Count))).ToList();
    }

    public List<(string Key, string Label)> TemperatureOptions() =>
        (Store.BusData?.Temperatures ?? [])
            .OrderBy(t => t.TemperatureSource).ThenBy(t => t.Instance)
            .Select(t => (t.Key, BusDataText.TemperatureName(Store, t))).ToList();

    /// Vessels currently in range of the AIS receiver.
    public List<(string Id, string Label)> Vessels() =>
        Store.AisTargets.Where(t => t.Mmsi is > 0 and < 1_000_000_000).GroupBy(t => t.Mmsi)
            .Select(g => g.First())
            .Select(t =>
            {
                // The call sign is shown only next to a ship name. An unnamed vessel reads "MMSI
                // n" alone. Duplicate MMSIs keep the first target.
                var name = string.IsNullOrWhiteSpace(t.ShipName)
                    ? "MMSI " + t.Mmsi
                    : $"{t.ShipName.Trim()} · {t.Mmsi}" +
                      (string.IsNullOrWhiteSpace(t.CallSign) ? "" : " · " + t.CallSign.Trim());
                // The Id is the MMSI as text, the same form VesselLabel compares against.
                return (t.Mmsi.ToString(), name);
            })
            .OrderBy(v => v.Item2, StringComparer.OrdinalIgnoreCase).ToList();

    /// Display name for a stored MMSI — ship name and call sign rather than a raw ID. Falls back
    /// to "MMSI n" when the vessel isn't among the currently-loaded targets.
    public string? VesselLabel(string? mmsi) => string.IsNullOrWhiteSpace(mmsi) ? null
        : Vessels().FirstOrDefault(v => v.Id == mmsi).Label ?? "MMSI " + mmsi;

    public List<(string Instance, string Label)> TankOptions()
    {
        var tanks = Store.Tanks.OrderBy(t => t.Instance).ToList();
        // The number is 1-based and only used when there is more than one tank. Instance 0 reads
        // "Tank 1", and a lone tank reads "Tank".
        return tanks.Select(t => (t.Instance.ToString(),
            Store.FindSensorName("tank", t.Instance.ToString()) ?? (tanks.Count > 1 ? $"Tank {t.Instance + 1}" : "Tank"))).ToList();
    }

    /// <summary>
    /// The key is "source:instance". The suffix is 1-based and skipped for instance 0, so instance
    /// 1 reads " 2".
    /// </summary>
    public List<(string Key, string Label)> HumidityOptions() =>
        (Store.BusData?.Humidities ?? [])
            .OrderBy(h => h.HumiditySource).ThenBy(h => h.Instance)
            .Select(h => ($"{h.HumiditySource}:{h.Instance}",
                BusDataText.Code("HumiditySource", h.HumiditySource)
                + (h.Instance > 0 ? $" {h.Instance + 1}" : "")))
            .ToList();

    /// <summary>
    /// A missing key yields the default tuple, whose Label is null. BatteryLabel then returns null,
    /// while TemperatureLabel falls back to the raw key.
    /// </summary>
    public string? BatteryLabel(string? key) => BatteryOptions().FirstOrDefault(o => o.Key == key).Label;
    public string? TemperatureLabel(string? key) => TemperatureOptions().FirstOrDefault(o => o.Key == key).Label ?? key;

    /// The channel name an automation refers to, resolved by bank and channel so the label stays
    /// right when a name is set after the rule was saved.
    public string? SwitchLabel(int? bank, int? channel) =>
        SwitchChannels().FirstOrDefault(o => o.Bank == bank && o.Channel == channel)?.Label
        ?? (bank is { } b && channel is { } c ? Strings.Format("Flows_ChannelLabel", b, c) : null);

    /// An input channel — an external switch on a bank, or a bank's own physical keys.
    /// Source is the bank's source; null when the bank has one source.
    public sealed record SwitchOption(int Bank, int Channel, int? Source, string Label);
    public sealed record OutputOption(string Device, int Component, string Kind, string Label);
}
