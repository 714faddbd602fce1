/*
 * Draws a rounded 10-pixel load bar as a theme-coloured track, then, if a fraction is set, a fill
 * coloured by load level and an optional percentage label.
 */
namespace Seltabex.Display.Controls;

/// <summary>
/// Dünn gerundete Belastungsleiste (0..1). Farbe grün -> gelb -> rot bei hoher Last.
/// </summary>
internal sealed class LoadBarDrawable : IDrawable
{
    public double? Fraction { get; set; }
    public bool ShowPercent { get; set; } = true;

    public void Draw(ICanvas canvas, RectF rect)
    {
        bool dark = (Microsoft.Maui.Controls.Application.Current?.RequestedTheme ?? AppTheme.Unspecified) == AppTheme.Dark;
        Color track = dark ? Color.FromArgb("#1E3240") : Color.FromArgb("#D6E6F0");
        // Reserves 28 pixels when the label is shown so that bar and label are centred together.
        float trackH = ShowPercent ? 28f : 10f;
        float y = rect.Y + MathF.Max(0, (rect.Height - trackH) / 2f);
        var bar = new RectF(rect.X + 2f, y, rect.Width - 4f, 10f);

        canvas.FillColor = track;
        canvas.FillRoundedRectangle(bar, 5f);

        if (Fraction is not double f) return;
        float w = (float)Math.Clamp(f, 0d, 1d);
        // The colour uses the unclamped value, so 0.95 gives red, 0.75 amber and anything below
        // 0.7 green.
        canvas.FillColor = f >= 0.9 ? Color.FromArgb("#E05A4F")
            : f >= 0.7 ? Color.FromArgb("#D9A13B")
            : (dark ? Color.FromArgb("#5FB98A") : Color.FromArgb("#2E9C66"));
        // A positive fill is at least 10 pixels wide so the 5-pixel corners stay round.
        if (w > 0)
            canvas.FillRoundedRectangle(new RectF(bar.X, bar.Y, Math.Max(10f, bar.Width * w), 10f), 5f);

        if (!ShowPercent) return;
        canvas.FontColor = dark ? Color.FromArgb("#9FB3C0") : Color.FromArgb("#4A6475");
        canvas.FontSize = 11;
        // The label rounds the raw fraction, so 1.234 shows "123 %" while the bar is only full.
        canvas.DrawString($"{Math.Round(f * 100):0} %", rect.X, bar.Bottom + 4f, rect.Width, 14f,
            HorizontalAlignment.Center, VerticalAlignment.Top);
    }
}
