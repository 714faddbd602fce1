/*
 * Builds the charging card from the latest bus snapshot. Build returns null when HasPower finds no
 * power data; otherwise it sets the stage visual from the first charger and collects rows in a
 * fixed order: charger rows (each followed by any equalization row), then battery configuration
 * rows, then the AddPowerRows output. AddPowerRows appends charger setups, inverters, AC outputs,
 * AC phases and converters. The first charger, or else the first inverter, becomes the hero and
 * its row is dropped, so Build relies on that fixed row order to find the row index to remove.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Battery charging: charger status, charger setup, battery configuration,
/// inverter status, AC output/phase and converter status. Prefers a charger
/// as the hero; an inverter is the fallback when the vessel reports no
/// charger.
/// </summary>
public sealed class ChargerInstrumentCard : BusDataInstrumentCard
{
    /// <summary>
    /// Single drawable handed out as Visual; every Build call that gets past the power check
    /// overwrites its State.
    /// </summary>
    private readonly ChargerStageVisual _stage = new();

    public ChargerInstrumentCard() : base("InstrumentCard_Charger") { }

    protected override IDrawable Visual => _stage;

    protected override double VisualAspect => 1.8;

    protected override BusCardContent? Build(LiveDataStore store)
    {
        BusDataSnapshot? bus = store.BusData;
        // A missing snapshot or one with all six power lists empty leaves the card with nothing to
        // show.
        if (bus is null || !HasPower(bus))
        {
            return null;
        }

        // The stage follows the first charger only. A charger with Enabled false maps to 8, the
        // same code the row accents below treat as muted. Otherwise the stage takes the charger's
        // OperatingState, and with no charger it gets null.
        _stage.State = bus.Chargers.FirstOrDefault() is { } visual
            ? (visual.Enabled == false ? 8 : visual.OperatingState)
            : null;

        List<BusCardRow> rows = new();

        foreach (BusCharger charger in bus.Chargers)
        {
            // Disabled text replaces the coded state text, but the accent below still follows
            // OperatingState.
            string state = charger.Enabled == false
                ? Strings.Get("Bus_ChargerDisabled")
                : BusDataText.Code("ChargerState", charger.OperatingState);
            // Labels are one-based, so instance 0 for battery instance 1 reads as charger 1 for
            // battery 2. For accents, state 9 is error; 1, 2, 4 and 7 are good; 0 and 8 are muted;
            // any other state has none.
            rows.Add(new BusCardRow(
                Strings.Format("Bus_ChargerForBattery", charger.Instance + 1, charger.BatteryInstance + 1),
                state,
                charger.OperatingState switch
                {
                    9 => BusCardAccent.Error,
                    1 or 2 or 4 or 7 => BusCardAccent.Good,
                    0 or 8 => BusCardAccent.Muted,
                    _ => BusCardAccent.None
                }));
            // The equalization row sits right after its own charger row, so charger rows are not
            // at fixed indices.
            if (charger.EqualizationPending == true)
            {
                rows.Add(new BusCardRow(
                    Strings.Get("Bus_Equalization"),
                    Strings.Get("Bus_EqualizationPending"),
                    BusCardAccent.Warning));
            }
        }

        foreach (BusBatteryConfig config in bus.BatteryConfigs)
        {
            List<BusCardRow> target = rows;
            string label = Strings.Format("Bus_BatteryN", config.Instance + 1);
            string[] values = new[]
            {
                config.BatteryType is { } type ? BusDataText.Code("BatteryType", type) : null,
                config.Chemistry is { } chem ? BusDataText.Code("BatteryChemistry", chem) : null,
                config.NominalVoltage is { } voltage ? $"{voltage:0} V" : null,
                config.CapacityAh is { } capacity ? $"{capacity:0} Ah" : null
            };
            // Absent fields are passed to Join as null, so a config with only voltage 12 and
            // capacity 200 contributes just "12 V" and "200 Ah".
            target.Add(new BusCardRow(label, BusDataText.Join(values)));

            // Peukert/efficiency pair is optional, so it only earns a row when
            // at least one was actually sent.
            if (config.PeukertExponent is not null || config.ChargeEfficiencyPercent is not null)
            {
                rows.Add(new BusCardRow(
                    Strings.Get("Bus_PeukertEfficiency"),
                    BusDataText.Join(
                        config.PeukertExponent is { } p ? p.ToString("0.00") : null,
                        config.ChargeEfficiencyPercent is { } e ? $"{e} %" : null)));
            }
        }

        // Index where the first inverter row will land after AddPowerRows runs: all rows so far
        // plus one setup row per charger config with an Algorithm. For example, three
        // battery-related rows and one such config put inverter 0 at index 4. The filter must stay
        // identical to the one in AddPowerRows, or the wrong row is removed below.
        int inverterRow = rows.Count + bus.ChargerConfigs.Count(c => c.Algorithm is not null);
        AddPowerRows(bus, rows);

        // Hero: charger 0, else inverter 0.
        BusCardHero? hero = null;
        if (bus.Chargers.FirstOrDefault() is { } heroCharger)
        {
            string state = heroCharger.Enabled == false
                ? Strings.Get("Bus_ChargerDisabled")
                : BusDataText.Code("ChargerState", heroCharger.OperatingState);
            hero = new BusCardHero(
                Strings.Format("Bus_ChargerN", heroCharger.Instance + 1), state, "", null, 24);
            // Chargers were added first, so index 0 is always the hero charger's row. Its
            // equalization row, if any, stays in the list.
            rows.RemoveAt(0);
        }
        else if (bus.Inverters.FirstOrDefault() is { } heroInverter)
        {
            string state = heroInverter.Enabled == false
                ? Strings.Get("Bus_ChargerDisabled")
                : BusDataText.Code("InverterState", heroInverter.OperatingState);
            hero = new BusCardHero(
                Strings.Format("Bus_InverterHeroN", heroInverter.Instance + 1), state, "", null, 24);
            // This branch runs only when there are no chargers, so no charger rows shift the
            // computed inverterRow.
            rows.RemoveAt(inverterRow);
        }

        // Null only when there is neither a row nor a hero.
        return rows.Count == 0 && hero is null ? null : new BusCardContent(hero, rows);
    }

    /// <summary>True if any charger, battery configuration, inverter, AC or converter data is present.</summary>
    public static bool HasPower(BusDataSnapshot bus)
        => bus.Chargers.Count > 0
        || bus.BatteryConfigs.Count > 0
        || bus.Inverters.Count > 0
        || bus.AcOutputs.Count > 0
        || bus.AcPhases.Count > 0
        || bus.Converters.Count > 0;

    /// <summary>
    /// The append order (setups, inverters, AC outputs, AC phases, converters) matters, because
    /// Build computes the first inverter row's index from it.
    /// </summary>
    private static void AddPowerRows(BusDataSnapshot bus, List<BusCardRow> rows)
    {
        foreach (BusChargerConfig config in bus.ChargerConfigs.Where(c => c.Algorithm is not null))
        {
            rows.Add(new BusCardRow(
                Strings.Format("Bus_ChargerSetupN", config.Instance + 1),
                BusDataText.Join(
                    config.Algorithm is { } algorithm ? BusDataText.Code("ChargingAlgorithm", algorithm) : null,
                    config.CurrentLimitPercent is { } limit ? Strings.Format("Bus_CurrentLimit", limit) : null)));
        }

        foreach (BusInverter inverter in bus.Inverters)
        {
            string state = inverter.Enabled == false
                ? Strings.Get("Bus_ChargerDisabled")
                : BusDataText.Code("InverterState", inverter.OperatingState);
            rows.Add(new BusCardRow(
                Strings.Format("Bus_InverterN", inverter.Instance + 1),
                state,
                inverter.OperatingState switch
                {
                    3 => BusCardAccent.Error,
                    4 => BusCardAccent.Muted,
                    0 => BusCardAccent.Good,
                    _ => BusCardAccent.None
                }));
        }

        foreach (BusAcOutput ac in bus.AcOutputs)
        {
            // Line numbers appear only when there is more than one output, and they are shown
            // one-based.
            string label = bus.AcOutputs.Count > 1
                ? Strings.Format("Bus_AcOutputLine", ac.Line + 1)
                : Strings.Get("Bus_AcOutput");
            rows.Add(new BusCardRow(
                label,
                BusDataText.Join(
                    ac.VoltageV is { } v ? $"{v:0} V" : null,
                    ac.CurrentA is { } i ? $"{i:0.0} A" : null,
                    ac.RealPowerW is { } w ? $"{w:0} W" : null,
                    ac.FrequencyHz is { } f ? $"{f:0.0} Hz" : null)));
        }

        foreach (BusAcPhase phase in bus.AcPhases)
        {
            rows.Add(new BusCardRow(
                Strings.Format("Bus_AcPhase", phase.Phase, phase.Connection),
                BusDataText.Join(
                    phase.VoltageLnV is { } v ? $"{v:0} V" : null,
                    phase.CurrentA is { } i ? $"{i:0.0} A" : null,
                    phase.PowerW is { } w ? $"{w:0} W" : null,
                    phase.FrequencyHz is { } f ? $"{f:0.0} Hz" : null)));
        }

        foreach (BusConverter converter in bus.Converters)
        {
            // Converter OperatingState 2 is the only value given the error accent.
            rows.Add(new BusCardRow(
                Strings.Format("Bus_ConverterN", converter.Connection),
                BusDataText.Join(
                    converter.OperatingState is { } s ? BusDataText.Code("ConverterState", s) : null,
                    converter.DcVoltageV is { } v ? $"{v:0.0} V" : null,
                    converter.DcCurrentA is { } i ? $"{i:0.0} A" : null),
                converter.OperatingState == 2 ? BusCardAccent.Error : BusCardAccent.None));

            // Each of the four converter flags gets its own row only when it is 1 (warning) or 2
            // (error). Null, 0 or any other value adds nothing, and Exceedance picks the matching
            // accent.
            foreach ((string Label, int? State) in new[]
            {
                (("Bus_ConverterTemperature"), converter.TemperatureState),
                (("Bus_ConverterOverload"), converter.OverloadState),
                (("Bus_ConverterLowDc"), converter.LowDcVoltageState),
                (("Bus_ConverterRipple"), converter.RippleState)
            })
            {
                if (State is 1 or 2)
                {
                    rows.Add(new BusCardRow(
                        Strings.Get(Label),
                        Strings.Get(State == 2 ? "Bus_StateError" : "Bus_StateWarning"),
                        Exceedance(State)));
                }
            }
        }
    }

    // 1 = warning, 2 = error; anything else is normal.
    internal static BusCardAccent Exceedance(int? state) => state switch
    {
        2 => BusCardAccent.Error,
        1 => BusCardAccent.Warning,
        _ => BusCardAccent.None
    };
}
