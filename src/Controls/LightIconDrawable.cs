/*
 * Draws a power-symbol icon for a light card. When on, it first paints a radial glow with a
 * shadow, then strokes an open ring and a vertical stem in colours chosen from the Glow palette,
 * IsOn and IsDark.
 */
namespace Seltabex.Display.Controls;

using Microsoft.Maui.Graphics;

public class LightIconDrawable : IDrawable
{
    public bool IsOn { get; set; }
    public LightIconType IconType { get; set; } = LightIconType.Cabin;
    public bool IsDark { get; set; } = true;
    internal LightCardView.Palette Glow { get; set; } = LightCardView.Ice;

    public void Draw(ICanvas canvas, RectF rect)
    {
        var offColor = Microsoft.Maui.Graphics.Color.FromArgb(Glow.RingDark);
        var onColor = Microsoft.Maui.Graphics.Color.FromArgb(Glow.RingLight);

        // Rects under 8 px on either side draw nothing, though the palette colours above are still
        // parsed.
        if (rect.Width < 8 || rect.Height < 8) return;

        float cx = rect.Width / 2;
        float cy = rect.Height / 2;
        // For a 100×60 rect the radius is 60 × 0.23 = 13.8, so the stroke below is Max(2, 2.76) =
        // 2.76.
        float iconRadius = Math.Min(rect.Width, rect.Height) * 0.23f;

        var on = IsOn
            ? (IsDark ? offColor : onColor)
            : (IsDark ? Microsoft.Maui.Graphics.Color.FromArgb("#6A7898") : Microsoft.Maui.Graphics.Color.FromArgb("#8A93A8"));

        if (IsOn)
        {
            var glow = new RadialGradientPaint
            {
                StartColor = offColor.WithAlpha(IsDark ? 0.45f : 0.35f),
                EndColor = offColor.WithAlpha(0),
                Center = new Microsoft.Maui.Graphics.Point(0.5, 0.5),
                Radius = 0.5,
            };
            float gr = Math.Min(rect.Width, rect.Height) / 2;
            canvas.SetFillPaint(glow, new RectF(cx - gr, cy - gr, gr * 2, gr * 2));
            canvas.FillCircle(cx, cy, gr);
            // The shadow stays set on the canvas, so the ring and stem drawn next carry the glow
            // too.
            canvas.SetShadow(new SizeF(0, 0), 8, offColor.WithAlpha(0.9f));
        }

        canvas.StrokeColor = on;
        canvas.StrokeSize = Math.Max(2, iconRadius * 0.2f);
        canvas.StrokeLineCap = LineCap.Round;

        // ⏻ ring with a gap at the top, and the stem through the gap.
        var arc = new PathF();
        int segments = 48;
        for (int i = 0; i <= segments; i++)
        {
            // Angles run from -50° to 230° over 49 points. With y pointing down, the 80° left over
            // is centred on -90°, which is the top.
            double ang = (-50.0 + 280.0 * i / segments) * Math.PI / 180;
            var p = new PointF(
                cx + iconRadius * (float)Math.Cos(ang),
                cy + iconRadius * (float)Math.Sin(ang));
            if (i == 0) arc.MoveTo(p); else arc.LineTo(p);
        }
        canvas.DrawPath(arc);
        canvas.DrawLine(cx, cy - iconRadius * 1.15f, cx, cy - iconRadius * 0.15f);

        // Clearing the shadow keeps it from spreading to whatever the canvas draws next.
        canvas.SetShadow(SizeF.Zero, 0, null);
    }
}
