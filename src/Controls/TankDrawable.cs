/*
 * Draws a fuel tank as a rounded container that fills from the bottom in proportion to Percent,
 * with the liquid surface optionally tilted by HeelDegrees. Draw works out the effective tilt and
 * hands it to DrawTank. DrawTank derives every size from the rectangle's width and paints in
 * layers: outer glow, filler neck, glass body, clipped liquid with a surface highlight, sheen, rim
 * and ticks. IsDark picks the container colours. FuelColor is set by the caller, for example from
 * FuelColorFor.
 */
namespace Seltabex.Display.Controls;

/// <summary>
/// Premium horizontal tank gauge: a rounded glass container that fills like
/// liquid with a soft highlight and a surface line, theme adaptive.
/// </summary>
public class TankDrawable : IDrawable
{
    /// <summary>
    /// At 90 percent or below the heel applies in full; above it, it shrinks linearly to zero at
    /// 100.
    /// </summary>
    public const double FullHeelFillPercent = 90;

    public double Percent { get; set; } = 100;
    public Color FuelColor { get; set; } = Color.FromArgb("#C8A96E");
    public bool IsDark { get; set; } = true;
    /// <summary>
    /// Null means a level surface. A positive value raises the liquid at the right edge and lowers
    /// it at the left.
    /// </summary>
    public double? HeelDegrees { get; set; }

    /// <summary>
    /// Above 50 the colour depends on the theme, above 25 it is a second colour, and at 25 or below
    /// a third; exactly 50 gets the second colour.
    /// </summary>
    public static Color FuelColorFor(double percent, bool isDark) =>
        percent > 50 ? Color.FromArgb(isDark ? "#C8A96E" : "#D97706")
      : percent > 25 ? Color.FromArgb("#E8A040")
                     : Color.FromArgb("#E85050");

    public void Draw(ICanvas canvas, RectF rect)
    {
        // Above FullHeelFillPercent the tilt fades out until the tank is full.
        double damping = Percent <= FullHeelFillPercent ? 1 : Math.Max(0, (100 - Percent) / 10);
        // An empty tank is never tilted.
        double heel = HeelDegrees is double degrees && Percent > 0 ? degrees * damping : 0;
        DrawTank(canvas, rect, heel);
    }

