/*
 * Holds the state of a map data download and its layers, and turns the raw byte counts and timings
 * into display text. The status counts as busy only in the Downloading, Verifying and Installing
 * phases. It reports an update when any layer is flagged as needing one.
 */
namespace Seltabex.Display.Models;

public sealed class MapDataUpdateStatus
{
    public string Phase { get; set; } = "Idle";
    public string? Message { get; set; }
    public long TotalBytes { get; set; }
    public long DownloadedBytes { get; set; }
    public string? CurrentLayer { get; set; }
    public double BytesPerSecond { get; set; }
    public int? SecondsRemaining { get; set; }
    public bool OnWifi { get; set; }
    public long FreeDiskBytes { get; set; }
    public DateTime? LastCheckedUtc { get; set; }
    public DateTime? LastUpdatedUtc { get; set; }
    public List<MapDataUpdateLayer> Layers { get; set; } = [];

    public bool IsBusy =>
        Phase is "Downloading" or "Verifying" or "Installing";
    public bool HasUpdate => Layers.Any(l => l.NeedsUpdate);
    public string ProgressText => $"{Mb(DownloadedBytes)} af {Mb(TotalBytes)}";
    /// <summary>
    /// Returns 0 when TotalBytes is zero or negative, which avoids dividing by zero. Otherwise the
    /// ratio is clamped to 0–1, so 600 downloaded of 400 total gives 1.
    /// </summary>
    public double Fraction => TotalBytes > 0
        ? Math.Clamp(DownloadedBytes / (double)TotalBytes, 0, 1)
        : 0;
    /// <summary>
    /// At 1048576 bytes per second or more the speed is shown in MB with one decimal. Below that it
    /// is shown in whole kB, and a negative speed shows as 0.
    /// </summary>
    public string SpeedText => BytesPerSecond >= 1048576d
        ? $"{BytesPerSecond / 1024d / 1024d:0.0} MB/s"
        : $"{Math.Max(0, BytesPerSecond) / 1024d:0} kB/s";
    public string RemainingText
    {
        get
        {
            // Gives empty text when the time is unknown or not positive. Past an hour the seconds
            // are dropped, so 3725 s becomes 62 min and then 1 h 2 min.
            if (SecondsRemaining is not { } s || s <= 0) return "";
            if (s < 60) return $"{s} sek. tilbage";
            var m = s / 60;
            var rem = s % 60;
            if (m < 60) return rem > 0 ? $"{m} min. {rem} sek. tilbage" : $"{m} min. tilbage";
            var h = m / 60;
            return $"{h} t. {m % 60} min. tilbage";
        }
    }

    /// <summary>
    /// Sizes under 1073741824 bytes are shown in whole MB. Larger sizes are shown in GB with two
    /// decimals, so 1610612736 bytes gives 1.50 GB.
    /// </summary>
    static string Mb(long bytes) => bytes < 1073741824L
        ? $"{bytes / 1024d / 1024d:0} MB"
        : $"{bytes / 1024d / 1024d / 1024d:0.00} GB";
}

public sealed class MapDataUpdateLayer
{
    public string Name { get; set; } = "";
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }
    public bool NeedsUpdate { get; set; }
}
