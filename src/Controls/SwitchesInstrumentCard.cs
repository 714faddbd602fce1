/*
 * Lists each switch bank channel and each lighting zone as a row, with a summary of how many are
 * on. Channel rows are checked against the alarm settings' switch rules and the store's active
 * alarms. A matching rule supplies a fallback name and a bell marker, and a firing alarm forces
 * the error accent whatever the state. HasContent is the gate: without banks or zones, Build
 * returns null.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

/// <summary>
/// Digital switch banks (1=On) and lighting zones with intensity.
/// </summary>
public sealed class SwitchesInstrumentCard : BusDataInstrumentCard
{
    public SwitchesInstrumentCard() : base("InstrumentCard_Switches") { }

    protected override BusCardContent? Build(LiveDataStore store)
    {
        var bus = store.BusData;
        if (bus is null || !HasContent(bus)) return null;
        // Missing alarm settings act as an empty rule list, so no channel matches a rule and no
        // bell is shown.
        var rules    = store.AlarmSettings?.SwitchInputs ?? new List<SwitchInputRule>();
        var aktive   = store.ActiveAlarms.Select(a => a.Key).ToHashSet();
        // Flattens the banks into one entry per channel and keeps the bank instance and source for
        // rule matching.
        var rows     = bus.SwitchBanks
            .SelectMany(b => b.Channels.Select(c => (b.Instance, b.Source, c)))
            .Select(x =>
            {
                // The first enabled rule for this bank and channel wins; a rule with no source
                // matches any source.
                var regel = rules.FirstOrDefault(r => r.Enabled
                    && r.BankInstance == x.Instance && r.Channel == x.c.Channel
                    && (r.Source is null || r.Source == x.Source));
                // Navn: iPad-namnet från sensorkatalogen → egna namnet → Bank/Channel.
                var namn = store.FindSensorName("switch", $"{x.Instance}:{x.c.Channel}") is { Length: > 0 } katalog
                    ? katalog
                    : (regel?.Name is { Length: > 0 } egen ? regel.Name
                       : Strings.Format("Bus_SwitchChannel", x.Instance, x.c.Channel));
                if (regel is not null) namn += " 🔔";   // bevakas av larm
                // An active alarm keyed "switch:" plus the rule id overrides the state colour.
                // Otherwise state 1 is good, state 2 is an error, and any other state is muted.
                var accent = regel is not null && aktive.Contains("switch:" + regel.Id)
                    ? BusCardAccent.Error
                    : x.c.State switch { 1 => BusCardAccent.Good, 2 => BusCardAccent.Error, _ => BusCardAccent.Muted };
                return new BusCardRow(namn, BusDataText.Code("SwitchState", x.c.State), accent);
            })
            .ToList();

        // Lighting zones toggle and report a level.
        foreach (var zone in bus.LightingZones)
        {
            // Zone indexes are shown one-based, so index 0 becomes zone 1.
            var name   = zone.Name ?? Strings.Format("Bus_LightingZoneN", zone.Index + 1);
            // An unknown enabled state shows "--". An enabled zone shows its intensity capped at
            // 100, so 140 becomes "100 %", or the on text when intensity is missing or zero.
            var value  = zone.Enabled is null ? "--"
                : zone.Enabled == true
                    ? (zone.Intensity is { } i and > 0 ? $"{Math.Min(i, 100)} %" : BusDataText.Code("SwitchState", 1))
                    : BusDataText.Code("SwitchState", 0);
            // Off zones and zones with an unknown state both use the blue accent.
            rows.Add(new BusCardRow(name, value, zone.Enabled == true ? BusCardAccent.Good : BusCardAccent.Blue));
        }

        // Counts the on items of both kinds. For example, two channels in state 1 plus one enabled
        // zone, out of eight items in total, gives 3 of 8.
        var onCount = bus.SwitchBanks.Sum(b => b.Channels.Count(c => c.State == 1))
                    + bus.LightingZones.Count(z => z.Enabled == true);
        var totalCount = bus.SwitchBanks.Sum(b => b.Channels.Count) + bus.LightingZones.Count;
        return new BusCardContent(null, rows, Strings.Format("Bus_SwitchesOn", onCount, totalCount), true);
    }

    public static bool HasContent(BusDataSnapshot bus) =>
        bus.SwitchBanks.Count > 0 || bus.LightingZones.Count > 0;
}
