/*
 * Health summary tied to one battery installation by InstallationId and Key; the numeric figures
 * are nullable and stay null when unknown, while the basis, verdict and explanation are strings.
 */
namespace Seltabex.Display.Models;

public sealed class BatteryHealth
{
    public long InstallationId { get; set; }
    public string Key { get; set; } = "";
    public DateTime? InstalledUtc { get; set; }
    public double? AgeDays { get; set; }
    public double? HealthPercent { get; set; }
    public double? MeasuredCapacityAh { get; set; }
    public double? NominalCapacityAh { get; set; }
    public string Basis { get; set; } = "";
    public string Verdict { get; set; } = "";
    public string Explanation { get; set; } = "";
    public int DaysOfHistory { get; set; }
}
