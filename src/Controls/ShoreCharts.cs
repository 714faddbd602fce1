/*
 * Two MAUI drawables render shore power data, each reading a model set through a property before
 * Draw and picking a dark or light palette from Dark. The line chart maps the window of
 * History.Hours hours ending at the current UTC time onto x and one series onto y, adding
 * gridlines, time labels, amp limit lines and a faint max-amp envelope. The bar chart draws one
 * bar per usage row, scaled to the largest energy value. Both show a localized no-data message
 * when there is nothing to plot.
 */
using Microsoft.Maui.Graphics;
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Controls;

/// <summary>Time-series line drawable for shore power history (a/w/v).</summary>
internal sealed class ShoreChartDrawable : IDrawable
{
    public ShorePowerHistory? History { get; set; }
    public string Series { get; set; } = "a";
    public bool Dark { get; set; } = true;

    public void Draw(ICanvas canvas, RectF rect)
    {
        var axisFg = Dark ? Color.FromArgb("#5A6A88") : Color.FromArgb("#8A98AC");
        var grid = Dark ? Color.FromArgb("#1E2A4A") : Color.FromArgb("#E2E8F0");
        var line = Dark ? Color.FromArgb("#7EB8D4") : Color.FromArgb("#2E7EA8");
        canvas.FontSize = 11;
        canvas.FontColor = axisFg;

        var h = History;
        // Any Series other than "w" or "v" falls back to amps; points whose chosen value is null
        // are dropped, and a null History gives an empty list.
        var pts = h?.Points.Select(p => (p.T, v: Series == "w" ? p.W : Series == "v" ? p.V : p.A))
                         .Where(p => p.v != null).ToList() ?? new();

        if (h == null || pts.Count < 2)
        {
            canvas.DrawString(Strings.Get("ShorePowerFs_NoData"), rect, HorizontalAlignment.Center, VerticalAlignment.Center);
            return;
        }

        // Leaves 44 px on the left for y labels and 30 px below for time labels.
        var plot = new RectF(rect.X + 44, rect.Y + 8, rect.Width - 52, rect.Height - 30);
        var to = DateTime.UtcNow;
        var from = to.AddHours(-h.Hours);
        var max = pts.Max(p => p.v!.Value);
        // For volts the floor sits 5 below the lowest reading but not below 0: a lowest reading of
        // 228 gives min 223. Other series start at 0.
        var min = Series == "v" ? Math.Max(0, pts.Min(p => p.v!.Value) - 5) : 0;
        // The amp scale reaches at least 5% above the limit so the limit line stays inside the
        // plot.
        if (Series == "a") max = Math.Max(max, h.LimitA * 1.05);
        if (Series == "v") max = max + 5;
        // Keeps the division in Y nonzero when every value equals min, e.g. all-zero amps with no
        // limit.
        if (max <= min) max = min + 1;

        float X(DateTime t) => plot.X + (float)((t - from).TotalSeconds / (to - from).TotalSeconds) * plot.Width;
        float Y(double v) => plot.Bottom - (float)((v - min) / (max - min)) * plot.Height;

        // Gridlines + y labels
        canvas.StrokeColor = grid; canvas.StrokeSize = 1;
        for (int i = 0; i <= 4; i++)
        {
            var v = min + (max - min) * i / 4;
            var y = Y(v);
            canvas.DrawLine(plot.X, y, plot.Right, y);
            // Values of 1000 or more are shown in thousands, e.g. 2400 becomes "2.4k".
            var label = v >= 1000 ? $"{v / 1000:0.0}k" : $"{v:0}";
            canvas.DrawString(label, rect.X, y - 7, 40, 14, HorizontalAlignment.Right, VerticalAlignment.Center);
        }

        // X labels
        var xs = h.Hours <= 24 ? 6 : 7;
        for (int i = 0; i <= xs; i++)
        {
            var t = from.AddHours(h.Hours * (double)i / xs);
            var label = h.Hours <= 24 ? t.ToLocalTime().ToString("HH:mm") : t.ToLocalTime().ToString("ddd");
            canvas.DrawString(label, X(t) - 30, plot.Bottom + 6, 60, 14, HorizontalAlignment.Center, VerticalAlignment.Top);
        }

        // Limit line for amps
        if (Series == "a" && h.LimitA > 0)
        {
            canvas.StrokeColor = Color.FromArgb("#E05A4F"); canvas.StrokeSize = 1.5f;
            canvas.DrawLine(plot.X, Y(h.LimitA), plot.Right, Y(h.LimitA));
            // The dashed amber line marks 80% of the limit. The dash pattern is cleared afterwards
            // so later lines draw solid.
            canvas.StrokeColor = Color.FromArgb("#D9A13B"); canvas.StrokeDashPattern = [5, 4];
            canvas.DrawLine(plot.X, Y(h.LimitA * 0.8), plot.Right, Y(h.LimitA * 0.8));
            canvas.StrokeDashPattern = null;
        }

        // Max-amp envelope, drawn faintly behind
        if (Series == "a")
        {
            // Takes every point with a MaxA value, regardless of the pts filter.
            var mins = h.Points.Where(p => p.MaxA != null).ToList();
            canvas.StrokeColor = line.WithAlpha(0.35f); canvas.StrokeSize = 1;
            for (int i = 1; i < mins.Count; i++)
                canvas.DrawLine(X(mins[i - 1].T), Y(mins[i - 1].MaxA!.Value), X(mins[i].T), Y(mins[i].MaxA!.Value));
        }

        // The line itself
        canvas.StrokeColor = line; canvas.StrokeSize = 2;
        // Segments spanning a longer gap are skipped. For 24 hours the gap is 24*60/288*3 = 15
        // minutes, and for 168 hours it is 105 minutes. Short windows get the 10-minute floor.
        var gap = TimeSpan.FromMinutes(Math.Max(10, h.Hours * 60 / 288 * 3));
        for (int i = 1; i < pts.Count; i++)
        {
            if (pts[i].T - pts[i - 1].T > gap) continue;
            canvas.DrawLine(X(pts[i - 1].T), Y(pts[i - 1].v!.Value), X(pts[i].T), Y(pts[i].v!.Value));
        }
    }
}

