namespace Seltabex.Display.Models;

/// <summary>Opsætningen af <i>en</i> landstrømslader.</summary>
public sealed class BusChargerConfig
{
    public int Instance { get; set; }

    /// <summary>Banken laderen er lagt på.</summary>
    public int BatteryInstance { get; set; }

    public bool? Enabled { get; set; }

    /// <summary>
    /// Enabled, the limit and the algorithm are nullable. The algorithm stays a raw integer code.
    /// </summary>
    public int? CurrentLimitPercent { get; set; }

    public int? Algorithm { get; set; }

    public DateTime ReceivedUtc { get; set; }
}
