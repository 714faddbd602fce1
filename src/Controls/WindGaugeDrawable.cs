/*
 * Draws a nautical wind gauge on a MAUI canvas from a nullable speed, a nullable angle and a
 * palette flag. Draw sizes everything from the smaller half-dimension of the rect and paints in
 * layers: glow, coloured side arcs, ring, ticks and labels, the 0° triangle, the needle, then the
 * centre text. Angles are wrapped into 0–360 for the needle and shown folded to 0–180, with colour
 * marking the side. ScreenAngle is the single conversion from gauge degrees to canvas radians,
 * used by the ticks, the needle and Arc.
 */
using Microsoft.Maui.Graphics;
namespace Seltabex.Display.Controls;
/// <summary>
/// Nautical wind instrument. Scale 0–180° on each side; port (red) on the left,
/// starboard (green) on the right; 0° straight ahead.
/// </summary>
public class WindGaugeDrawable : IDrawable
{
    static readonly Color Port = Color.FromArgb("#E06B6B");
    static readonly Color Starboard = Color.FromArgb("#6BC97A");

    /// <summary>True selects the dark palette; switching re-colours on the next draw.</summary>
    public bool IsDark { get; set; } = true;

    public double? SpeedKnots { get; set; }
    /// <summary>Wind angle in degrees, 0 = ahead; null = blank.</summary>
    public double? AngleDegrees { get; set; }

