/*
 * A suggestion that a battery was replaced, with a likely install time, a confidence and reasons,
 * and the request that marks a battery as replaced.
 */
namespace Seltabex.Display.Models;

public sealed class BatteryReplacementSuggestion
{
    public string Key { get; set; } = "";
    public DateTime LikelyInstalledUtc { get; set; }
    public string Confidence { get; set; } = "";
    public List<string> Reasons { get; set; } = [];
}

public sealed class MarkBatteryReplacedRequest
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Nullable, so a request can leave the install time out.
    /// </summary>
    public DateTime? InstalledUtc { get; set; }
    public string? Label { get; set; }
    public double? NominalCapacityAh { get; set; }
    public bool FromSuggestion { get; set; }
}
