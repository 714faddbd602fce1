/*
 * Builds the drive card from the bus snapshot's transmissions, trip fuel records and trim tabs,
 * returning null when none of the three is present. Build feeds the gear visual with gears sorted
 * by instance and with the trim percentages. It then adds one row per transmission, one per trip
 * fuel record and one for trim tabs, naming engines through the local Engine helper. The first
 * transmission becomes the gear hero; its row is removed only when it is the sole transmission.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Drive state from transmission parameters, trip fuel and trim tab
/// position. Hero is the gear of the first transmission reporting.
/// </summary>
public sealed class DriveInstrumentCard : BusDataInstrumentCard
{
    private readonly GearTrimVisual _gear = new();

    public DriveInstrumentCard() : base("InstrumentCard_Drive") { }

    protected override IDrawable Visual => _gear;

    protected override double VisualAspect => 1.4;

    protected override BusCardContent? Build(LiveDataStore store)
    {
        BusDataSnapshot? bus = store.BusData;
        if (bus is null || (bus.Transmissions.Count == 0 && bus.TripFuel.Count == 0 && bus.TrimTabs is null))
        {
            return null;
        }

        // Gears are sorted by instance for the visual, while the rows below keep the snapshot's
        // order.
        _gear.Gears = bus.Transmissions
            .OrderBy(t => t.Instance)
            .Select(t => (int?)t.Gear)
            .ToList();
        _gear.TrimPortPercent = bus.TrimTabs?.PortPercent is { } port ? port : null;
        _gear.TrimStarboardPercent = bus.TrimTabs?.StarboardPercent is { } stbd ? stbd : null;

        // A registered sensor name wins; otherwise only the instance number
        // is available to show.
        string Engine(int instance)
            => store.FindSensorName("engine", instance.ToString()) is { Length: > 0 } name
                ? name : Strings.Format("Bus_EngineN", instance + 1);

        List<BusCardRow> rows = new();
        foreach (BusTransmission t in bus.Transmissions)
        {
            // Oil pressure arrives in kPa and is divided by 100 to show bar, so 350 kPa shows as
            // 3.5 bar. Gear code 2 is the only one flagged with the warning accent.
            rows.Add(new BusCardRow(
                Engine(t.Instance),
                BusDataText.Join(
                    BusDataText.Code("Gear", t.Gear),
                    t.OilPressureKpa is { } p ? $"{p / 100.0:0.0} bar" : null,
                    t.OilTemperatureC is { } c ? $"{c:0} °C" : null),
                t.Gear == 2 ? BusCardAccent.Warning : BusCardAccent.None));
        }

        foreach (BusTripFuel f in bus.TripFuel)
        {
            rows.Add(new BusCardRow(
                Strings.Format("Bus_TripFuelN", Engine(f.Instance)),
                BusDataText.Join(
                    f.FuelUsedLitres is { } used ? $"{used:0} L" : null,
                    f.InstantaneousRateLh is { } rate ? $"{rate:0.0} L/t" : null,
                    f.AverageRateLh is { } avg ? Strings.Format("Bus_AverageRate", avg.ToString("0.0")) : null)));
        }

        if (bus.TrimTabs is { } tabs)
        {
            // A missing side shows "--", so a port tab at 40 with no starboard reading passes "40"
            // and "--".
            rows.Add(new BusCardRow(
                Strings.Get("Bus_TrimTabs"),
                Strings.Format("Bus_TrimTabsValue",
                    tabs.PortPercent?.ToString() ?? "--",
                    tabs.StarboardPercent?.ToString() ?? "--")));
        }

        BusCardHero? hero = null;
        // With several transmissions the hero's sub line names the engine and every transmission
        // keeps its row. With exactly one, the hero repeats row 0, the first row added, so that
        // row is removed.
        if (bus.Transmissions.FirstOrDefault() is { } first)
        {
            hero = new BusCardHero(
                Strings.Get("Bus_Gear"),
                BusDataText.Code("Gear", first.Gear),
                "",
                bus.Transmissions.Count > 1 ? Engine(first.Instance) : null,
                26);
            if (bus.Transmissions.Count == 1)
            {
                rows.RemoveAt(0);
            }
        }

        // Unlike the charger card, this returns content even with no hero. Past the guard at least
        // one row or the hero exists, because trip fuel and trim tabs always add rows.
        return new BusCardContent(hero, rows);
    }
}