    public void Draw(ICanvas canvas, RectF rect)
    {
        float cx = rect.Width / 2f;
        float cy = rect.Height / 2f;
        // The radius keeps a 10-unit margin. For a 200×120 rect, cx=100, cy=60 and r=50, so
        // showText is false and ticks fall every 30°.
        float r = Math.Min(cx, cy) - 10f;
        if (r <= 10) return;
        bool showText = r > 70;

        // Palette depends on IsDark.
        Color accent = IsDark ? Color.FromArgb("#C8A96E") : Color.FromArgb("#D97706");
        Color textDim = IsDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6480");
        Color textMid = IsDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#7A849C");
        Color tick = IsDark ? Color.FromArgb("#3A4460") : Color.FromArgb("#C3CAD8");
        Color textHi = IsDark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#0F1A2E");

        // Ring thickness is 7% of the radius with a floor of 3, so r=100 gives t=7; most other
        // sizes below derive from it.
        float t = Math.Max(3f, r * 0.07f);

        // The double modulo wraps negatives too: -30 % 360 = -30, plus 360 = 330, and % 360 leaves
        // 330.
        double? deg = AngleDegrees is { } ? ((AngleDegrees.Value % 360 + 360) % 360) : null;
        // Within half a degree of dead ahead the accent colour is used. Above 180 is the port
        // side, so 330 gives Port and 45 gives Starboard.
        Color tc = deg is { } d && d > 0.5 && d < 359.5 ? (d > 180 ? Port : Starboard) : accent;

        // The early return above happens before SaveState, so every path that saves state also
        // reaches RestoreState at the end.
        canvas.SaveState();

        // Soft glow behind the dial.
        var glow = new RadialGradientPaint
        {
            StartColor = IsDark ? Color.FromArgb("#1B2850") : accent.WithAlpha(0.14f),
            EndColor = IsDark ? Color.FromArgb("#001B2850") : accent.WithAlpha(0f),
            Center = new Point(0.5, 0.42),
            Radius = 0.5f,
        };
        float ext = r + 10;
        // The fill rect matches the circle's bounds, so the gradient's relative centre (0.5, 0.42)
        // sits just above the dial centre.
        canvas.SetFillPaint(glow, new RectF(cx - ext, cy - ext, ext * 2, ext * 2));
        canvas.FillCircle(cx, cy, ext);

        canvas.StrokeLineCap = LineCap.Butt;

        // Two muted side arcs: port on the left, starboard on the right.
        float arcR = r + t + 2;
        // The ring's stroke reaches out to r + t/2, so arcR = r + t + 2 keeps the side arcs clear
        // of it. Starboard covers 20–60°, and port covers 300–340°, which is 20–60° on the left.
        canvas.StrokeSize = Math.Max(2.5f, t * 0.55f);
        canvas.StrokeColor = Starboard.WithAlpha(IsDark ? 0.9f : 1f);
        Arc(canvas, cx, cy, arcR, 20, 60);
        canvas.StrokeColor = Port.WithAlpha(IsDark ? 0.9f : 1f);
        Arc(canvas, cx, cy, arcR, 300, 340);

        // Background ring.
        canvas.StrokeColor = IsDark ? Color.FromArgb("#1A2240") : Color.FromArgb("#DCE1EC");
        canvas.StrokeSize = t;
        canvas.DrawCircle(cx, cy, r);

        // Ticks every 10° (every 30° on small dials), heavier every 30°; 0° marked accent.
        float tickRStart = r - t * 0.5f - 3;
        float labelR = Math.Max(9f, r * 0.11f);
        for (int a = 0; a < 360; a += showText ? 10 : 30)
        {
            // With the 30° step every tick passes this test, so small dials draw only heavy ticks.
            bool med = a % 30 == 0;
            float sa = ScreenAngle(a);
            float len = med ? r * 0.11f : r * 0.06f;
            canvas.StrokeColor = a == 0 ? accent : med ? textMid : tick;
            canvas.StrokeSize = med ? 2f : 1f;
            canvas.DrawLine(cx + tickRStart * MathF.Cos(sa), cy + tickRStart * MathF.Sin(sa),
                            cx + (tickRStart - len) * MathF.Cos(sa), cy + (tickRStart - len) * MathF.Sin(sa));
            if (showText && med && a != 0)
            {
                // Labels sit just inside the inner end of each heavy tick.
                float lr = tickRStart - len - labelR * 0.9f;
                canvas.FontColor = textDim;
                canvas.FontSize = labelR;
                canvas.Font = Font.Default;
                // Right-side angles print as-is and left-side ones fold, so the tick at 300 is
                // labelled 60.
                canvas.DrawTextCentered((a <= 180 ? a : 360 - a).ToString(), cx + lr * MathF.Cos(sa), cy + lr * MathF.Sin(sa), labelR, labelR * 4);
            }
        }

        // 0° triangle above the ring.
        canvas.FillColor = accent;
        var tri = new PathF();
        float ty = cy - r - t - (showText ? 12 : 6);
        float tw = showText ? 7f : 4f;
        // The apex touches the ring's outer edge and the base lies further out, so the triangle
        // points inward at 0°.
        tri.MoveTo(cx, cy - r - t * 0.5f - 1);
        tri.LineTo(cx - tw, ty);
        tri.LineTo(cx + tw, ty);
        tri.Close();
        canvas.FillPath(tri);

        // Needle: a faint tail inside the ring, then a shadowed shaft reaching past it.
        if (deg is { } d2)
        {
            float rad = ScreenAngle(d2);
            // The shaft runs from just inside the ring to beyond its outer edge; the faint tail
            // covers the span from tailR inward of that.
            float hubR = r - t * 1.6f;
            float tipR = r + t * 1.4f;
            canvas.StrokeColor = tc.WithAlpha(0.35f);
            canvas.StrokeSize = Math.Max(1.5f, t * 0.25f);
            canvas.StrokeLineCap = LineCap.Round;
            float tailR = showText ? r * 0.55f : r * 0.25f;
            canvas.DrawLine(cx + tailR * MathF.Cos(rad), cy + tailR * MathF.Sin(rad),
                            cx + hubR * MathF.Cos(rad), cy + hubR * MathF.Sin(rad));
            // A zero offset makes the shadow a glow around the shaft in the side colour.
            canvas.SetShadow(new SizeF(0f, 0f), IsDark ? 8f : 6f, IsDark ? tc : tc.WithAlpha(0.6f));
            canvas.StrokeColor = IsDark ? Colors.White : Color.FromArgb("#0F1A2E");
            canvas.StrokeSize = Math.Max(3f, t * 0.6f);
            canvas.DrawLine(cx + hubR * MathF.Cos(rad), cy + hubR * MathF.Sin(rad),
                            cx + tipR * MathF.Cos(rad), cy + tipR * MathF.Sin(rad));
            // The shadow is cleared here so the centre text drawn next is not shadowed.
            canvas.SetShadow(SizeF.Zero, 0f, null);
        }

        // Centre text: speed above the centre, angle below.
        canvas.Font = Font.Default;
        if (showText)
        {
            // A null speed shows "--", but the "kn" unit is still drawn below it.
            string spd = SpeedKnots is { } s ? s.ToString("0.0") : "--";
            float spdPx = r * 0.30f;
            canvas.FontColor = textHi;
            canvas.FontSize = spdPx;
            canvas.DrawTextCentered(spd, cx, cy - r * 0.06f, spdPx, r * 2);
            float hw = Math.Max(10f, r * 0.12f);
            canvas.FontColor = textDim;
            canvas.FontSize = hw;
            canvas.DrawTextCentered("kn", cx, cy + r * 0.22f, hw, r * 2);
            if (deg is { } a2)
            {
                // The same 0–180 fold as the tick labels, so 350 reads 10°, coloured red by tc.
                double ab = a2 <= 180 ? a2 : 360 - a2;
                canvas.FontColor = tc;
                canvas.FontSize = hw * 1.25f;
                canvas.DrawTextCentered($"{ab:0}°", cx, cy + r * 0.44f, hw * 1.25f, r * 2);
            }
        }
        else if (deg is { } a3)
        {
            // Small dials skip the speed and show only the folded angle, larger and centred.
            double ab = a3 <= 180 ? a3 : 360 - a3;
            float npx = r * 0.36f;
            canvas.FontColor = tc;
            canvas.FontSize = npx;
            canvas.DrawTextCentered($"{ab:0}°", cx, cy, npx, r * 2);
        }

        canvas.RestoreState();
    }

    // Clock degrees (0 = ahead) to screen angle: 0° up, clockwise.
    static float ScreenAngle(double deg) => (float)((deg - 90) * Math.PI / 180.0);

    static void Arc(ICanvas canvas, float cx, float cy, float r, double fromDeg, double toDeg)
    {
        var p = new PathF();
        // The segment count is 1.5 per degree with a minimum of 2, so each 40° side arc becomes 60
        // straight segments.
        int n = Math.Max(2, (int)((toDeg - fromDeg) * 1.5));
        for (int i = 0; i <= n; i++)
        {
            float sa = ScreenAngle(fromDeg + (toDeg - fromDeg) * i / n);
            float x = cx + r * MathF.Cos(sa), y = cy + r * MathF.Sin(sa);
            if (i == 0) p.MoveTo(x, y); else p.LineTo(x, y);
        }
        canvas.DrawPath(p);
    }
}
