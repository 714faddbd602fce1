namespace Seltabex.Display.Models;

/// <summary>
/// A licence the box owns (the renewal list).
/// </summary>
public sealed class LicenseChoice
{
    /// <summary>Device licence key; empty for order-derived choices.</summary>
    public string LicenseKey { get; set; } = "";

    /// <summary>The product label.</summary>
    public string Label { get; set; } = "";

    public bool IsActivated { get; set; }
    public DateTime? ActivatedUtc { get; set; }
    /// <summary>
    /// Not nullable here, unlike LicenseStatus.ExpiresUtc; an unset value is DateTime.MinValue.
    /// </summary>
    public DateTime ExpiresUtc { get; set; }
}

/// <summary>Result of a licence activation.</summary>
public sealed class ActivateLicenseResult
{
    public bool Success { get; set; }

    /// <summary>Populated (non-null) when more than one licence fits — make the customer choose.</summary>
    public List<LicenseChoice>? Choices { get; set; }

    /// <summary>
    /// An empty list counts as no choice; only a non-null list with at least one entry needs
    /// selection.
    /// </summary>
    public bool NeedsSelection => Choices is { Count: > 0 };

    /// <summary>Machine-readable failure code (e.g. "noInternet").</summary>
    public string? Code { get; set; }

    /// <summary>
    /// Exact, case-sensitive match on the code.
    /// </summary>
    public bool NoInternet => Code == "noInternet";

    /// <summary>The HTTP status the response carried — <b>not part of the
    /// JSON body</b>.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int HttpStatus { get; set; }

    /// <summary>
    /// HttpStatus is skipped by JSON, so it stays 0 unless set from the response, and until then
    /// this is always false. True only for a failed 502 with no code and no choices.
    /// </summary>
    public bool OldBoxOffline => !Success && Code is null && HttpStatus == 502 && Choices is not { Count: > 0 };

    public string Message { get; set; } = "";
}

/// <summary>Result of a renewal-link request.</summary>
public sealed class RenewalLink
{
    public bool Success { get; set; }
    public string? Url { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// A queued-activation Wi-Fi provision: the SSID and code are saved and applied
/// later; the result is reported here.
/// </summary>
public sealed class QueuedActivationStatus
{
    /// <summary>"pending" → "connected" | "failed" → "reverted".</summary>
    public string State { get; set; } = "";

    public string? Ssid { get; set; }
    public string? Code { get; set; }

    /// <summary>Machine-readable failure code.</summary>
    public string? Message { get; set; }

    public DateTime StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }

    /// <summary>Populated when more than one licence fits — make the customer choose.</summary>
    public List<LicenseChoice>? Choices { get; set; }
}

/// <summary>Queued-activation status — idle (not queued) or queued with detail.</summary>
public sealed class QueuedActivationInfo
{
    public bool IsActivated { get; set; }
    public QueuedActivationStatus? Status { get; set; }
}
