/*
 * Turns the latest bus snapshot into a flat list of caption/value rows for MOB, GNSS, clock,
 * plotter and AIS data. Each block is added only when its source data is present, always in the
 * same order, and each row picks its accent from its own status codes. When no block yields a row,
 * Build returns null instead of an empty card.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

/// <summary>
/// MOB, GNSS, time, plotter and AIS blocks.
/// Empty blocks simply don't appear.
/// </summary>
public sealed class BusInfoInstrumentCard : BusDataInstrumentCard
{
    public BusInfoInstrumentCard() : base("InstrumentCard_BusInfo") { }

    protected override BusCardContent? Build(LiveDataStore store)
    {
        if (store.BusData is not { } bus) return null;
        var rows = new List<BusCardRow>();

        if (bus.Mob is { } mob)
        {
            // Status codes 0 and 1 give the row the error accent; a low-battery flag only adds
            // text and never changes the accent.
            rows.Add(new BusCardRow(Strings.Format("Bus_MobEmitter", mob.EmitterId),
                BusDataText.Join(BusDataText.Code("MobStatus", mob.Status),
                                 mob.BatteryLow == true ? Strings.Get("Bus_BatteryLow") : null),
                mob.Status is 0 or 1
                    ? BusCardAccent.Error : BusCardAccent.Blue));
        }

        if (bus.Gnss is { } gnss)
        {
            // Join receives null for each missing piece. Satellites appear only when both the used
            // and in-view counts exist, and fix modes 0 or 1 give the row the warning accent.
            rows.Add(new BusCardRow(Strings.Get("Bus_Gps"),
                BusDataText.Join(
                    gnss.FixMode is not null ? BusDataText.Code("GnssMode", gnss.FixMode) : null,
                    gnss.SatellitesUsed is { } used && gnss.SatellitesInView is { } seen
                        ? Strings.Format("Bus_Satellites", used, seen) : null,
                    gnss.Hdop is { } hd ? $"HDOP {hd:0.0}" : null),
                gnss.FixMode is 0 or 1
                    ? BusCardAccent.Warning : BusCardAccent.None));
            // The best signal strength gets its own row, rounded to whole decibels, so 41.6
            // becomes "42 dB".
            if (gnss.BestSnrDb is { } db)
                rows.Add(new BusCardRow(Strings.Get("Bus_BestSignal"), $"{db:0} dB"));
        }

        // The clock block needs a system time; a time block without one is skipped entirely,
        // including its difference row.
        if (bus.Time is { SystemTimeUtc: { } t } timeBlock)
        {
            // Builds the offset label from hours and, only when the offset is not whole hours,
            // minutes: 120 gives UTC+2, -90 gives UTC-1:30, and -30 gives UTC-0:30 because the
            // sign is taken before Math.Abs.
            var offset = timeBlock.LocalOffsetMinutes is { } o
                ? $"UTC{(o >= 0 ? "+" : "-")}{Math.Abs(o) / 60}{(o % 60 != 0 ? $":{Math.Abs(o) % 60:00}" : "")}"
                : null;
            rows.Add(new BusCardRow(Strings.Get("Bus_Clock"),
                BusDataText.Join(t.ToLocalTime().ToString("HH:mm:ss"),
                                 timeBlock.TimeSource is not null ? BusDataText.Code("TimeSource", timeBlock.TimeSource) : null,
                                 offset)));
            // A drift row appears only at five seconds or more in either direction and is always
            // signed, so 7 shows as +7 and -12 as -12.
            if (timeBlock.DifferenceSeconds is { } dt && Math.Abs(dt) >= 5)
                rows.Add(new BusCardRow(Strings.Get("Bus_ClockDifference"),
                    Strings.Format("Bus_Seconds", dt.ToString("+0;-0")), BusCardAccent.Warning));
        }

        if (bus.PlotterWaypointCount > 0)
            rows.Add(new BusCardRow(Strings.Get("Bus_PlotterWaypoints"), bus.PlotterWaypointCount.ToString()));
        // At most five routes are listed. An unnamed route falls back to its id, and the point
        // count prefers the reported count over the number of points held.
        foreach (var route in bus.PlotterRoutes.Take(5))
            rows.Add(new BusCardRow(route.Name ?? Strings.Format("Bus_PlotterRouteN", route.RouteId),
                Strings.Format("Bus_PlotterRoutePoints", route.WaypointCount ?? route.Points.Count)));

        if (bus.AisAtoNCount > 0)
            rows.Add(new BusCardRow(Strings.Get("Bus_AisAtoNs"), bus.AisAtoNCount.ToString()));
        // Only the first two safety messages are shown, each captioned with its local receive time
        // and given the warning accent.
        foreach (var message in bus.AisSafetyMessages.Take(2))
            rows.Add(new BusCardRow(Strings.Format("Bus_AisMessage", message.ReceivedUtc.ToLocalTime().ToString("HH:mm")),
                message.Text, BusCardAccent.Warning));

        return rows.Count == 0 ? null : new BusCardContent(null, rows);
    }
}
