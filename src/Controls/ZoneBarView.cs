/*
 * Set stores the reading, the range and the chosen fill colour in the private drawable, then
 * invalidates. Draw paints a rounded track, and a rounded fill only when there is a reading and
 * Max exceeds Min.
 */
namespace Seltabex.Display.Controls;

/// <summary>
/// Tynd vandret bjælke for en måling mellem min og max; fyldet får farven fra den zone
/// målingen ligger i (ellers standardfarven). Uden måling vises kun sporet.
/// </summary>
public sealed class ZoneBarView : GraphicsView
{
    private readonly ZoneBarDrawable _drawable = new();

    public ZoneBarView()
    {
        HeightRequest = 6;
        Drawable = _drawable;
    }

    public void Set(double? value, double min, double max, IReadOnlyList<GaugeZone> zones, Color defaultFill)
    {
        _drawable.Value = value;
        _drawable.Min = min;
        _drawable.Max = max;
        // A zone runs from From inclusive to To exclusive, and the first match wins; a value in no
        // zone uses defaultFill.
        _drawable.Fill = value is { } v && zones.FirstOrDefault(z => v >= z.From && v < z.To) is { } zone ? zone.Color : defaultFill;
        Invalidate();
    }

    private sealed class ZoneBarDrawable : IDrawable
    {
        public double? Value;
        public double Min, Max = 1;
        public Color Fill = Colors.Green;

        public void Draw(ICanvas canvas, RectF rect)
        {
            bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;
            float r = rect.Height / 2f;
            canvas.FillColor = dark ? Color.FromArgb("#1E2A3A") : Color.FromArgb("#E2E6EE");
            canvas.FillRoundedRectangle(rect, r);
            if (Value is not double v || Max <= Min) return;
            float f = (float)Math.Clamp((v - Min) / (Max - Min), 0, 1);
            canvas.FillColor = Fill;
            // Example: Min 0, Max 100 and value 25 on a rect 200 wide give a fill 50 wide. The
            // width never drops below the height, so a tiny value still shows a round dot.
            canvas.FillRoundedRectangle(new RectF(rect.X, rect.Y, Math.Max(rect.Height, rect.Width * f), rect.Height), r);
        }
    }
}
