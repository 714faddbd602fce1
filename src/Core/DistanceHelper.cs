using System.Globalization;

namespace Seltabex.Display.Core;

/// <summary>Korte afstandstekster: meter tæt på, ellers sømil.</summary>
public static class DistanceHelper
{
    /// <summary>
    /// Below 1000 m whole metres; from there nautical miles of 1852 m, so 2778 m shows "1.5 sm".
    /// </summary>
    public static string Short(double metres) => metres < 1000
        ? metres.ToString("0", CultureInfo.CurrentCulture) + " m"
        : (metres / 1852.0).ToString("0.0", CultureInfo.CurrentCulture) + " sm";
}
