using System.Globalization;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>Stederne nær en havn: gårute fra havnen, opkald og hjemmeside – i systemets apps.</summary>
public static class MarinaDistance
{
    /// <summary>Åbner kortappen med en gårute fra havnen til stedet.</summary>
    public static Task OpenStedIMapsAsync(Marina havn, MarinaNearbyPlace sted)
        => AabnAsync("https://www.google.com/maps/dir/?api=1&travelmode=walking"
            + $"&origin={Koord(havn.Latitude)},{Koord(havn.Longitude)}"
            + $"&destination={Koord(sted.Latitude)},{Koord(sted.Longitude)}");

    /// <summary>
    /// Keeps only digits and '+', so spaces, dashes and brackets drop out: "+45 12 34" becomes
    /// "tel:+451234".
    /// </summary>
    public static Task RingStedOpAsync(string telefon)
        => AabnAsync("tel:" + new string(telefon.Where(c => char.IsDigit(c) || c == '+').ToArray()));

    public static Task OpenWebStedAsync(string adresse)
        => AabnAsync(adresse.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? adresse : "https://" + adresse);

    /// <summary>
    /// Invariant culture keeps a dot as decimal point; at most six decimals, e.g. 55.6761234 gives
    /// "55.676123".
    /// </summary>
    private static string Koord(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    private static async Task AabnAsync(string uri)
    {
        // A malformed URI or a missing app is swallowed here, so callers never see an exception.
        try { await Launcher.OpenAsync(new Uri(uri)); } catch { }
    }
}
