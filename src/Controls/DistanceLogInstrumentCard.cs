using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

/// <summary>
/// Log/trip odometer. The log total is the hero in whole nautical miles,
/// with the trip log beneath it; without a total, the trip log is a row.
/// </summary>
public sealed class DistanceLogInstrumentCard : BusDataInstrumentCard
{
    public DistanceLogInstrumentCard() : base("InstrumentCard_DistanceLog") { }

    protected override BusCardContent? Build(LiveDataStore store)
    {
        BusDistanceLog? log = store.BusData?.DistanceLog;
        if (log is null)
        {
            return null;
        }

        string unit = Strings.Get("Bus_NmUnit");
        // The total is shown in whole miles with group separators, e.g. 12345.6 renders as
        // "12,346" under en-US.
        BusCardHero? hero = log.TotalNm is { } total
            ? new BusCardHero(Strings.Get("Bus_LogTotal"), total.ToString("#,##0", CultureInfo.CurrentCulture), unit, null, 34)
            : null;

        List<BusCardRow> rows = new();
        if (log.TripNm is { } trip)
        {
            rows.Add(new BusCardRow(Strings.Get("Bus_LogTrip"), NavigationText.Nm(trip)));
        }

        // With a hero, the trip moves into its subtitle and the rows are dropped so it is not
        // shown twice.
        if (hero is not null)
        {
            return new BusCardContent(
                hero with { Sub = log.TripNm is { } t ? $"{Strings.Get("Bus_LogTrip")}: {NavigationText.Nm(t)}" : null },
                Array.Empty<BusCardRow>());
        }

        // Neither a total nor a trip means no card content at all.
        return rows.Count == 0 ? null : new BusCardContent(null, rows);
    }
}
