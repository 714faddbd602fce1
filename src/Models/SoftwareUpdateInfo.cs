using System;
using System.Collections.Generic;

namespace Seltabex.Display.Models;

/// <summary>GET /api/updates/available - the releases Core can install.</summary>
public sealed class ReleaseSummary
{
    /// <summary>
    /// Version text; parse it to compare, because "1.10" sorts before "1.9" as a string.
    /// </summary>
    public string Version { get; init; } = "";
    public long SizeBytes { get; init; }
    public DateTime ReleasedUtc { get; init; }
}

public sealed class AvailableUpdatesResult
{
    /// <summary>False when the remote could not be reached for the list.</summary>
    public bool Connected { get; init; }
    public string InstalledVersion { get; init; } = "";
    public List<ReleaseSummary> Releases { get; init; } = new();
    /// <summary>
    /// Null when the reply carries no request.
    /// </summary>
    public UpdateRequestInfo? Request { get; init; }
}

public sealed class UpdateRequestInfo
{
    public string Version { get; init; } = "";
    public string Status { get; init; } = "";
    public string? Error { get; init; }
}

/// <summary>POST /api/updates/install reply.</summary>
public sealed class UpdateInstallResult
{
    public bool Success { get; init; }
    public string? InstalledVersion { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Separate from Success, so an install can be queued rather than done.
    /// </summary>
    public bool Queued { get; init; }
}

/// <summary>The packaged app and where it may be downloaded from.</summary>
public sealed class AppBuildInfo
{
    /// <summary>
    /// DownloadUrl is null when this is false. It is relative, so join it to Core's base address.
    /// </summary>
    public bool Available { get; init; }
    /// <summary>
    /// Compared as System.Version in IsTooOld, not as text: there "1.10" ranks above "1.9".
    /// IsTooOld returns false when either side does not parse.
    /// </summary>
    public string? Version { get; init; }
    public long SizeBytes { get; init; }
    public DateTime? UploadedUtc { get; init; }
    /// <summary>Relative URL. Null when unavailable.</summary>
    public string? DownloadUrl { get; init; }
    public bool? Enabled { get; init; }
    public string? Message { get; init; }
    /// <summary>Lowest supported build on the server.</summary>
    public string? MinimumVersion { get; init; }

    /// <summary>The platform this install was built for.</summary>
    public static string? CurrentPlatform =>
        Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI ? "windows"
      : Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.Android ? "android"
      : null;

    /// <summary>True when <paramref name="installed"/> is below MinimumVersion.
    /// A version that does not parse never counts as too old.</summary>
    public bool IsTooOld(string installed)
        => !string.IsNullOrWhiteSpace(MinimumVersion)
           && System.Version.TryParse(MinimumVersion.Trim(), out var min)
           && System.Version.TryParse(installed.Trim(), out var cur)
           && cur < min;
}
