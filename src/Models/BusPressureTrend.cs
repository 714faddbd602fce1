namespace Seltabex.Display.Models;

/// <summary>Tendensen i atmosfæretrykket.</summary>
public sealed class BusPressureTrend
{
    /// <summary>Trykændringen i hPa.</summary>
    public double ChangeHpa { get; set; }
    /// <summary>Hvor stort tidsrum det dækker.</summary>
    public double Hours { get; set; }
}
