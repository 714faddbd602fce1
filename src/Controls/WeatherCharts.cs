using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Hourly charts for the selected day as overlaid sparkline rows sharing one
/// time axis: temperature, precipitation, wind speed + direction. Tap to
/// select an hour — the selection column plus labeled value chips show the
/// exact reading. Night hours are shaded and sun-time marks drawn when known.
/// </summary>
public sealed class WeatherDayChartDrawable : IDrawable
{
    // Narrower side padding so each hour cell is wider — the numbers printed
    // above each column (°, %, m/s) are the price of readability on a small
    // screen, and side padding was eating ~24 px of every chart for nothing.
    private const float SidePad = 12f;

    public IReadOnlyList<WeatherHour> Hours { get; set; } = [];
    public int SelectedIndex { get; set; } = -1;
    public bool IsDark { get; set; } = true;
    public DateTime? Sunrise { get; set; }
    public DateTime? Sunset { get; set; }

    /// <summary>Hour cell under view-x <paramref name="x"/>.</summary>
    public int IndexAt(float x, float width)
    {
        if (Hours.Count == 0)
            return -1;
        float step = (width - 2 * SidePad) / Hours.Count;
        // Truncation plus the clamp make taps in the side padding or past either end snap to the
        // first or last hour. Example: width 324 and 12 hours give step 25, and x = 100 picks cell
        // 3.
        return Math.Clamp((int)((x - SidePad) / step), 0, Hours.Count - 1);
    }

