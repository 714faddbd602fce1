/*
 * One battery installation under a key, with its install time, an optional replacement time, a
 * label, its nominal capacity in Ah and its origin.
 */
namespace Seltabex.Display.Models;

public sealed class BatteryInstallation
{
    public long Id { get; set; }
    public string Key { get; set; } = "";
    public DateTime InstalledUtc { get; set; }
    public DateTime? ReplacedUtc { get; set; }
    public string? Label { get; set; }
    public double? NominalCapacityAh { get; set; }
    public string Origin { get; set; } = "";
}
