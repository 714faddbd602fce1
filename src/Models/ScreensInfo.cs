namespace Seltabex.Display.Models;

/// <summary>GET /api/screens - what this boat's screen wake has done.</summary>
public sealed class ScreensInfo
{
    /// <summary>
    /// Kept as long so a steadily rising sequence does not overflow.
    /// </summary>
    public long WakeSeq { get; init; }
    /// <summary>Seconds since the last wake request; null when nobody has asked yet.</summary>
    public int? WakeAgeSeconds { get; init; }
    public int Wakeable { get; init; }
}
