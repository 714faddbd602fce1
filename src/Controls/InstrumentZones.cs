using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Shared amber-caution / red-alarm band rules for the cabin &amp; systems
/// gauges. Battery thresholds scale with the pack's nominal voltage (12/24/48 V).
/// </summary>
public static class InstrumentZones
{
    /// <summary>Amber caution band colour for the active theme.</summary>
    public static Color Warn =>
        Microsoft.Maui.Controls.Application.Current is { RequestedTheme: Microsoft.Maui.ApplicationModel.AppTheme.Dark }
            ? Color.FromArgb("#E3B341")
            : Color.FromArgb("#C98A06");

    /// <summary>Red alarm band colour for the active theme.</summary>
    public static Color Alarm =>
        Microsoft.Maui.Controls.Application.Current is { RequestedTheme: Microsoft.Maui.ApplicationModel.AppTheme.Dark }
            ? Color.FromArgb("#E5534B")
            : Color.FromArgb("#C8352D");

    /// <summary>
    /// The bands touch at 105, so the gauge shows exactly 105 °C as amber.
    /// </summary>
    public static IReadOnlyList<GaugeZone> Coolant() =>
    [
        // Caution from 95 °C, alarm from 105 °C.
        new(95, 105, Warn),
        new(105, 200, Alarm)
    ];

    /// <summary>
    /// Nominal pack voltage (12/24/48 V) inferred from a live measurement.
    /// </summary>
    public static int NominalVolts(double volts) =>
        volts > 36 ? 48 : volts > 18 ? 24 : 12;

    /// <summary>
    /// Scale bounds and amber/red bands for a pack of the given nominal
    /// voltage. Below 11.8 V on a 12 V pack (scaled for larger packs) reads red.
    /// </summary>
    public static (double Min, double Max, IReadOnlyList<GaugeZone> Zones) Battery(double volts)
    {
        // Thresholds are defined on a 12 V pack and scale by the pack's nominal
        // voltage.
        double scale = NominalVolts(volts) / 12.0;
        // The nominal voltage comes from the same live reading, so the scale can jump if it
        // crosses 18 V or 36 V. For a 24 V pack (scale 2), the dial runs 22–30 V, is red below
        // 23.6 V, and is amber at 23.6–24.4 V and from 29.6 V. Between the bands, GaugeColor
        // applies.
        return (11 * scale, 15 * scale,
            [
                new GaugeZone(0, 11.8 * scale, Alarm),     // below low-volt cut-off: critical
                new GaugeZone(11.8 * scale, 12.2 * scale, Warn),  // discharge band: amber
                new GaugeZone(14.8 * scale, 100, Warn)            // overcharge band: amber
            ]);
    }

    /// <summary>
    /// The bounds are inclusive, so a reading of exactly 15 falls in the alarm band.
    /// </summary>
    public static IReadOnlyList<GaugeZone> Tank() =>
    [
        // Alarm band below 15 % of capacity.
        new(0, 15, Alarm)
    ];
}
