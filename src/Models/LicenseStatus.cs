namespace Seltabex.Display.Models;

/// <summary>Persisted activation state — survives restarts.</summary>
public sealed class LicenseStatus
{
    public bool IsActivated { get; set; }
    /// <summary>
    /// Kept separately from IsActivated, so an activated unit can still be flagged invalid.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>Licence expiry, straight from the token.</summary>
    public DateTime? ExpiresUtc { get; set; }
    public bool HasCompletedOnboarding { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime? PurchasedUtc { get; set; }

    /// <summary>Demo Mode — a non-boat unit showing sample data.</summary>
    public bool IsDemo { get; set; }
}
