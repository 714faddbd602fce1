using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Per-engine time series of the current (or most recent) trip — RPM,
/// coolant temperature and oil pressure, one color per engine. The trip
/// itself is fetched from the API.
/// </summary>
public sealed class EngineHistoryCard : ContentView
{
    private static readonly TimeSpan ReloadEvery = TimeSpan.FromMinutes(1);

    private readonly GraphicsView _view;
    private readonly Label _legend;
    private readonly EngineHistoryChart _chart = new();

    private IApiClient? _api;
    private bool _loading;
    private DateTime _lastLoad = DateTime.MinValue;

    public EngineHistoryCard()
    {
        _view = new GraphicsView { Drawable = _chart, InputTransparent = true };
        _legend = new Label { FontFamily = "Outfit", FontSize = 12, HorizontalOptions = LayoutOptions.End };

        var title = new Label { Text = Strings.Get("EngineHistory_Title"), FontSize = 18 };
        if (Application.Current?.Resources.TryGetValue("SectionLabel", out var sectionLabel) == true
            && sectionLabel is Style sectionStyle)
        {
            title.Style = sectionStyle;
        }

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        header.Add(title, 0, 0);
        header.Add(_legend, 1, 0);

        var body = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            RowSpacing = 10,
        };
        body.Add(header, 0, 0);
        body.Add(_view, 0, 1);

        var border = new Border { Content = body };
        if (Application.Current?.Resources.TryGetValue("CardBorder", out var cardBorder) == true
            && cardBorder is Style borderStyle)
        {
            border.Style = borderStyle;
        }

        Content = border;
    }

    public void AttachApi(IApiClient api) => _api = api;

    /// <summary>
    /// Names and legend update on every call. The API load runs at most once per ReloadEvery and
    /// never overlaps itself.
    /// </summary>
    public void Refresh(LiveDataStore store)
    {
        _chart.IsDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        // Engine instance → display name, in instance order so the series
        // colors stay put between refreshes.
        _chart.EngineNames = store.Engines
            .OrderBy(e => e.Instance)
            .Select(e => store.FindSensorName("engine", e.Instance.ToString())
                ?? Strings.Format("EngineDetails_Engine", e.Instance + 1))
            .ToList();
        UpdateLegend();

        // A trip lasts minutes, so this is just to catch a trip
        // that closed (or opened) since the last load.
        if (IsVisible && _api is not null && !_loading
            && DateTime.UtcNow - _lastLoad >= ReloadEvery)
        {
            _ = LoadAsync(_api);
        }
    }

    private async Task LoadAsync(IApiClient api)
    {
        _loading = true;
        // Stamped before the request, so a failed load also waits a full ReloadEvery before the
        // next try.
        _lastLoad = DateTime.UtcNow;
        try
        {
            var trips = await api.GetTripsAsync();
            // The open trip if there is one; otherwise the last finished one.
            var trip = trips?.FirstOrDefault(t => t.IsOpen)
                    ?? trips?.OrderByDescending(t => t.StartUtc).FirstOrDefault();
            // Null trips or no trip at all leave the chart empty, which draws the "no trip"
            // message.
            var points = trip is null ? null : await api.GetTripPointsAsync(trip.Id);
            _chart.Points = points ?? [];
            _view.Invalidate();
        }
        catch
        {
            // Offline, and never block the dashboard's own refresh cycle on it.
        }
        finally
        {
            _loading = false;
        }
    }

    private void UpdateLegend()
    {
        var spans = new FormattedString();
        // The legend stops at the number of defined colors, while the chart itself cycles colors
        // for further engines.
        for (var i = 0; i < _chart.EngineNames.Count && i < EngineHistoryChart.EngineColors.Length; i++)
        {
            if (i > 0) spans.Spans.Add(new Span { Text = "    " });
            spans.Spans.Add(new Span
            {
                Text = "● ",
                TextColor = EngineHistoryChart.EngineColor(i, _chart.IsDark),
            });
            spans.Spans.Add(new Span
            {
                Text = _chart.EngineNames[i],
                TextColor = Color.FromArgb(_chart.IsDark ? "#8A9AB8" : "#5A6480"),
            });
        }
        _legend.FormattedText = spans;
    }
}

/// <summary>
/// Three stacked panels sharing one time axis, one line per engine. Lines, not
/// filled areas: three stacked areas over the same x overdraw into mush, and
/// crossing lines show which engine is running hot or soft oil pressure.
/// </summary>
public sealed class EngineHistoryChart : IDrawable
{
    // One dark/light color pair per engine, by position.
    internal static readonly (string Dark, string Light)[] EngineColors =
    [
        ("#C8A96E", "#D97706"),
        ("#7EB8D4", "#2E7EA8"),
        ("#6BC97A", "#2E8B45"),
        ("#C89BE0", "#8A4FB0"),
    ];

