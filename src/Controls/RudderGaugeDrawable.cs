using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Draws a semicircular rudder gauge (±35° range) in the auto-pilot panel.
/// The pivot sits near the top of the bounds and the needle hangs downward,
/// swinging from straight down (0°) toward the current rudder angle.
/// Both the actual and ordered rudder angles are drawn as overlaid needles.
/// </summary>
internal class RudderGaugeDrawable : IDrawable
{
    private const float MaxAngle = 35f; // degrees either side of center

    /// <summary>Main rudder angle in degrees. Null hides the main needle.</summary>
    public double? AngleDegrees { get; set; }

    /// <summary>Ordered rudder angle in degrees. Null hides the ordered needle.</summary>
    public double? OrderedAngleDegrees { get; set; }

    public void Draw(ICanvas canvas, RectF rect)
    {
        // With no current application this falls back to the light-theme color.
        var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        var gaugeColor = isDark
            ? Color.FromArgb("#7EB8D4")
            : Color.FromArgb("#2E7EA8");
        var tickColor = gaugeColor.WithAlpha(0.22f);

        float cx = rect.Width / 2;
        float pivotY = rect.Height * 0.16f;
        // The 0.84 matches the height left below the pivot, and the 4-unit margin keeps the needle
        // end inside the bounds. For 200×100: cx=100, pivotY=16, radius=min(100,84)−4=80, so a 0°
        // tip lands at y=96.
        float radius = Math.Min(rect.Width / 2f, rect.Height * 0.84f) - 4f;

        // Very small bounds give a zero or negative radius, so nothing is drawn.
        if (radius <= 0)
        {
            return;
        }

        // Arc ticks at -30, -20, -10, 0, +10, +20, +30 degrees.
        canvas.StrokeSize = 1f;
        for (int deg = -30; deg <= 30; deg += 10)
        {
            bool isCenter = deg == 0;
            canvas.StrokeColor = isCenter ? gaugeColor.WithAlpha(0.55f) : tickColor;
            var (ix, iy) = Point(cx, pivotY, radius * (isCenter ? 0.55f : 0.72f), deg);
            var (ox, oy) = Point(cx, pivotY, radius, deg);
            canvas.DrawLine(ix, iy, ox, oy);
        }

        // Ordered rudder needle — dashed, behind the main needle.
        if (OrderedAngleDegrees is double ordAngle)
        {
            canvas.StrokeColor = gaugeColor.WithAlpha(0.35f);
            canvas.StrokeSize = 2f;
            canvas.StrokeDashPattern = new[] { 3f, 3f };
            var (ox, oy) = Point(cx, pivotY, radius, Clamp(ordAngle));
            canvas.DrawLine(cx, pivotY, ox, oy);
            // Resetting the dash pattern keeps the main needle solid.
            canvas.StrokeDashPattern = null;
        }

        // Main rudder needle
        if (AngleDegrees is not double angle)
        {
            // No rudder data — show a flat pivot dot.
            canvas.FillColor = tickColor;
            canvas.FillCircle(cx, pivotY, 4f);
            return;
        }

        canvas.StrokeColor = gaugeColor;
        canvas.StrokeSize = 4f;
        canvas.StrokeLineCap = LineCap.Round;
        var (nx, ny) = Point(cx, pivotY, radius, Clamp(angle));
        canvas.DrawLine(cx, pivotY, nx, ny);

        // Pivot dot
        canvas.FillColor = gaugeColor;
        canvas.FillCircle(cx, pivotY, 4.5f);
    }

    /// <summary>
    /// Angles beyond ±35° are pinned to the gauge edge, which lies past the outermost ±30° ticks.
    /// </summary>
    private static double Clamp(double degrees) => Math.Clamp(degrees, -MaxAngle, MaxAngle);

    /// <summary>
    /// Converts polar coordinates (radius, degrees from the center line) to a Cartesian point.
    /// Angle 0° = straight down; positive = right; negative = left.
    /// Formula: x = cx + r·cos(faceAngle), y = cy + r·sin(faceAngle)
    /// where faceAngle = 90° − degrees.
    /// </summary>
    private static (float x, float y) Point(float cx, float cy, float radius, double degrees)
    {
        // Screen y grows downward, so 0° gives cos=0, sin=1, which points straight down. +10°
        // gives 80°, whose positive cosine moves x right.
        double faceAngle = (90.0 - degrees) * Math.PI / 180.0;
        return (cx + (float)(Math.Cos(faceAngle) * radius),
                cy + (float)(Math.Sin(faceAngle) * radius));
    }
}
