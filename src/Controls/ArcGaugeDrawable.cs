using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;

namespace Seltabex.Display.Controls;

/// <summary>
/// Instrument-grade circular gauge used on the Cabin & Systems dashboard. The
/// dial spans a 270° arc (from 7:30 to 4:30) with:
/// <list type="bullet">
/// <item><description>a background track with a glowing sweep up to the
/// current value,</description></item>
/// <item><description>coloured zone stripes (green / amber / red) just outside
/// the track,</description></item>
/// <item><description>tick marks at each major division plus minor ticks,
/// optional major-value labels drawn just inside the arc and a large numeric
/// readout in the hub,</description></item>
/// <item><description>both light and dark palettes, chosen by
/// <see cref="IsDark"/>.</description></item>
/// </list>
/// </summary>
public class ArcGaugeDrawable : IDrawable
{
    /// <summary>
    /// Angles are in screen space with y pointing down, so increasing degrees turn clockwise: 135°
    /// is lower-left and 135 + 270 = 405° (45°) is lower-right.
    /// </summary>
    private const float StartDeg = 135f; // lower-left, 7:30 o'clock
    private const float SweepDeg = 270f;

    public double Value { get; set; }
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100d;

    /// <summary>Major division step. When &lt;= 0 the span is split into 10 divisions.</summary>
    public double MajorStep { get; set; }

    /// <summary>Minor division step. When &lt;= 0 major/2 is used.</summary>
    public double MinorStep { get; set; }
    public string Unit { get; set; } = "";
    public string Caption { get; set; } = "";

    /// <summary>Sweep colour used when no <see cref="Zones"/> entry matches the value.</summary>
    public Color GaugeColor { get; set; } = Color.FromArgb("#C8A96E");

    /// <summary>Divisor applied to the printed scale labels.</summary>
    public double LabelDivisor { get; set; } = 1d;
    public bool ShowValueText { get; set; } = true;

    /// <summary>Decimal places for the readout; &lt;0 trims to a tidy default.</summary>
    public int Decimals { get; set; } = -1;

    /// <summary>False = no signal ("--"); no active zone, sweep or needle is drawn.</summary>
    public bool HasValue { get; set; } = true;

    /// <summary>Colour bands across the arc (green/amber/red).</summary>
    public IReadOnlyList<GaugeZone> Zones { get; set; } = Array.Empty<GaugeZone>();

    /// <summary>True when the dashboard palette is dark.</summary>
    public bool IsDark { get; set; } = true;

    /// <summary>Numeric legends at the major ticks, just inside the arc; off for in-card mini gauges.</summary>
    public bool ShowScaleLabels { get; set; }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        float cx = dirtyRect.Width / 2f, cy = dirtyRect.Height / 2f;
        // The 14 px margin leaves room outside the track for the zone stripes and the needle
        // overhang.
        float radius = Math.Min(cx, cy) - 14f;
        // This returns before SaveState, so skipping a tiny dial never leaves the canvas state
        // unbalanced.
        if (radius <= 10) return;

        double span = MaxValue - MinValue;
        // A zero or inverted range becomes 1 so the divisions below stay finite; every value then
        // pins to one end of the arc.
        if (span <= 0d) span = 1d;

        // Out-of-range values clamp to the arc ends. With a 0–100 scale, 50 maps to 135 + 135 =
        // 270°, the top of the dial.
        float AngleAt(double v)
            => StartDeg + SweepDeg * (float)Math.Clamp((v - MinValue) / span, 0d, 1d);

        float fraction = HasValue
            ? (float)Math.Clamp((Value - MinValue) / span, 0d, 1d)
            : 0f;

        // Zone bounds are inclusive and the first match wins. With touching bands such as 95–105
        // and 105–200, a value of exactly 105 takes the earlier band.
        GaugeZone? activeZone = HasValue
            ? Zones.FirstOrDefault(z => Value >= z.From && Value <= z.To)
            : null;

        Color sweepColor = activeZone?.Color ?? GaugeColor;
        float trackWidth = Math.Max(4f, radius * 0.07f);

        canvas.SaveState();

