/*
 * Draws a horizontal compass tape spanning Spand degrees around Shown. It has a tick every 10
 * degrees, a label every 30, a dot for WaypointBearing, and a fixed centre line with the rounded
 * heading. With no heading it draws only a placeholder.
 */
namespace Seltabex.Display.Views;

/// <summary>Kompasbåndet øverst på kortet: skalaen rundt om den viste kurs, med markering af næste waypoint.</summary>
public sealed class CompassTapeDrawable : IDrawable
{
    public string North { get; set; } = "N";
    public string East { get; set; } = "E";
    public string South { get; set; } = "S";
    public string West { get; set; } = "W";
    public bool Light { get; set; } = true;
    /// <summary>Kursen, båndet viser nu (glides mod <see cref="Target"/>).</summary>
    public double? Shown { get; set; }
    public double? Target { get; set; }
    public double? WaypointBearing { get; set; }

    // Grader pr. bånd-bredde.
    private const double Spand = 120;

    public void Draw(ICanvas canvas, RectF rect)
    {
        var tekst = Light ? Color.FromArgb("#0F1A2E") : Color.FromArgb("#F0F2F7");
        var accent = Light ? Color.FromArgb("#D97706") : Color.FromArgb("#C8A96E");
        canvas.FillColor = Light ? Color.FromArgb("#EEF1F6") : Color.FromArgb("#151826");
        canvas.FillRectangle(rect);
        if (Shown is not { } kurs)
        {
            canvas.FontColor = tekst;
            canvas.DrawString("---°", rect, HorizontalAlignment.Center, VerticalAlignment.Center);
            return;
        }
        var pxPrGrad = rect.Width / Spand;
        // Maps a bearing to x by its signed offset from the heading, wrapped into -180..179. With
        // kurs 350 on a 360-pixel width, bearing 10 gives (10 - 350 + 540) % 360 - 180 = 20
        // degrees, which at 3 px per degree is 60 px right of centre.
        float X(double grad) => (float)(rect.Center.X + ((grad - kurs + 540) % 360 - 180) * pxPrGrad);
        canvas.StrokeColor = tekst;
        canvas.FontColor = tekst;
        canvas.FontSize = 11;
        // The start is a multiple of 10 that can be negative, such as -40 when kurs is 20. The
        // next line folds it into 0..359.
        for (var g = (int)Math.Floor((kurs - Spand / 2) / 10) * 10; g <= kurs + Spand / 2; g += 10)
        {
            var grad = ((g % 360) + 360) % 360;
            var x = X(grad);
            canvas.DrawLine(x, rect.Bottom - (grad % 30 == 0 ? 10 : 5), x, rect.Bottom);
            if (grad % 30 != 0) continue;
            var navn = grad switch { 0 => North, 90 => East, 180 => South, 270 => West, _ => grad.ToString() };
            canvas.DrawString(navn, x - 20, rect.Top, 40, rect.Height - 10, HorizontalAlignment.Center, VerticalAlignment.Center);
        }
        if (WaypointBearing is { } wp)
        {
            canvas.FillColor = accent;
            canvas.FillCircle(X(wp), rect.Bottom - 4, 4);
        }
        canvas.StrokeColor = accent;
        canvas.StrokeSize = 2;
        canvas.DrawLine(rect.Center.X, rect.Top, rect.Center.X, rect.Bottom);
        canvas.FontColor = accent;
        // Rounding before the modulo turns 359.6 into 360 and then 0, so the readout shows 000.
        canvas.DrawString($"{Math.Round(kurs) % 360:000}°", rect.Center.X + 4, rect.Top, 60, rect.Height, HorizontalAlignment.Left, VerticalAlignment.Top);
    }
}
