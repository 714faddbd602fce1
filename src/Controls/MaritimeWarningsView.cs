/*
 * Rebuilds a vertical list of maritime warning cards from scratch on every SetWarnings call,
 * hiding itself when there is nothing to show. Warnings are laid out in the order given, with a
 * country heading only when more than one country appears, followed by a footer naming each
 * publishing source and its earliest fetch time. Each card has a severity-coloured stripe, a
 * title, an optional facts line, and body text whose coordinates become tappable spans that ask
 * ChartFocusService to show that position. Styles are looked up from application resources by key,
 * and a missing key leaves the style null.
 */
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

public sealed class MaritimeWarningsView : VerticalStackLayout
{
    public MaritimeWarningsView()
    {
        Spacing = 12;
        IsVisible = false;
    }

    public void SetWarnings(IReadOnlyList<MaritimeWarning>? warnings)
    {
        // Clearing first makes repeat calls replace the list rather than append to it; null or
        // empty input leaves the view hidden with no children.
        Children.Clear();
        if (warnings == null || warnings.Count == 0) { IsVisible = false; return; }

        Children.Add(new Label
        {
            Text = $"{Strings.Get("Warn_Title")} ({warnings.Count})", Style = Find("SectionLabel"),
            FontSize = 12, Margin = new Thickness(0, 0, 0, -4),
        });

        // Region only earns a heading when warnings actually span more than one—a
        // crewman with a single coastal warning doesn't need it repeated.
        var multiCountry = warnings.Select(w => w.Country).Distinct().Count() > 1;
        string? lastCountry = null;
        foreach (var w in warnings)
        {
            // Headings appear whenever Country changes between consecutive warnings, since the
            // list is not sorted here, so countries A, B, A produce three headings. The first
            // heading gets no top margin and later ones get 6.
            if (multiCountry && w.Country != lastCountry)
            {
                Children.Add(new Label
                {
                    Text = Strings.Get("Warn_Country_" + w.Country), Style = Find("CaptionLabel"),
                    FontSize = 11, FontAttributes = FontAttributes.Bold,
                    Margin = new Thickness(2, lastCountry == null ? 0 : 6, 0, -4),
                });
                lastCountry = w.Country;
            }
            Children.Add(Card(w));
        }

        // Data lineage: a skipper relying on a warning should see who published it
        // and when it was fetched.
        var sources = warnings.GroupBy(w => w.Source)
            .Select(g =>
            {
                // Any source other than "sma" or "metno" gets the Warn_SourceDma text.
                var who = g.Key switch
                {
                    "sma" => Strings.Get("Warn_SourceSma"),
                    "metno" => Strings.Get("Warn_SourceMet"),
                    _ => Strings.Get("Warn_SourceDma"),
                };
                // Takes the earliest fetch time in the group, so fetches at 10:05 and 10:20 show
                // 10:05. If no warning has FetchedUtc, DefaultIfEmpty yields default(DateTime),
                // which the next check treats as unknown and shows only the publisher.
                var updated = g.Where(w => w.FetchedUtc != null).Select(w => w.FetchedUtc!.Value)
                    .DefaultIfEmpty().Min();
                return updated == default
                    ? who
                    : Strings.Format("Warn_SourceUpdated", who, updated.ToLocalTime().ToString("d/M HH:mm"));
            });
        Children.Add(new Label
        {
            Text = string.Join("\n", sources), Style = Find("CaptionLabel"),
            FontSize = 11, Margin = new Thickness(2, -4, 0, 0),
        });

        IsVisible = true;
    }

    private static View Card(MaritimeWarning w)
    {
        // Severities other than red, orange or yellow fall back to light blue.
        var accent = w.Severity switch
        {
            "red" => Color.FromArgb("#E2563E"),
            "orange" => Color.FromArgb("#F08C2E"),
            "yellow" => Color.FromArgb("#F2C230"),
            _ => Color.FromArgb("#7EB8D4"),
        };

        var inner = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(16, 12, 16, 14) };
        var title = new Label
        {
            Text = w.Title, FontFamily = "Outfit", FontSize = 15, FontAttributes = FontAttributes.Bold,
        };
        title.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        inner.Children.Add(title);

        var facts = new List<string>();
        // Area is omitted when the title already contains it, ignoring case, to avoid repeating
        // it.
        if (!string.IsNullOrWhiteSpace(w.Area) && !w.Title.Contains(w.Area, StringComparison.OrdinalIgnoreCase))
            facts.Add(w.Area!);
        // Distances of 0.5 nm or less are dropped, and the rest are rounded to whole miles, so 3.6
        // shows as 4.
        if (w.DistanceNm is { } d && d > 0.5) facts.Add(Strings.Format("WeatherDetail_VisibilityNm", d.ToString("0")));
        if (When(w) is { } when) facts.Add(when);
        if (facts.Count > 0)
        {
            inner.Children.Add(new Label
            {
                Text = string.Join(" · ", facts), Style = Find("CaptionLabel"), FontSize = 12,
            });
        }

        if (!string.IsNullOrWhiteSpace(w.Text))
        {
            var body = new Label
            {
                FormattedText = TextWithPositionLinks(w.Text),
                FontFamily = "Outfit", FontSize = 14, LineHeight = 1.15,
                Margin = new Thickness(0, 4, 0, 0),
            };
            body.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#2A3346"), Color.FromArgb("#C8D2E4"));
            inner.Children.Add(body);
        }
        if (!string.IsNullOrWhiteSpace(w.Instruction))
        {
            var instruction = new Label
            {
                Text = w.Instruction, FontFamily = "Outfit", FontSize = 14, FontAttributes = FontAttributes.Italic,
            };
            instruction.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#2A3346"), Color.FromArgb("#C8D2E4"));
            inner.Children.Add(instruction);
        }

