namespace Seltabex.Display.Models;

/// <summary>Local depth-grid settings (on-device only).</summary>
public sealed class DepthGridSettingsDto
{
    /// <summary>
    /// Defaults to true: settings built without this value have sharing on.
    /// </summary>
    public bool ShareEnabled { get; set; } = true;
    public double? TransducerDepthM { get; set; }
}

/// <summary>Depth-grid status: grid size + measurement count + current settings.</summary>
public sealed class DepthGridStatusDto
{
    public int Cells { get; set; }
    public long Measurements { get; set; }
    public DepthGridSettingsDto? Settings { get; set; }
}