internal sealed class UsageBarsDrawable : IDrawable
{
    public ShorePowerUsage? Usage { get; set; }
    public bool Dark { get; set; } = true;

    public void Draw(ICanvas canvas, RectF rect)
    {
        var axisFg = Dark ? Color.FromArgb("#5A6A88") : Color.FromArgb("#8A98AC");
        canvas.FontSize = 10; canvas.FontColor = axisFg;
        var rows = Usage?.Rows ?? new List<ShorePowerUsageRow>();
        if (rows.Count == 0)
        {
            canvas.DrawString(Strings.Get("ShorePowerFs_NoData"), rect, HorizontalAlignment.Center, VerticalAlignment.Center);
            return;
        }
        var plot = new RectF(rect.X, rect.Y + 14, rect.Width, rect.Height - 30);
        // The 0.1 floor keeps the scale nonzero when every row is zero kWh.
        var max = Math.Max(0.1, rows.Max(r => r.EnergyKWh));
        var bar = plot.Width / rows.Count;
        canvas.FillColor = Dark ? Color.FromArgb("#5FB98A") : Color.FromArgb("#2E9C66");
        for (int i = 0; i < rows.Count; i++)
        {
            var hgt = (float)(rows[i].EnergyKWh / max) * plot.Height;
            // Each row gets an equal slot, and its bar fills the middle 70%. A 1 px minimum height
            // keeps zero rows visible.
            canvas.FillRoundedRectangle(plot.X + i * bar + bar * 0.15f, plot.Bottom - hgt, bar * 0.7f, Math.Max(1, hgt), 2);
            // With more than 14 rows, only every fifth row gets a day/month label.
            if (rows.Count <= 14 || i % 5 == 0)
                canvas.DrawString(rows[i].StartUtc.ToLocalTime().ToString("d/M"), plot.X + i * bar - 10, plot.Bottom + 3, bar + 20, 12,
                    HorizontalAlignment.Center, VerticalAlignment.Top);
        }
        canvas.DrawString($"{max:0.0} kWh", rect.X, rect.Y, rect.Width, 12, HorizontalAlignment.Right, VerticalAlignment.Top);
    }
}
