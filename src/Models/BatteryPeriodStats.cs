/*
 * Aggregated figures for one battery installation over a period starting at PeriodStartUtc. Apart
 * from the sample count and covered seconds, every figure is nullable, so a period with no data
 * for a quantity leaves that quantity null rather than zero.
 */
namespace Seltabex.Display.Models;

public sealed class BatteryPeriodStats
{
    public long InstallationId { get; set; }
    public string Key { get; set; } = "";
    public DateTime PeriodStartUtc { get; set; }

    /// <summary>
    /// SampleCount and CoverageSeconds say how many samples and how much time the period's figures
    /// are built from.
    /// </summary>
    public int SampleCount { get; set; }
    public double CoverageSeconds { get; set; }

    public double? VoltageMinV { get; set; }
    public double? VoltageMaxV { get; set; }
    public double? VoltageMeanV { get; set; }
    /// <summary>
    /// A minimum taken under load, kept apart from the overall VoltageMinV.
    /// </summary>
    public double? VoltageMinUnderLoadV { get; set; }

    public double? ChargeCurrentMeanA { get; set; }
    public double? ChargeCurrentPeakA { get; set; }
    public double? DischargeCurrentMeanA { get; set; }
    public double? DischargeCurrentPeakA { get; set; }

    /// <summary>
    /// Charge and discharge totals are kept as separate figures, each in both amp-hours and
    /// watt-hours, rather than as one net value.
    /// </summary>
    public double? ChargedAh { get; set; }
    public double? DischargedAh { get; set; }
    public double? ChargedWh { get; set; }
    public double? DischargedWh { get; set; }

    public double? ChargingSeconds { get; set; }
    public double? DischargingSeconds { get; set; }

    /// <summary>
    /// State of charge at the start and end of the period, and its lowest and highest values within
    /// it.
    /// </summary>
    public double? SocStartPercent { get; set; }
    public double? SocEndPercent { get; set; }
    public double? SocMinPercent { get; set; }
    public double? SocMaxPercent { get; set; }

    public double? TemperatureMinC { get; set; }
    public double? TemperatureMaxC { get; set; }

    public double? SohPercent { get; set; }
}