    public void Draw(ICanvas canvas, RectF rect)
    {
        if (Hours.Count == 0)
            return;

        // Theme-dependent chart colors.
        var label = IsDark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#0F1A2E");
        var muted = IsDark ? Color.FromArgb("#93A8C7") : Color.FromArgb("#5A6472");
        var grid = IsDark ? Color.FromArgb("#1E2A48") : Color.FromArgb("#D8DEE9");

        int n = Hours.Count;
        float step = (rect.Width - 2 * SidePad) / n;
        float tempTop = rect.Top + 36f;
        float tempBottom = rect.Top + rect.Height * 0.45f;
        float X(int i) => rect.Left + SidePad + step * (i + 0.5f);

        // --- background guides: night shading + sunrise/sunset marks ---
        float? SunX(DateTime? t)
        {
            if (t is not { } d)
                return null;
            // Fractional hours from the first cell, so 06:30 with a 00:00 start gives h = 6.5. The
            // +0.5 matches X(i), which puts hour i at the centre of its cell.
            float h = (float)(d - Hours[0].TimeLocal).TotalHours;
            return rect.Left + SidePad + step * (h + 0.5f);
        }

        float rainTop = rect.Top + rect.Height * 0.50f;
        float rainBottom = rect.Top + rect.Height * 0.66f;
        float windY = rect.Top + rect.Height * 0.77f;
        float labelY = rect.Bottom - 10f;

        // Thin every value readout to a strict grid (every Nth hour) — the
        // temperature dot and rain bar still render for every hour, but the
        // printed number doesn't overflow the row when columns are tight.
        int numberStep = step < 34f ? 2 : 1;

        float? sunriseX = SunX(Sunrise);
        float? sunsetX = SunX(Sunset);
        float left = rect.Left + SidePad, right = rect.Right - SidePad;

        // The shading and the selection fill are drawn first so every later line, bar and label
        // sits on top of them.
        canvas.FillColor = (IsDark ? Colors.Black : Color.FromArgb("#0F1A2E")).WithAlpha(IsDark ? 0.28f : 0.07f);
        // Shade before dawn and after dusk, clipped to the plot area. A sun time outside the
        // plotted hours shades nothing on that side.
        if (sunriseX is { } sr && sr > left)
            canvas.FillRectangle(left, rect.Top, Math.Min(sr, right) - left, rect.Height);
        if (sunsetX is { } ss && ss < right)
            canvas.FillRectangle(Math.Max(ss, left), rect.Top, right - Math.Max(ss, left), rect.Height);

        canvas.FontSize = 11;
        foreach (var (xOpt, time, rising) in new (float?, DateTime?, bool)[]
                 { (sunriseX, Sunrise, true), (sunsetX, Sunset, false) })
        {
            if (xOpt is not { } sx || time is not { } t || sx < left || sx > right)
                continue;
            canvas.StrokeColor = Color.FromArgb("#F5B754").WithAlpha(0.7f);
            canvas.StrokeSize = 1.2f;
            canvas.StrokeDashPattern = new float[] { 4, 3 };
            canvas.DrawLine(sx, rect.Top + 16f, sx, rect.Bottom - 20f);
            // Canvas state carries over to later strokes, so the dash must be cleared or the
            // temperature line would come out dashed.
            canvas.StrokeDashPattern = null;
            canvas.FontColor = Color.FromArgb("#F5B754");
            canvas.DrawString($"{(rising ? "☀↑" : "☀↓")} {t:HH\\:mm}",
                sx - 40, rect.Top, 80, 14, HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        // --- selected hour highlight spanning all rows ---
        if (SelectedIndex >= 0 && SelectedIndex < n)
        {
            canvas.FillColor = (IsDark ? Color.FromArgb("#2A3F6E") : Color.FromArgb("#C9DDF5")).WithAlpha(0.55f);
            canvas.FillRoundedRectangle(X(SelectedIndex) - step / 2 + 1f, rect.Top + 2f, step - 2f, rect.Height - 4f, 8f);
        }

        // --- temperature: connected line + endpoint dots + value labels ---
        double min = Hours.Min(h => h.TempC);
        double max = Hours.Max(h => h.TempC);
        // Widen spans under 4° around their midpoint. This avoids dividing by zero when every hour
        // has the same temperature, and stops a 1° wobble from filling the whole row. Example:
        // 10–11 becomes 8.5–12.5.
        if (max - min < 4)
        {
            double mid = (max + min) / 2;
            min = mid - 2;
            max = mid + 2;
        }
        // Higher temperatures map to smaller y, so warmer hours sit higher; max lands on tempTop
        // and min on tempBottom.
        float TempY(double t) => (float)(tempBottom - (t - min) / (max - min) * (tempBottom - tempTop));

        canvas.StrokeColor = grid;
        canvas.StrokeSize = 1f;
        canvas.DrawLine(rect.Left + SidePad, tempBottom, rect.Right - SidePad, tempBottom);

        var path = new PathF();
        for (int i = 0; i < n; i++)
        {
            var p = new PointF(X(i), TempY(Hours[i].TempC));
            if (i == 0) path.MoveTo(p);
            else path.LineTo(p);
        }
        canvas.StrokeColor = Color.FromArgb("#F5B754");
        canvas.StrokeSize = 2.5f;
        canvas.StrokeLineJoin = LineJoin.Round;
        canvas.DrawPath(path);

        canvas.FontSize = 12f;
        for (int i = 0; i < n; i++)
        {
            float y = TempY(Hours[i].TempC);
            canvas.FillColor = WeatherColors.Temperature(Hours[i].TempC);
            canvas.FillCircle(X(i), y, i == SelectedIndex ? 5f : 3.5f);
            if (i % numberStep == 0 || i == SelectedIndex)
            {
                canvas.FontColor = label;
                canvas.DrawString($"{Hours[i].TempC:0}°", X(i) - 20, y - 20, 40, 16,
                    HorizontalAlignment.Center, VerticalAlignment.Center);
            }
        }

        // --- precipitation: one probability bar per hour ---
        canvas.FontSize = 10f;
        for (int i = 0; i < n; i++)
        {
            int p = Hours[i].PrecipitationProbabilityPercent;
            // The bar height is clamped to 0–100 %, but the colour and label use the raw value.
            float barH = (rainBottom - rainTop) * Math.Clamp(p, 0, 100) / 100f;
            canvas.FillColor = WeatherColors.Precipitation(p).WithAlpha(0.85f);
            // The 1.5 px minimum keeps a visible stub even at 0 %, so every hour still shows a
            // bar.
            canvas.FillRoundedRectangle(X(i) - step * 0.3f, rainBottom - Math.Max(barH, 1.5f), step * 0.6f, Math.Max(barH, 1.5f), 2f);
            // Only label percentages ≥ 10 % — labelling every noisy 0–3 %
            // hour turned the row into a wall of useless text.
            if (p >= 10 && (i % numberStep == 0 || i == SelectedIndex))
            {
                canvas.FontColor = muted;
                canvas.DrawString($"{p}%", X(i) - 20, rainBottom + 1, 40, 12,
                    HorizontalAlignment.Center, VerticalAlignment.Top);
            }
        }

        // --- wind: direction arrow next to speed label ---
        for (int i = 0; i < n; i++)
        {
            if (i % numberStep != 0 && i != SelectedIndex)
                continue;
            var h = Hours[i];
            DrawWindArrow(canvas, X(i), windY, 9f, h.WindDirectionDeg, WeatherColors.Wind(h.WindSpeedMs));
            canvas.FontSize = 11f;
            canvas.FontColor = label;
            canvas.DrawString($"{h.WindSpeedMs:0}", X(i) - 20, windY + 12, 40, 14,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        // --- time axis ---
        canvas.FontSize = 11f;
        canvas.FontColor = muted;
        // Time labels are wider than the value labels, so they thin out to every third hour below
        // 22 px per cell.
        int timeStep = step < 22f ? 3 : step < 44f ? 2 : 1;
        for (int i = 0; i < n; i++)
        {
            if (i % timeStep != 0 && i != SelectedIndex)
                continue;
            canvas.DrawString(Hours[i].TimeLocal.ToString("HH:mm"), X(i) - 25, labelY - 7, 50, 14,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }

    /// <summary>
    /// Arrow pointing where the wind blows (direction is "from", so the head
    /// points <paramref name="fromDeg"/> + 180, screen north up).
    /// </summary>
    public static void DrawWindArrow(ICanvas canvas, float cx, float cy, float r, double fromDeg, Color color)
    {
        double blowTo = (fromDeg + 180) * Math.PI / 180;
        // Compass bearings run clockwise from north while screen y grows downward, hence sin for x
        // and negated cos for y. Example: fromDeg 0 gives blowTo 180°, so ux = 0 and uy = 1 and
        // the head points straight down.
        float ux = (float)Math.Sin(blowTo), uy = (float)-Math.Cos(blowTo);
        var tail = new PointF(cx - ux * r, cy - uy * r);
        var head = new PointF(cx + ux * r, cy + uy * r);

        canvas.StrokeColor = color;
        canvas.StrokeSize = 2f;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.DrawLine(tail, head);

        // Arrowhead at the blowing-to end.
        var path = new PathF();
        // (nx, ny) is the direction vector turned 90°. The two barb points sit 0.7·r back from the
        // head and 0.45·r to either side of the shaft.
        float nx = -uy, ny = ux;
        path.MoveTo(head);
        path.LineTo(head.X - ux * r * 0.7f + nx * r * 0.45f, head.Y - uy * r * 0.7f + ny * r * 0.45f);
        path.LineTo(head.X - ux * r * 0.7f - nx * r * 0.45f, head.Y - uy * r * 0.7f - ny * r * 0.45f);
        path.Close();
        canvas.FillColor = color;
        canvas.FillPath(path);
    }
}

/// <summary>Wind rose for the current conditions (direction blowing + speed).</summary>
public sealed class WindCompassDrawable : IDrawable
{
    public double FromDeg { get; set; }
    public double SpeedMs { get; set; }
    public bool IsDark { get; set; } = true;

    public void Draw(ICanvas canvas, RectF rect)
    {
        float cx = rect.Center.X, cy = rect.Center.Y;
        // Leave 14 px for the direction letters, which sit 8 px outside the ring.
        float r = Math.Min(rect.Width, rect.Height) / 2 - 14f;

        // Theme-dependent compass colors.
        var label = IsDark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#0F1A2E");
        var muted = IsDark ? Color.FromArgb("#93A8C7") : Color.FromArgb("#5A6472");
        var track = IsDark ? Color.FromArgb("#34406A") : Color.FromArgb("#C5CEDD");

        canvas.StrokeColor = track;
        canvas.StrokeSize = 1.5f;
        canvas.DrawCircle(cx, cy, r);

        canvas.FontSize = 11f;
        canvas.FontColor = muted;
        string[] dirs = ["Dir_N", "Dir_E", "Dir_S", "Dir_W"];
        for (int i = 0; i < 4; i++)
        {
            // i·90° steps clockwise from the top, matching the N, E, S, W order of dirs.
            double a = i * Math.PI / 2;
            float x = cx + (float)Math.Sin(a) * (r + 8);
            float y = cy - (float)Math.Cos(a) * (r + 8);
            canvas.DrawString(Strings.Get(dirs[i]), x - 10, y - 7, 20, 14, HorizontalAlignment.Center, VerticalAlignment.Center);
        }

        WeatherDayChartDrawable.DrawWindArrow(canvas, cx, cy, r - 6f, FromDeg, WeatherColors.Wind(SpeedMs));

        // Speed readout over the arrow center.
        canvas.FillColor = IsDark ? Color.FromArgb("#0D1024") : Colors.White;
        // This disc is drawn after the arrow so that it hides the arrow's middle behind the speed
        // readout.
        canvas.FillCircle(cx, cy, 20f);
        canvas.FontSize = 16f;
        canvas.FontColor = label;
        canvas.DrawString($"{SpeedMs:0.#}", cx - 20, cy - 10, 40, 20, HorizontalAlignment.Center, VerticalAlignment.Center);
    }
}
