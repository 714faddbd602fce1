using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

/// <summary>Victron SmartSolar MPPT chargers read from their BLE Instant Readout broadcasts.
/// One row per charger, a battery row when a charger reports its battery, and the combined
/// PV power with today's yield as the hero. A charger not heard from for five minutes reads
/// as not seen.</summary>
public sealed class SolarInstrumentCard : BusDataInstrumentCard
{
    /// <summary>
    /// Five minutes, compared against the reading's Age.
    /// </summary>
    private const double StaleSeconds = 300;

    public SolarInstrumentCard() : base("InstrumentCard_Solar", true) { }

    protected override BusCardContent? Build(LiveDataStore store)
    {
        var solar = store.Solar;
        // No solar data at all yields no card content, not an empty card.
        if (solar is null)
            return null;

        var culture = CultureInfo.CurrentCulture;
        var rows = new List<BusCardRow>();
        foreach (var reading in solar.Chargers)
        {
            var name = string.IsNullOrWhiteSpace(reading.Name) ? reading.Mac : reading.Name;
            // Key and device-type problems are reported before staleness. A null Age fails the "<
            // StaleSeconds" test, so a charger with no age reads as not seen.
            if (reading.Status == "wrongKey")
                rows.Add(new BusCardRow(name, Strings.Get("Solar_WrongKey"), BusCardAccent.Error));
            else if (reading.Status == "notSolar")
                rows.Add(new BusCardRow(name, Strings.Get("Solar_NotSolar"), BusCardAccent.Warning));
            else if (reading.Status != "ok" || reading.Age is not < StaleSeconds)
                rows.Add(new BusCardRow(name, Strings.Get("Solar_NotSeen"), BusCardAccent.Muted));
            else
            {
                // A null or zero error code is no fault. A fault shows its code in place of the
                // state text, and both the code and a "fault" state colour the row as an error.
                bool fault = reading.ErrorCode is > 0;
                string line = BusDataText.Join(
                    reading.PvPowerW is double watts ? watts.ToString("0", culture) + " W" : null,
                    reading.YieldTodayKWh is double yield ? yield.ToString("0.00", culture) + " kWh" : null,
                    fault ? Strings.Format("Solar_Error", reading.ErrorCode!) : StateText(reading.State));
                rows.Add(new BusCardRow(name, line,
                    fault || reading.State == "fault" ? BusCardAccent.Error
                    : reading.PvPowerW > 0 ? BusCardAccent.Positive : BusCardAccent.None));
            }
        }

        // The first charger that reports its battery gives the battery row; the current is
        // the sum over all chargers.
        var battery = solar.Chargers.FirstOrDefault(SolarCharger.HasBattery);
        // The voltage is read unchecked, so it relies on HasBattery only passing chargers that
        // have one.
        if (battery is not null)
            rows.Add(new BusCardRow(Strings.Get("Solar_Battery"),
                BusDataText.Join(
                    battery.BatteryVoltageV!.Value.ToString("0.00", culture) + " V",
                    solar.TotalCurrentA is double amps ? amps.ToString("0.0", culture) + " A" : null),
                BusCardAccent.None));

        if (solar.RadioProblem is not null)
            rows.Add(new BusCardRow(Strings.Get("Solar_Bluetooth"),
                Strings.Get("Solar_RadioProblem"), BusCardAccent.Warning));

        // "--" keeps the hero filled when no charger gives a total; the yield line is simply left
        // out.
        string total = solar.TotalPvPowerW is double totalWatts ? totalWatts.ToString("0", culture) : "--";
        string? totalYield = solar.TotalYieldTodayKWh is double todayYield
            ? Strings.Format("Solar_TodayValue", todayYield.ToString("0.00", culture)) : null;
        return new BusCardContent(
            new BusCardHero(Strings.Get("Solar_Power"), total, "W", totalYield, 34),
            rows, "VICTRON", false);
    }

    /// <summary>Localized text for a charger state; empty when there is none.</summary>
    internal static string StateText(string? state) =>
        state is null ? "" : Strings.Get("Solar_State_" + state);
}