    // A longer pause between points breaks the line instead of bridging it.
    private static readonly TimeSpan Gap = TimeSpan.FromMinutes(5);

    public List<TripPoint> Points { get; set; } = [];
    public List<string> EngineNames { get; set; } = [];
    public bool IsDark { get; set; } = true;

    // Average of the readings present; missing readings are ignored.
    internal static double? EngineAverage(IEnumerable<double?> values)
    {
        // OfType drops nulls; when every reading is missing the result is null, not 0.
        var present = values.OfType<double>().ToList();
        return present.Count > 0 ? present.Average() : null;
    }

    public void Draw(ICanvas canvas, RectF rect)
    {
        var muted = IsDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6480");
        var gridPaint = IsDark ? Color.FromArgb("#1A2240") : Color.FromArgb("#D8DCE6");

        // Points without engine data are dropped. Fewer than two left cannot make a line, so the
        // message is drawn instead.
        var points = Points.Where(p => p.Engines is { Count: > 0 }).OrderBy(p => p.Ts).ToList();
        if (points.Count < 2)
        {
            canvas.FontColor = muted;
            canvas.DrawTextCentered(Strings.Get("EngineHistory_NoTrip"), rect.Width / 2, rect.Height / 2, 13, rect.Width);
            return;
        }

        const float LeftMargin = 52, RightMargin = 8, BottomMargin = 18, PanelGap = 14;
        // Oil pressure is converted from kPa to bar, e.g. 350 kPa plots as 3.5. Panels whose
        // series has no reading at any point are left out.
        var panels = new (string, Func<TripEnginePoint, double?>, string)[]
        {
            ("EngineHistory_Rpm", (TripEnginePoint e) => e.Rpm, ""),
            ("EngineHistory_Coolant", (TripEnginePoint e) => e.CoolantTempC, "°"),
            ("EngineHistory_OilPressure", (TripEnginePoint e) => e.OilPressureKpa / 100, " bar"),
        }.Where(s => points.Any(p => p.Engines.Any(e => s.Item2(e) is not null))).ToArray();
        if (panels.Length == 0) return;

        // One segment per four pixel columns at most — anything denser is sub-pixel
        // work for GraphicsView, and a drive trip is thousands of points.
        var pts = Bucket(points, Math.Max(2, (int)((rect.Width - LeftMargin - RightMargin) / 4)));

        var first = pts[0].Ts;
        // At least one second, so Tx never divides by zero when all points share a timestamp.
        var span = Math.Max((pts[^1].Ts - first).TotalSeconds, 1);
        // Time → x across the plot. Shared by every panel.
        float Tx(DateTime t) => LeftMargin + (float)((t - first).TotalSeconds / span) * (rect.Width - LeftMargin - RightMargin);

        // Example: height 300 with three panels gives (300 − 18 − 28) / 3 ≈ 84.7 px each.
        var panelHeight = (rect.Height - BottomMargin - PanelGap * (panels.Length - 1)) / panels.Length;
        for (var panel = 0; panel < panels.Length; panel++)
        {
            var (titleKey, value, unit) = panels[panel];
            var plot = new RectF(LeftMargin, panel * (panelHeight + PanelGap), rect.Width - LeftMargin - RightMargin, panelHeight);

            // Value axis: min/mid/max, padded a touch so the lines don't ride the top
            // edge.
            var all = pts.SelectMany(p => p.Engines.Select(value)).OfType<double>().ToList();
            // Never empty here. The panel filter kept this series only if some point has a value,
            // and bucket averages keep any present reading.
            var min = all.Min();
            var max = all.Max();
            // Pad by 10 % of the range, at least 50 for values of 100 or more (rpm) and 1
            // otherwise. Example: rpm 1800–2200 pads 50, giving 1750–2250. The floor also keeps
            // max > min when all values are equal.
            var padding = Math.Max((max - min) * 0.1, max >= 100 ? 50 : 1);
            min = Math.Max(0, min - padding);
            max += padding;

            canvas.StrokeColor = gridPaint;
            canvas.StrokeSize = 1;
            canvas.FontColor = muted;
            canvas.FontSize = 10;
            for (var row = 0; row <= 2; row++)
            {
                var v = min + (max - min) * row / 2;
                var y = Ty(v);
                canvas.DrawLine(plot.Left, y, plot.Right, y);
                var label = v >= 100 ? v.ToString("0") : v.ToString("0.#");
                // Row 0 (min) sits on the bottom edge, so its label goes above the line. Row 2
                // (max) sits on the top edge, so its label goes below, keeping both inside the
                // panel.
                canvas.DrawString(label, 0, row == 0 ? y - 14 : row == 2 ? y : y - 7, 46, 14,
                    HorizontalAlignment.Right, VerticalAlignment.Center, TextFlow.ClipBounds, 0);
            }

            canvas.FontSize = 11;
            canvas.DrawString(Strings.Get(titleKey) + (unit.Length > 0 ? $" ({unit.Trim()})" : ""),
                plot.Left + 4, plot.Top + 2, plot.Width, 14,
                HorizontalAlignment.Left, VerticalAlignment.Top, TextFlow.ClipBounds, 0);

            // Local function, so the grid loop above may call it. It uses min and max after
            // padding.
            float Ty(double v) => plot.Bottom - (float)((v - min) / (max - min)) * plot.Height;

            var engines = pts.Max(p => p.Engines.Count);
            for (var engine = 0; engine < engines; engine++)
            {
                var path = new PathF();
                var open = false;
                DateTime? lastTs = null;
                foreach (var p in pts)
                {
                    // A point where this engine is missing or has no value ends the current line
                    // segment.
                    if (p.Engines.Count <= engine || value(p.Engines[engine]) is not double v) { open = false; continue; }
                    // lastTs only advances on drawn points, so a run of missing values followed by
                    // a jump over Gap also breaks the line.
                    if (lastTs is { } last && p.Ts - last > Gap) open = false;
                    lastTs = p.Ts;
                    if (!open) { path.MoveTo(Tx(p.Ts), Ty(v)); open = true; }
                    else path.LineTo(Tx(p.Ts), Ty(v));
                }
                canvas.StrokeColor = EngineColor(engine, IsDark);
                canvas.StrokeSize = 2;
                canvas.StrokeLineJoin = LineJoin.Round;
                canvas.DrawPath(path);
            }
        }

        canvas.FontColor = muted;
        canvas.FontSize = 10;
        canvas.DrawString(first.ToLocalTime().ToString("HH:mm"), LeftMargin, rect.Height - BottomMargin + 3,
            (rect.Width - LeftMargin - RightMargin) / 2, 14, HorizontalAlignment.Left, VerticalAlignment.Top, TextFlow.ClipBounds, 0);
        canvas.DrawString(pts[^1].Ts.ToLocalTime().ToString("HH:mm"), LeftMargin + (rect.Width - LeftMargin - RightMargin) / 2,
            rect.Height - BottomMargin + 3, (rect.Width - LeftMargin - RightMargin) / 2, 14,
            HorizontalAlignment.Right, VerticalAlignment.Top, TextFlow.ClipBounds, 0);
    }