        // A fixed 5-unit first column holds the accent stripe, and the star column takes the card
        // content.
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(5)), new ColumnDefinition(GridLength.Star) },
        };
        grid.Add(new BoxView { Color = accent }, 0, 0);
        grid.Add(inner, 1, 0);

        return new Border
        {
            Style = Find("CardBorder"), Padding = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = grid,
        };
    }

    // Positions are recognised in two written forms:
    //   59°38.307'N 11°36.514'E    &   55-34.84N 009-32.77E
    private static readonly System.Text.RegularExpressions.Regex DegreesMinutes = new(
        @"(?<latd>\d{1,2})\s*°\s*(?<latm>\d{1,2}(?:[.,]\d+)?)\s*['′’]?\s*(?<ns>[NS])" +
        @"\s*[-–,]?\s*(?<lond>\d{1,3})\s*°\s*(?<lonm>\d{1,2}(?:[.,]\d+)?)\s*['′’]?\s*(?<ew>[EWØV])");

    /// <summary>
    /// This form needs exactly two latitude degree digits and three longitude degree digits, with
    /// whitespace between the two halves.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DashedMinutes = new(
        @"(?<latd>\d{2})-(?<latm>\d{2}(?:\.\d+)?)\s*(?<ns>[NS])\s+" +
        @"(?<lond>\d{3})-(?<lonm>\d{2}(?:\.\d+)?)\s*(?<ew>[EW])");

    /// <summary>
    /// Splits the text into plain spans and linked spans. For example, "Wreck at 55-34.84N
    /// 009-32.77E." yields "Wreck at ", an underlined link, and ".".
    /// </summary>
    private static FormattedString TextWithPositionLinks(string text)
    {
        // Matches of both forms in reading order; a match overlapping an earlier one
        // is dropped rather than double-linked.
        var matches = DegreesMinutes.Matches(text).Concat(DashedMinutes.Matches(text))
            .Select(m => (m, p: Parse(m)))
            .Where(x => x.p != null)
            .OrderBy(x => x.m.Index)
            .ToList();

        var fs = new FormattedString();
        int pos = 0;
        foreach (var (m, p) in matches)
        {
            // A match starting before the end of the last link overlaps it and is skipped.
            if (m.Index < pos) continue;
            if (m.Index > pos) fs.Spans.Add(new Span { Text = text[pos..m.Index] });
            var (lat, lon) = p!.Value;

            var span = new Span { Text = m.Value, TextDecorations = TextDecorations.Underline, FontAttributes = FontAttributes.Bold };
            span.SetAppThemeColor(Span.TextColorProperty, Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
            // The service is resolved at tap time, and if it is absent the tap does nothing. Each
            // span's command keeps its own lat and lon.
            span.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
                IPlatformApplication.Current?.Services.GetService<ChartFocusService>()?.ShowLocation(lat, lon)) });
            fs.Spans.Add(span);
            pos = m.Index + m.Length;
        }
        if (pos < text.Length) fs.Spans.Add(new Span { Text = text[pos..] });
        return fs;
    }

    // Returns null when the tokens don't hold a valid WGS84 position (minutes ≥ 60,
    // latitude > 90°, longitude > 180°).
    private static (double Lat, double Lon)? Parse(System.Text.RegularExpressions.Match m)
    {
        // Replacing the comma lets "38,307" parse the same as "38.307" under the invariant
        // culture.
        static double Num(string s) => double.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);
        double latD = Num(m.Groups["latd"].Value), latM = Num(m.Groups["latm"].Value);
        double lonD = Num(m.Groups["lond"].Value), lonM = Num(m.Groups["lonm"].Value);
        if (latD > 90 || lonD > 180 || latM >= 60 || lonM >= 60) return null;

        // For example, 59°38.307'N 11°36.514'E gives 59 + 38.307/60 = 59.63845 and 11 + 36.514/60
        // ≈ 11.6086.
        double lat = latD + latM / 60.0, lon = lonD + lonM / 60.0;
        if (m.Groups["ns"].Value == "S") lat = -lat;
        // V counts as west alongside W, while E and Ø stay positive.
        if (m.Groups["ew"].Value is "W" or "V") lon = -lon;
        return (lat, lon);
    }

    private static string? When(MaritimeWarning w)
    {
        static string Fmt(DateTime utc)
        {
            var l = utc.ToLocalTime();
            // A time on today's local date shows only hours and minutes, and any other date adds
            // day/month.
            return l.Date == DateTime.Today ? l.ToString("HH:mm") : l.ToString("d/M HH:mm");
        }

        // A warning with only ValidToUtc set gets no time fact.
        if (w.ValidFromUtc is { } from && w.ValidToUtc is { } to)
            return Strings.Format("Warn_Valid", Fmt(from), Fmt(to));
        if (w.ValidFromUtc is { } from2)
            return Strings.Format("Warn_From", Fmt(from2));
        return null;
    }

    private static Style? Find(string key)
    {
        object? value = null;
        // Returns null when there is no current application, the key is missing, or the resource
        // is not a Style.
        if (!(Application.Current?.Resources.TryGetValue(key, out value) ?? false)) return null;
        return value as Style;
    }
}
