using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Makes the weather theme carry semantic meaning: hot→cool, dry→wet, calm→windy
/// are colour-coded with deliberate thresholds and readable in both themes.
/// </summary>
public static class WeatherColors
{
    /// <summary>Semantic accent for a weather code, tuned to the current theme's legibility.</summary>
    public static Color Accent(int code)
    {
        var (h, s) = ToneFor(code);
        bool dark = IsDark;
        // Lighter on dark themes and darker on light ones, so the accent keeps contrast.
        return Color.FromHsla(h, s, dark ? 0.62 : 0.40);
    }

    /// <summary>Feels-like temperature colour: cool blue → comfy green → warm amber → hot red.
    /// Normalised over −5 °C (cold) .. 30 °C (hot).</summary>
    public static Color Temperature(double celsius)
    {
        // Maps −5..30 °C onto 0..1, clamped outside that range, so hue runs from 210° down to 25°.
        // Example: 12.5 °C gives t = 0.5, hue 117.5°.
        double t = Math.Clamp((celsius + 5) / 35.0, 0, 1);
        double hue = (210 - t * 185) / 360.0;
        return Color.FromHsla(hue, IsDark ? 0.70 : 0.75, IsDark ? 0.68 : 0.38);
    }

    /// <summary>Precipitation chance: faint (dry) → light blue (chance) → strong blue (likely).</summary>
    public static Color Precipitation(int percent)
    {
        // Boundaries belong to the higher band: exactly 20 % is a chance, exactly 50 % likely.
        if (percent < 20) return Color.FromArgb(IsDark ? "#7A8499" : "#6B7385");
        if (percent < 50) return Color.FromArgb(IsDark ? "#7FB3E0" : "#3A78B5");
        return Color.FromArgb(IsDark ? "#4FA3F0" : "#1560B0");
    }

    /// <summary>Wind speed: calm (plain ink) → breezy (amber) → strong (red).</summary>
    public static Color Wind(double ms)
    {
        // Thresholds are inclusive and checked from strongest down.
        if (ms >= 14) return Color.FromArgb(IsDark ? "#F26B5B" : "#C62828");
        if (ms >= 8) return Color.FromArgb(IsDark ? "#F2B24C" : "#B7791F");
        return Color.FromArgb(IsDark ? "#E8EDF5" : "#0F1A2E");
    }

    /// <summary>
    /// A missing application or an unspecified theme counts as dark.
    /// </summary>
    private static bool IsDark => Application.Current?.RequestedTheme != AppTheme.Light;

    // (hue 0..1, saturation 0..1) per weather tone. Clear is warm yellow, partly cloudy amber,
    // cloudy neutral, fog faint, rain blue, snow cool blue, thunder purple.
    private static (double, double) ToneFor(int code)
    {
        // Any code not matched below, including negative ones, falls through to neutral.
        if (code is 0 or 1) return (SunHue, 0.85);
        if (code == 2) return (PartlyCloudyHue, 0.45);
        if (code == 3) return (NeutralHue, 0.25);
        if (code is 45 or 48) return (FogHue, 0.10);
        if (code >= 51 && code <= 67) return (RainHue, 0.70);
        if (code is >= 71 and <= 77 or 85 or 86) return (SnowHue, 0.45);
        if (code >= 80 && code <= 82) return (ShowerHue, 0.75);
        if (code >= 95) return (StormHue, 0.55);
        return (NeutralHue, 0.25);
    }

    private const double RainHue = 205 / 360.0;         // blue
    private const double ShowerHue = 210 / 360.0;       // deeper blue
    private const double SnowHue = 195 / 360.0;         // cool blue
    private const double StormHue = 0.75;               // violet/purple
    private const double NeutralHue = 215 / 360.0;      // muted blue-grey
    private const double FogHue = 210 / 360.0;          // soft grey
    private const double SunHue = 40 / 360.0;           // bright sun yellow
    private const double PartlyCloudyHue = 35 / 360.0;  // muted amber

    /// <summary>
    /// Hero card background: a theme-aware surface with a soft accent wash. Keeps the surface
    /// dark-first and readable; the accent only tints, never dominates.
    /// </summary>
    public static Brush CardBackground(int code, float strength = 1f)
    {
        var surface = Color.FromArgb(IsDark ? "#0D1328" : "#FFFFFF");
        var accent = Accent(code);
        // strength scales the wash, and 0 leaves the plain surface. The tint fades out by 65 % of
        // the diagonal.
        var stops = new GradientStopCollection
        {
            new GradientStop(Mix(surface, accent, (IsDark ? 0.20f : 0.10f) * strength), 0.0f),
            new GradientStop(surface, 0.65f),
        };
        return new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 1));
    }

    /// <summary>Header band: the given header colour with a faint wash of the weather accent
    /// fading out towards the right.</summary>
    public static Brush HeaderBackground(int code, Color header)
    {
        var accent = Accent(code);
        var stops = new GradientStopCollection
        {
            new GradientStop(Mix(header, accent, IsDark ? 0.22f : 0.12f), 0.0f),
            new GradientStop(header, 0.70f)
        };
        // Ending at (1, 0.3) keeps the fade mostly horizontal; the last 30 % is the plain header.
        return new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 0.3));
    }

    /// <summary>
    /// Linear per-channel blend; alpha is dropped, so the result is opaque. t = 0 gives a, t = 1
    /// gives b.
    /// </summary>
    private static Color Mix(Color a, Color b, float t) => new(
        a.Red + (b.Red - a.Red) * t,
        a.Green + (b.Green - a.Green) * t,
        a.Blue + (b.Blue - a.Blue) * t);
}