        // Soft radial backdrop behind the dial.
        var backdrop = new RadialGradientPaint
        {
            StartColor = IsDark
                ? Color.FromArgb("#1B2850")
                : sweepColor.WithAlpha(0.14f),
            EndColor = IsDark
                ? Color.FromArgb("#001B2850")
                : sweepColor.WithAlpha(0f),
            Center = new Point(0.5, 0.42),
            Radius = 0.5
        };
        // The paint rect is the circle's bounding box, so the gradient's relative Center (0.5,
        // 0.42) and Radius 0.5 land on the dial, glowing slightly above centre.
        canvas.SetFillPaint(backdrop, new RectF(cx - radius - 10f, cy - radius - 10f,
            (radius + 10f) * 2f, (radius + 10f) * 2f));
        canvas.FillCircle(cx, cy, radius + 10f);

        // ===== coloured zone arcs (green / amber / red) =====
        canvas.StrokeLineCap = LineCap.Butt;
        canvas.StrokeSize = Math.Max(3f, trackWidth * 0.55f);
        foreach (GaugeZone z in Zones)
        {
            // Zones are clipped to the scale. One lying wholly outside collapses to under half a
            // degree and is skipped.
            float z0 = AngleAt(Math.Max(z.From, MinValue));
            float z1 = AngleAt(Math.Min(z.To, MaxValue));
            if (z1 - z0 < 0.5f) continue;
            canvas.StrokeColor = z.Color.WithAlpha(IsDark ? 0.9f : 1f);
            DrawArc(canvas, cx, cy, radius + trackWidth + 3f, z0, z1 - z0);
        }

        // ===== background track =====
        canvas.StrokeLineCap = LineCap.Square;
        canvas.StrokeColor = IsDark
            ? Color.FromArgb("#1A2240")
            : Color.FromArgb("#DCE1EC");
        canvas.StrokeSize = trackWidth;
        DrawArc(canvas, cx, cy, radius, StartDeg, SweepDeg);

        // ===== active value sweep with neon glow =====
        if (fraction > 0f)
        {
            // The shadow is cleared right after the sweep so the ticks, labels and readout drawn
            // later do not glow.
            canvas.SetShadow(new SizeF(0, 0), trackWidth * (IsDark ? 1.6f : 1.3f),
                sweepColor.WithAlpha(IsDark ? 0.55f : 0.45f));
            canvas.StrokeColor = sweepColor;
            canvas.StrokeSize = trackWidth;
            DrawArc(canvas, cx, cy, radius, StartDeg, SweepDeg * fraction);
            canvas.SetShadow(SizeF.Zero, 0f, null);
        }

        // ===== tick marks =====
        double major = MajorStep > 0 ? MajorStep : span / 10d;
        double minor = MinorStep > 0 ? MinorStep : major / 2d;

        Color tickLabel = IsDark
            ? Color.FromArgb("#8A9AB8")
            : Color.FromArgb("#5A6480");
        Color tickMajor = IsDark
            ? Color.FromArgb("#8A9AB8")
            : Color.FromArgb("#7A849C");
        Color tickMinor = IsDark
            ? Color.FromArgb("#3A4460")
            : Color.FromArgb("#C3CAD8");

        float tickInner = radius - trackWidth * 0.5f - 3f;
        float fontSize = Math.Max(9f, radius * 0.13f);

        // No ticks are drawn when the count rounds to 0 or exceeds 200. The defaults give 10 major
        // and 20 minor intervals.
        int nMinor = (int)Math.Round(span / minor);
        if (nMinor > 0 && nMinor <= 200)
        {
            // The loop is inclusive, so both end ticks are drawn. A final tick past MaxValue
            // clamps onto the end of the arc.
            for (int i = 0; i <= nMinor; i++)
            {
                double v = MinValue + i * minor;
                // The tolerance absorbs floating-point error in i * minor. If major is not a
                // multiple of minor, only ticks that coincide with it count as major.
                bool isMajor = Math.Abs((v - MinValue) / major - Math.Round((v - MinValue) / major)) < 1e-6;
                float deg = AngleAt(v);
                float rad = deg * MathF.PI / 180f;
                float len = isMajor ? radius * 0.13f : radius * 0.07f;

                canvas.StrokeColor = isMajor ? tickMajor : tickMinor;
                canvas.StrokeSize = isMajor ? 2f : 1f;
                canvas.DrawLine(
                    cx + tickInner * MathF.Cos(rad), cy + tickInner * MathF.Sin(rad),
                    cx + (tickInner - len) * MathF.Cos(rad), cy + (tickInner - len) * MathF.Sin(rad));

                if (isMajor && ShowScaleLabels)
                {
                    float labelR = tickInner - len - fontSize * 0.9f;
                    double raw = v / LabelDivisor;
                    // Labels keep at most one decimal. With LabelDivisor 1000, a tick at 1500
                    // prints "1.5" and one at 2000 prints "2".
                    double rounded = Math.Round(raw * 10.0) / 10.0;
                    string txt = rounded.ToString("0.#");
                    canvas.FontColor = tickLabel;
                    canvas.FontSize = fontSize;
                    canvas.Font = Microsoft.Maui.Graphics.Font.Default;
                    canvas.DrawTextCentered(txt, cx + labelR * MathF.Cos(rad), cy + labelR * MathF.Sin(rad),
                        fontSize, fontSize * 4f);
                }
            }
        }

