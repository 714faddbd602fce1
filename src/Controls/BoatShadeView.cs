using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Shade across the boat footprint: a cool translucent lift, gradients across
/// the beam and along the length, and a soft inner rim along the hull edge.
/// </summary>
public sealed class BoatShadeView : GraphicsView
{
    private readonly ShadeDrawable _shade = new();

    public BoatShadeView()
    {
        Drawable = _shade;
        InputTransparent = true;
        BackgroundColor = Colors.Transparent;
    }

    /// <summary>
    /// This view has no timer and redraws only from here, so call it whenever the boat rectangle,
    /// profile or theme changes.
    /// </summary>
    public void SetBoat(RectF boat, float[]? profile, bool isDark)
    {
        _shade.Boat = boat;
        _shade.Profile = profile;
        _shade.IsDark = isDark;
        Invalidate();
    }

    private sealed class ShadeDrawable : IDrawable
    {
        public RectF Boat;
        public float[]? Profile;
        public bool IsDark = true;

        public void Draw(ICanvas canvas, RectF rect)
        {
            var b = Boat;
            // An empty rectangle draws nothing. Otherwise the gradients and the width-scaled
            // stroke would have no area to work in.
            if (b.Width <= 0 || b.Height <= 0) return;

            var hull = new PathF();
            // This uses the full outline (inset 1). The water view cuts out a 0.97-inset hull, so
            // the shade overlaps that cut-out edge instead of leaving a gap.
            BoatWaterView.AppendHull(hull, b, Profile, inset: 1.0f);

            // The clip is saved here and dropped by the matching RestoreState at the end, so later
            // drawing on this canvas is not confined to the hull.
            canvas.SaveState();
            canvas.ClipPath(hull, WindingMode.NonZero);

            // Very light cool lift — the deck surface stays visible, never dulled.
            canvas.FillColor = Color.FromArgb("#7FDBFF").WithAlpha(IsDark ? 0.06f : 0.05f);
            canvas.FillRectangle(b);

            // Across the beam: light on the left side, darkening toward the right.
            var dark = Color.FromArgb(IsDark ? "#06122A" : "#1E3A5F");
            // The gradient points are relative to b, so x from 0 to 1 runs across the beam
            // whatever the boat's size.
            canvas.SetFillPaint(new LinearGradientPaint
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
                GradientStops = new PaintGradientStop[]
                {
                    new PaintGradientStop(0.00f, Colors.White.WithAlpha(IsDark ? 0.10f : 0.18f)),
                    new PaintGradientStop(0.45f, Colors.White.WithAlpha(0f)),
                    new PaintGradientStop(0.70f, dark.WithAlpha(IsDark ? 0.10f : 0.06f)),
                    new PaintGradientStop(1.00f, dark.WithAlpha(IsDark ? 0.34f : 0.22f)),
                },
            }, b);
            canvas.FillRectangle(b);

            // Along the length: light at the bow, darkening toward the stern.
            canvas.SetFillPaint(new LinearGradientPaint
            {
                StartPoint = new Point(0.5, 0),
                EndPoint = new Point(0.5, 1),
                GradientStops = new PaintGradientStop[]
                {
                    new PaintGradientStop(0.00f, Colors.White.WithAlpha(IsDark ? 0.05f : 0.10f)),
                    new PaintGradientStop(0.50f, Colors.White.WithAlpha(0f)),
                    new PaintGradientStop(1.00f, dark.WithAlpha(IsDark ? 0.16f : 0.10f)),
                },
            }, b);
            canvas.FillRectangle(b);

            // Soft inner rim defining the vessel edge.
            canvas.StrokeColor = dark.WithAlpha(IsDark ? 0.40f : 0.26f);
            // The stroke is centred on the outline and clipped to the hull, so only its inner half
            // shows. At a 100 px beam that is a 6 px stroke and a 3 px rim.
            canvas.StrokeSize = b.Width * 0.06f;
            canvas.DrawPath(hull);
            canvas.RestoreState();
        }
    }
}