    void DrawTank(ICanvas canvas, RectF rect, double heel)
    {
        // Scale factor relative to a 110-unit-wide tank; a 220-wide rect gives 2, clamped to 1.5.
        float s = Math.Clamp(rect.Width / 110f, 0.3f, 1.5f);
        float nozzle = Math.Max(3, 8 * s), inset = Math.Max(2, 4 * s);
        // The container starts below the inset plus the neck height, leaving room for the neck
        // above it.
        float left = inset, top = inset + nozzle;
        float w = rect.Width - inset * 2;
        float h = rect.Height - top - inset;
        // Nothing is drawn when the rect is too small to hold a container.
        if (w <= 4 || h <= 4) return;

        // Corner radius is 20 percent of the width, capped at 16.
        float r = Math.Min(w * 0.2f, 16f);
        // Example: Percent 50 with h 80 gives a 40-unit fill; out-of-range percents are clamped
        // first.
        float fillH = (float)(Math.Clamp(Percent, 0, 100) / 100) * h;
        float bottom = top + h;

        var edge = IsDark ? Color.FromArgb("#0C1428") : Color.FromArgb("#F2F4F8");
        var rim = IsDark ? Color.FromArgb("#2A3A60") : Color.FromArgb("#AEB8D0");
        var tick = IsDark ? Color.FromArgb("#3A4868") : Color.FromArgb("#B8C2D6");

        var container = RoundRectPath(left, top, w, h, r);

        // Paired with the final RestoreState, so the caller's canvas state is left unchanged.
        canvas.SaveState();

        // Outer glow around the container.
        if (fillH > 0)
        {
            canvas.SetShadow(new SizeF(0, 0), 14f * s, FuelColor.WithAlpha(IsDark ? 0.35f : 0.25f));
            canvas.FillColor = edge;
            canvas.FillPath(container);
            // The shadow is cleared so later fills do not glow.
            canvas.SetShadow(SizeF.Zero, 0f, null);
        }

        // Filler neck on top of the container.
        float neckW = w * 0.32f;
        canvas.FillColor = rim;
        // The neck is drawn before the glass body, so the part that reaches r * 0.3 into the
        // container is painted over.
        canvas.FillRoundedRectangle(left + (w - neckW) / 2f, top - nozzle, neckW, nozzle + r * 0.3f,
            Math.Min(3f, nozzle / 2f));

        // Glass body.
        canvas.SetFillPaint(new LinearGradientPaint
        {
            StartColor = IsDark ? Color.FromArgb("#121C36") : Colors.White,
            EndColor = edge,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        }, new RectF(left, top, w, h));
        canvas.FillPath(container);

        // Liquid body, clipped to the container; the heel tilts the surface,
        // measured at the container edges.
        if (fillH > 0)
        {
            canvas.SaveState();
            // Clipping makes the straight-sided liquid shape follow the rounded corners.
            canvas.ClipPath(container);

            // Vertical offset of each edge from the centre level. Example: w 100 and heel 10
            // degrees give 50 * tan(10°), about 8.8.
            float tilt = heel == 0 ? 0f : (float)(w / 2 * Math.Tan(heel * Math.PI / 180));
            // Continuing the example with fillH 40: shallow is 31.2 and deep is 48.8, both kept
            // within 0 to h.
            float shallow = Math.Clamp(fillH - tilt, 0, h);
            float deep = Math.Clamp(fillH + tilt, 0, h);
            var liquid = new PathF();
            liquid.MoveTo(left, bottom);
            liquid.LineTo(left + w, bottom);
            liquid.LineTo(left + w, bottom - deep);
            liquid.LineTo(left, bottom - shallow);
            liquid.Close();
            // The gradient spans from the highest surface point down to the bottom.
            float lTop = bottom - Math.Max(shallow, deep);
            canvas.SetFillPaint(new LinearGradientPaint
            {
                StartColor = FuelColor.WithAlpha(0.95f),
                EndColor = FuelColor.WithLuminosity(Math.Max(0, FuelColor.GetLuminosity() - 0.18f)).WithAlpha(0.95f),
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
            }, new RectF(left, lTop, w, bottom - lTop));
            canvas.FillPath(liquid);

            // Thin highlight along the meniscus.
            if (shallow < h || deep < h)
            {
                canvas.StrokeColor = Colors.White.WithAlpha(IsDark ? 0.45f : 0.65f);
                canvas.StrokeSize = Math.Max(1f, 2 * s);
                canvas.DrawLine(left, bottom - shallow, left + w, bottom - deep);
            }

            canvas.RestoreState();
        }

        // Glass sheen across the whole container.
        canvas.SaveState();
        canvas.ClipPath(container);
        canvas.SetFillPaint(new LinearGradientPaint
        {
            StartColor = Colors.White.WithAlpha(IsDark ? 0.1f : 0.45f),
            EndColor = Colors.White.WithAlpha(0f),
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
        }, new RectF(left, top, w * 0.35f, h));
        // A vertical strip from 8 to 30 percent of the width, inset by half the radius at the top
        // and bottom.
        canvas.FillRectangle(left + w * 0.08f, top + r * 0.5f, w * 0.22f, h - r);
        canvas.RestoreState();

        // Rim and major graduation ticks.
        canvas.StrokeColor = rim;
        canvas.StrokeSize = Math.Max(1f, 1.5f * s);
        canvas.DrawPath(container);

        canvas.StrokeColor = tick;
        canvas.StrokeSize = 1f;
        // The tick length is 12 percent of the width with a minimum of 3; the halfway tick is 1.5
        // times longer.
        float tickW = Math.Max(3, w * 0.12f);
        foreach (var pct in new[] { 0.25f, 0.5f, 0.75f })
        {
            float ty = bottom - pct * h;
            float len = pct == 0.5f ? tickW * 1.5f : tickW;
            canvas.DrawLine(left, ty, left + len, ty);
            canvas.DrawLine(left + w - len, ty, left + w, ty);
        }

        canvas.RestoreState();
    }

    /// <summary>
    /// Each corner is a quadratic curve whose control point is the square corner itself.
    /// </summary>
    static PathF RoundRectPath(float x, float y, float w, float h, float r)
    {
        var p = new PathF();
        p.MoveTo(x + r, y);
        p.LineTo(x + w - r, y);
        p.QuadTo(x + w, y, x + w, y + r);
        p.LineTo(x + w, y + h - r);
        p.QuadTo(x + w, y + h, x + w - r, y + h);
        p.LineTo(x + r, y + h);
        p.QuadTo(x, y + h, x, y + h - r);
        p.LineTo(x, y + r);
        p.QuadTo(x, y, x + r, y);
        p.Close();
        return p;
    }
}
