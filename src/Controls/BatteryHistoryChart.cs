/*
 * Draws a battery history chart for one of three series onto a canvas. Draw keeps only periods
 * with at least 300 seconds of coverage and needs two of them. It then gets the value range from
 * Range, draws the grid and axis labels, and builds closures that map time and value to pixels.
 * Next it hands off to DrawEnergyBars for energy, or to DrawBand for voltage and state of charge.
 * DrawBand splits the periods into runs with SplitOnGaps and takes per-period values from Selector
 * and Mean. The first and last periods set the time span, so Periods is expected in start-time
 * order.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Controls;

/// <summary>
/// GraphicsView drawable for the battery history drill-in: the range behind the average line
/// is min-to-max per period (voltage or state of charge), or a charged/discharged amp-hour
/// bar per period above and below zero (energy). A run of periods bounded by missing data breaks
/// the line so it never interpolates across a gap the analysis could not fill.
/// </summary>
public sealed class BatteryHistoryChart : IDrawable
{
    private static readonly Color Accent = Color.FromArgb("#C8A96E");
    private static readonly Color ChargeColor = Color.FromArgb("#6BC97A");
    private static readonly Color DischargeColor = Color.FromArgb("#D4874A");
    /// <summary>
    /// Periods below this coverage are dropped before anything else, so they affect neither the
    /// range nor the gap detection.
    /// </summary>
    private const double MinCoverageSeconds = 300;

    public List<BatteryPeriodStats> Periods { get; set; } = [];
    public BatteryChartSeries Series { get; set; } = BatteryChartSeries.Voltage;
    public bool IsDark { get; set; } = true;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        var muted = IsDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6480");
        var grid = IsDark ? Color.FromArgb("#1A2240") : Color.FromArgb("#D8DCE6");

        // Both exits, the early not-enough-data return and the normal end, restore this saved
        // state.
        canvas.SaveState();

        List<BatteryPeriodStats> points = Periods.Where(p => p.CoverageSeconds >= MinCoverageSeconds).ToList();
        // Fewer than two usable periods gives no time span and no line to draw, so a centred
        // message is shown instead.
        if (points.Count < 2)
        {
            canvas.FontColor = muted;
            canvas.FontSize = 13;
            canvas.DrawTextCentered(Strings.Get("BatteryHistory_NotEnoughData"), dirtyRect.Width / 2, dirtyRect.Height / 2, 13,
                dirtyRect.Width);
            canvas.RestoreState();
            return;
        }

        const float leftPad = 42, rightPad = 8, topPad = 6, bottomPad = 18;
        // The left padding holds the value labels and the bottom padding holds the two date
        // labels.
        var plot = new RectF(leftPad, topPad, dirtyRect.Width - leftPad - rightPad, dirtyRect.Height - bottomPad - topPad);

        (double min, double max) = Range(points);
        // A zero-height range would divide by zero in the value mapping. For example, every period
        // at exactly 12.6 V gives (12.6, 12.6), which becomes (12.6, 13.6).
        if (Math.Abs(max - min) < 0.001) max = min + 1;

        canvas.StrokeColor = grid;
        canvas.StrokeSize = 1;
        canvas.FontColor = muted;
        canvas.FontSize = 10;

        const int gridLines = 4;
        for (int i = 0; i <= gridLines; i++)
        {
            // This gives five evenly spaced lines. For an energy range of (-10, 10) they fall at
            // -10, -5, 0, 5 and 10.
            double value = min + (max - min) * i / gridLines;
            float y = plot.Bottom - (float)((value - min) / (max - min)) * plot.Height;
            canvas.DrawLine(plot.Left, y, plot.Right, y);
            // Each label sits in a 14-pixel-high box centred on its grid line, right-aligned so it
            // ends 6 pixels before the plot.
            canvas.DrawString(FormatAxis(value), 0, y - 7, leftPad - 6, 14, HorizontalAlignment.Right, VerticalAlignment.Center);
        }

        DateTime first = points[0].PeriodStartUtc;
        DateTime last = points[^1].PeriodStartUtc;
        // The span is held to at least one second so XFor cannot divide by zero when the first and
        // last periods start at the same moment.
        double span = Math.Max((last - first).TotalSeconds, 1);

        float XFor(DateTime t) => plot.Left + (float)((t - first).TotalSeconds / span) * plot.Width;
        // Canvas y grows downward, so the minimum maps to the plot bottom and the maximum to its
        // top.
        float YFor(double v) => plot.Bottom - (float)((v - min) / (max - min)) * plot.Height;

        if (Series == BatteryChartSeries.Energy)
            DrawEnergyBars(canvas, points, plot, min, max, XFor, YFor);
        else
            DrawBand(canvas, points, XFor, YFor);

        canvas.FontColor = muted;
        canvas.FontSize = 10;
        canvas.DrawString(first.ToLocalTime().ToString("d. MMM"), plot.Left, plot.Bottom + 3, plot.Width / 2, 14,
            HorizontalAlignment.Left, VerticalAlignment.Top);
        canvas.DrawString(last.ToLocalTime().ToString("d. MMM"), plot.Left + plot.Width / 2, plot.Bottom + 3, plot.Width / 2, 14,
            HorizontalAlignment.Right, VerticalAlignment.Top);

        canvas.RestoreState();
    }

    private void DrawBand(ICanvas canvas, List<BatteryPeriodStats> periods, Func<DateTime, float> x, Func<double, float> y)
    {
        foreach (List<BatteryPeriodStats> run in SplitOnGaps(periods))
        {
            // A run with a single period draws neither band nor line.
            if (run.Count < 2) continue;

            List<double> mins = Selector(run, isMin: true);
            List<double> maxes = Selector(run, isMin: false);

            // Selector returns an empty list as soon as any value is missing, so the band is
            // filled only when every period in the run has both a min and a max.
            if (mins.Count == run.Count && maxes.Count == run.Count)
            {
                // The polygon runs left to right along the maxima, then back right to left along
                // the minima, and closes into a filled envelope.
                PathF band = new();
                band.MoveTo(x(run[0].PeriodStartUtc), y(maxes[0]));
                for (int i = 1; i < run.Count; i++)
                    band.LineTo(x(run[i].PeriodStartUtc), y(maxes[i]));
                for (int i = run.Count - 1; i >= 0; i--)
                    band.LineTo(x(run[i].PeriodStartUtc), y(mins[i]));
                band.Close();
                canvas.FillColor = Accent.WithAlpha(0.18f);
                canvas.FillPath(band);
            }

            var line = new PathF();
            bool started = false;
            for (int i = 0; i < run.Count; i++)
            {
                // Periods without a mean are skipped, and the line joins the neighbouring points
                // within the run. It never joins across runs.
                if (Mean(run[i]) is not double mean) continue;
                float lx = x(run[i].PeriodStartUtc), ly = y(mean);
                if (!started) { line.MoveTo(lx, ly); started = true; }
                else line.LineTo(lx, ly);
            }
            if (started)
            {
                canvas.StrokeColor = Accent;
                canvas.StrokeSize = 2f;
                canvas.StrokeLineJoin = LineJoin.Round;
                canvas.DrawPath(line);
            }
        }
    }

    private void DrawEnergyBars(ICanvas canvas, List<BatteryPeriodStats> periods, RectF plot, double min, double max,
        Func<DateTime, float> x, Func<double, float> y)
    {
        // Each bar takes 70% of an even share of the plot width, with a 2-pixel minimum. For
        // example, 350 pixels and 10 periods give 24.5-pixel bars.
        float barWidth = Math.Max(2, plot.Width / Math.Max(periods.Count, 1) * 0.7f);
        // Range makes the energy range symmetric, so zero lies at mid-height.
        float zeroY = y(0);

        foreach (BatteryPeriodStats p in periods)
        {
            float center = x(p.PeriodStartUtc);
            // Only positive amounts are drawn. Charge bars rise from zero, and discharge bars hang
            // below it through y(-d).
            if (p.ChargedAh is double ch && ch > 0)
            {
                canvas.FillColor = ChargeColor.WithAlpha(0.8f);
                float top = y(ch);
                canvas.FillRectangle(center - barWidth / 2, top, barWidth, zeroY - top);
            }
            if (p.DischargedAh is double d && d > 0)
            {
                canvas.FillColor = DischargeColor.WithAlpha(0.8f);
                float bottom = y(-d);
                canvas.FillRectangle(center - barWidth / 2, zeroY, barWidth, bottom - zeroY);
            }
        }

        // The baseline is drawn after the bars so it stays visible on top of them.
        canvas.StrokeColor = (IsDark ? Colors.White : Colors.Black).WithAlpha(0.35f);
        canvas.StrokeSize = 1;
        canvas.DrawLine(plot.Left, zeroY, plot.Right, zeroY);
    }

    /// <summary>
    /// Callers pass at least one period, because the first run starts with periods[0].
    /// </summary>
    private static List<List<BatteryPeriodStats>> SplitOnGaps(List<BatteryPeriodStats> periods)
    {
        List<double> spacings = [];
        for (int i = 1; i < periods.Count; i++)
            spacings.Add((periods[i].PeriodStartUtc - periods[i - 1].PeriodStartUtc).TotalSeconds);

        spacings.Sort();
        // For an even count this takes the upper middle spacing, and a single period falls back to
        // one hour. For example, spacings 3600, 3600, 3600 and 14400 give a median of 3600 and a
        // threshold of 9000, so the 14400 step starts a new run.
        double median = spacings.Count > 0 ? spacings[spacings.Count / 2] : 3600;
        double gapThreshold = median * 2.5;

        List<List<BatteryPeriodStats>> runs = [];
        List<BatteryPeriodStats> current = [periods[0]];
        for (int i = 1; i < periods.Count; i++)
        {
            double spacing = (periods[i].PeriodStartUtc - periods[i - 1].PeriodStartUtc).TotalSeconds;
            if (spacing > gapThreshold)
            {
                runs.Add(current);
                current = [];
            }
            current.Add(periods[i]);
        }
        runs.Add(current);
        return runs;
    }

    /// <summary>The voltage or state-of-charge min/max series, or an empty list for any run
    /// missing that field so the caller can skip drawing it.</summary>
    private List<double> Selector(List<BatteryPeriodStats> run, bool isMin)
    {
        List<double> values = [];
        foreach (BatteryPeriodStats p in run)
        {
            double? value = Series switch
            {
                BatteryChartSeries.Voltage => isMin ? p.VoltageMinV : p.VoltageMaxV,
                BatteryChartSeries.StateOfCharge => isMin ? p.SocMinPercent : p.SocMaxPercent,
                _ => null,
            };
            if (value is not double actual) return [];
            values.Add(actual);
        }
        return values;
    }

    /// <summary>
    /// State of charge plots the end-of-period value, falling back to the period maximum. Energy
    /// has no mean line.
    /// </summary>
    private double? Mean(BatteryPeriodStats p) => Series switch
    {
        BatteryChartSeries.Voltage => p.VoltageMeanV,
        BatteryChartSeries.StateOfCharge => p.SocEndPercent ?? p.SocMaxPercent,
        _ => null,
    };

    private (double Min, double Max) Range(List<BatteryPeriodStats> periods)
    {
        if (Series == BatteryChartSeries.Energy)
        {
            // The range is symmetric around zero and at least ±1 Ah. A largest charge of 8 and a
            // largest discharge of 12 give (-12, 12).
            double amax = periods.Max(p => p.ChargedAh ?? 0);
            double dmax = periods.Max(p => p.DischargedAh ?? 0);
            double yMax = Math.Max(Math.Max(amax, dmax), 1);
            return (-yMax, yMax);
        }

        // Minima and maxima are gathered across all periods on their own, ignoring nulls, then
        // padded by 10% of the spread. For example, 12.2 to 13.0 V gives (12.12, 13.08).
        List<double> mins = periods.Select(p => Series == BatteryChartSeries.Voltage ? p.VoltageMinV : p.SocMinPercent)
            .Where(v => v.HasValue).Select(v => v!.Value).ToList();
        List<double> maxes = periods.Select(p => Series == BatteryChartSeries.Voltage ? p.VoltageMaxV : p.SocMaxPercent)
            .Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // With no values at all the range falls back to (0, 1).
        if (mins.Count == 0 || maxes.Count == 0) return (0, 1);

        double low = mins.Min(), high = maxes.Max(), pad = (high - low) * 0.1;
        return (low - pad, high + pad);
    }

    /// <summary>
    /// Labels use one decimal for volts, and whole numbers for percent and amp-hours.
    /// </summary>
    private string FormatAxis(double value) => Series switch
    {
        BatteryChartSeries.Voltage => $"{value:0.0}V",
        BatteryChartSeries.StateOfCharge => $"{value:0}%",
        _ => $"{value:0}Ah",
    };
}
