namespace Seltabex.Display.Models;

/// <summary>Hvad der ligger i skibets kø, og hvornår der sidst blev sendt.</summary>
public sealed class BoatDataSyncStatus
{
    /// <summary>
    /// Items still waiting in the queue. Defaults to zero.
    /// </summary>
    public int Unuploaded { get; set; }
    public DateTime? LastUploadedUtc { get; set; }
}