        // ===== needle with glow =====
        if (HasValue)
        {
            float needleRad = AngleAt(Value) * MathF.PI / 180f;
            float needleInner = radius - trackWidth * 1.6f;
            float needleOuter = radius + trackWidth * 1.4f;
            canvas.SetShadow(new SizeF(0, 0), IsDark ? 8f : 6f,
                IsDark ? sweepColor : sweepColor.WithAlpha(0.6f));
            canvas.StrokeColor = IsDark ? Colors.White : Color.FromArgb("#0F1A2E");
            canvas.StrokeSize = Math.Max(3f, trackWidth * 0.6f);
            canvas.StrokeLineCap = LineCap.Square;
            canvas.DrawLine(
                cx + needleInner * MathF.Cos(needleRad),
                cy + needleInner * MathF.Sin(needleRad),
                cx + needleOuter * MathF.Cos(needleRad),
                cy + needleOuter * MathF.Sin(needleRad));
            canvas.SetShadow(SizeF.Zero, 0f, null);
        }

        // ===== central numeric readout =====
        if (ShowValueText)
        {
            string text;
            if (!HasValue)
            {
                text = "--";
            }
            else if (Decimals >= 0)
            {
                text = Value.ToString($"F{Decimals}");
            }
            else
            {
                // 12.0 shows as "12" and 12.34 as "12.3".
                text = Value.ToString("0.#");
            }

            // The readout is smaller when scale labels occupy the inside of the arc.
            float textSize = radius * (ShowScaleLabels ? 0.3f : 0.36f);
            float maxInner = radius * (ShowScaleLabels ? 1.05f : 1.3f);
            SizeF measured = canvas.GetStringSize(text, Microsoft.Maui.Graphics.Font.Default, textSize);
            // This scales the text to fit. A 150 px measurement against a 100 px limit shrinks the
            // size by 2/3.
            if (measured.Width > maxInner)
            {
                textSize *= maxInner / measured.Width;
            }

            canvas.FontColor = activeZone != null ? activeZone.Color : (IsDark
                ? Color.FromArgb("#E8EDF5")
                : Color.FromArgb("#0F1A2E"));
            canvas.FontSize = textSize;
            canvas.Font = Microsoft.Maui.Graphics.Font.Default;
            canvas.DrawTextCentered(text, cx, cy + radius * 0.04f, textSize, radius * 2f);

            float unitSize = Math.Max(10f, radius * 0.15f);
            canvas.FontColor = IsDark
                ? Color.FromArgb("#8A9AB8")
                : Color.FromArgb("#5A6480");
            canvas.FontSize = unitSize;
            canvas.DrawTextCentered(Unit, cx, cy + radius * 0.34f, unitSize, radius * 2f);

            if (!string.IsNullOrEmpty(Caption))
            {
                canvas.FontColor = IsDark
                    ? Color.FromArgb("#C8A96E")
                    : Color.FromArgb("#B07A1C");
                canvas.FontSize = unitSize;
                canvas.DrawTextCentered(Caption, cx, cy + radius * (ShowScaleLabels ? 0.9f : 0.58f), unitSize,
                    radius * 2f);
            }
        }

        canvas.RestoreState();
    }

    private static void DrawArc(ICanvas canvas, float cx, float cy, float r, float startDeg, float sweepDeg)
    {
        // Approximate the arc with short line segments.
        var path = new PathF();
        // This uses about 1.5 segments per degree, so a full 270° sweep needs 405 segments. Any
        // sweep gets at least 2.
        int steps = Math.Max(2, (int)(sweepDeg * 1.5f));
        for (int i = 0; i <= steps; i++)
        {
            float deg = startDeg + sweepDeg * i / steps;
            float rad = deg * MathF.PI / 180f;
            float x = cx + r * MathF.Cos(rad);
            float y = cy + r * MathF.Sin(rad);
            if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
        }
        canvas.DrawPath(path);
    }
}
