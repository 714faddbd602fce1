/*
 * Animates a row of bars for an equalizer. While Live, each bar drifts toward random heights;
 * otherwise it settles to a low resting height. Step advances one frame and returns whether
 * another frame is needed, and Draw paints the current levels.
 */
namespace Seltabex.Display.Views;

internal sealed class EqualizerDrawable : Microsoft.Maui.Graphics.IDrawable
{
    private readonly float[] _level;
    private readonly float[] _target;
    private readonly Random _random = new();
    private int _frame;

    public EqualizerDrawable(int bars)
    {
        _level = new float[bars];
        _target = new float[bars];
        for (int i = 0; i < bars; i++) _level[i] = _target[i] = 0.12f;
    }

    public Microsoft.Maui.Graphics.Color BarColor { get; set; } = Microsoft.Maui.Graphics.Colors.White;
    public bool Live { get; set; }

    public bool Step()
    {
        _frame++;
        for (int i = 0; i < _level.Length; i++)
        {
            // Each bar picks a new target every 8 frames, and the i*3 offset staggers the bars.
            // For example, bar 0 changes at frames 8 and 16, and bar 1 at frames 5 and 13.
            if (Live && (_frame + i * 3) % 8 == 0)
                _target[i] = 0.22f + (float)_random.NextDouble() * 0.78f;
            if (!Live) _target[i] = 0.12f;
        }
        bool moving = false;
        for (int i = 0; i < _level.Length; i++)
        {
            float diff = _target[i] - _level[i];
            if (Math.Abs(diff) > 0.002f) moving = true;
            // Each frame covers 22% of the remaining distance, so motion eases out. Step reports
            // movement until every gap is within 0.002.
            _level[i] += diff * 0.22f;
        }
        return moving || Live;
    }

    public void Draw(Microsoft.Maui.Graphics.ICanvas canvas, Microsoft.Maui.Graphics.RectF r)
    {
        int bars = _level.Length;
        float gap = Math.Min(7f, r.Width / (bars * 2.2f));
        // The gap is capped at 7 and the bar width at 8. For a width of 100 and 5 bars, the gap is
        // min(7, 9.09) = 7 and the bar width is min(8, 14.4) = 8.
        float barW = Math.Min(8f, (r.Width - gap * (bars - 1)) / bars);
        for (int i = 0; i < bars; i++)
        {
            // The minimum height is the bar width, so a resting bar still draws as a full rounded
            // pill.
            float h = Math.Max(barW, r.Height * _level[i]);
            float x = r.Left + i * (barW + gap);
            canvas.FillColor = BarColor.WithAlpha(BarColor.Alpha * (i % 2 == 0 ? 0.92f : 0.68f));
            canvas.FillRoundedRectangle(x, r.Bottom - h, barW, h, barW / 2f);
        }
    }
}