    /// <summary>
    /// Engines past the fourth reuse colors from the start.
    /// </summary>
    internal static Color EngineColor(int i, bool dark)
        => Color.FromArgb(dark ? EngineColors[i % EngineColors.Length].Dark : EngineColors[i % EngineColors.Length].Light);

    /// <summary>
    /// Average adjacent points into at most <c>buckets</c> columns, so a full
    /// trip draws as a few segments per column width instead of hundreds.
    /// </summary>
    private static List<TripPoint> Bucket(List<TripPoint> points, int buckets)
    {
        // Returns the same list instance when no thinning is needed.
        if (points.Count <= buckets) return points;

        var first = points[0].Ts;
        var span = Math.Max((points[^1].Ts - first).Ticks, 1);
        // The bucket is the point's fraction of the time span times the bucket count. The last
        // point would land at index `buckets`, so it is clamped into the last bucket (e.g. 100 →
        // 99).
        return points.GroupBy(p => (int)Math.Min(buckets - 1, (p.Ts - first).Ticks * buckets / span))
            .Select(g =>
            {
                var group = g.ToList();
                var engines = group.Max(p => p.Engines.Count);
                return new TripPoint
                {
                    Ts = new DateTime((long)group.Average(p => p.Ts.Ticks), DateTimeKind.Utc),
                    Engines = Enumerable.Range(0, engines).Select(e => new TripEnginePoint
                    {
                        Rpm = EngineAverage(group.Where(p => p.Engines.Count > e).Select(p => p.Engines[e].Rpm)),
                        CoolantTempC = EngineAverage(group.Where(p => p.Engines.Count > e).Select(p => p.Engines[e].CoolantTempC)),
                        OilPressureKpa = EngineAverage(group.Where(p => p.Engines.Count > e).Select(p => p.Engines[e].OilPressureKpa)),
                    }).ToList(),
                };
            })
            .OrderBy(p => p.Ts)
            .ToList();
    }
}
