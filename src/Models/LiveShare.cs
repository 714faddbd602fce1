namespace Seltabex.Display.Models;

/// <summary>
/// Live-share session state: whether sharing is active, its link and timing.
/// </summary>
public sealed class LiveShareState
{
    /// <summary>
    /// Plain properties: nothing here keeps Active, Url and the times in step.
    /// </summary>
    public bool Active { get; set; }
    public string? Url { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? StartedUtc { get; set; }
}
