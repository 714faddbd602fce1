using System.Collections.Generic;

namespace Seltabex.Display.Models;

/// <summary>GET /api/setup/download: what Core is downloading for the setup offline screen
/// and the state of each item.</summary>
public sealed class SetupDownloadStatus
{
    /// <summary>
    /// Running and Finished are separate flags; read both rather than inferring one from the other.
    /// </summary>
    public bool Running { get; set; }
    public bool Finished { get; set; }
    public bool Metered { get; set; }
    public List<SetupDownloadItem> Items { get; set; } = new();
}

public sealed class SetupDownloadItem
{
    public string Key { get; set; } = "";
    public string State { get; set; } = "";
    public double Progress { get; set; }
    public long DownloadedBytes { get; set; }
    /// <summary>
    /// Can be 0 when the size is not known; guard against it before dividing DownloadedBytes by it.
    /// </summary>
    public long TotalBytes { get; set; }
    public double BytesPerSecond { get; set; }
    /// <summary>
    /// Null when no estimate is available.
    /// </summary>
    public int? SecondsRemaining { get; set; }
    public string? Message { get; set; }
}
