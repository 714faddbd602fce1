/*
 * Loads one trip's details and track points through the API client, then fills the header,
 * logbook, stats, charts and other sections, and hands the route to an embedded web view for the
 * map. OnAppearing runs LoadAsync only once SetTrip has supplied a trip. LoadAsync refreshes the
 * trip, fetches points, derives a summary when the server gives none, and populates every section
 * from the shared _points and _summary. Arrange moves the same section views between one column
 * and a two-row grid whenever the width crosses 1000, and rebuilds the stats grid to match.
 * Leaving the page stops playback and saves notes that differ from the last saved text.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Seltabex.Display.Models;

namespace Seltabex.Display.Views;

public partial class RouteDetailPage : ContentPage
{
    private const double PlaybackSpeedScale = 0.5;
    private const int PhotoMaxSide = 2048;
    private const int PhotoThumb = 120;

    private readonly IApiClient _api;
    private readonly LiveDataStore _store;
    private TripSummary? _trip;
    private TripSummaryData? _summary;
    private List<TripPoint> _points = new();
    /// <summary>
    /// Together with _pendingRouteLoad this gates the route hand-off: LoadAsync raises the pending
    /// flag once points exist, but only pushes the route right away when this flag is already true.
    /// </summary>
    private bool _routeLoadedInBrowser;
    private bool _pendingRouteLoad;
    /// <summary>
    /// A value of -1 matches neither layout mode, so the next Arrange always rebuilds; LoadAsync
    /// resets it to force a fresh layout once data is in place.
    /// </summary>
    private int _mode = -1;
    private System.Timers.Timer? _playbackTimer;
    private readonly TripChartDrawable _speedChart = new();
    private readonly TripChartDrawable _windChart = new();
    private readonly TripChartDrawable _rpmChart = new();
    private int _speedMultiplier = 4;
    private readonly List<Border> _speedButtons = new();
    /// <summary>
    /// Compared with the editor text in OnDisappearing to decide whether a save is needed.
    /// </summary>
    private string _savedNotes = "";
    private bool _suppressNoteChange;
    private List<Voyage> _voyages = new();

    public RouteDetailPage(IApiClient api, LiveDataStore store)
    {
        InitializeComponent();
        _api = api;
        _store = store;
        SpeedChart.Drawable = _speedChart;
        WindChart.Drawable = _windChart;
        RpmChart.Drawable = _rpmChart;
        BuildSpeedButtons();
        // Runs on every resize, but Arrange returns early unless the width crosses the 1000
        // threshold.
        SizeChanged += (_, _) => Arrange(Width);
    }

    public void SetTrip(TripSummary trip) { _trip = trip; }

    public Action? TripChanged { get; set; }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_trip is null) return;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var trip = _trip;
        if (trip is null) return;
        var detailed = await _api.GetTripAsync(trip.Id);
        // A null detail response keeps the summary trip passed to SetTrip.
        if (detailed is not null) _trip = trip = detailed;
        PopulateHeader(trip);
        PopulateLogbook(trip);

        var baseUrl = _api.BaseUrl;
        // Setting Source only while it is null keeps a reload from navigating the web view again.
        if (!string.IsNullOrEmpty(baseUrl) && Browser.Source is null)
            Browser.Source = MapPageUrl.Build(baseUrl, "maps-app/route.html", null,
                                              bearerToken: _api.BearerTokenValue);

        var fetched = await _api.GetTripPointsAsync(trip.Id);
        _points = fetched ?? new();
        _summary = trip.Summary ?? SummaryFromPoints(trip, _points);
        // The status message is shown only when there are no points and no server summary; a null
        // fetch means failure, an empty list means no positions.
        if (_points.Count == 0 && trip.Summary is null)
        {
            ShowStatus(Strings.Get(fetched is null ? "Route_TrackFetchFailed" : "Route_NoPositions"));
            return;
        }

        StatusLabel.IsVisible = false;
        LayoutHost.IsVisible = true;
        PopulateHeader(trip);
        PopulateCharts();
        PopulateWeather();
        PopulateEngine();
        PopulateShips();
        PopulateEvents();
        // Math.Max keeps the maximum valid with no points, which can happen when a server summary
        // exists: 0 points gives 0, 120 points give 119.
        ScrubSlider.Maximum = Math.Max(0, _points.Count - 1);
        ScrubSlider.Value = 0;
        if (_points.Count > 0) UpdateScrub(0);
        // An open trip has no EndUtc, so the range ends at the current time.
        RangeLabel.Text = $"{Local(trip.StartUtc):HH:mm} – {Local(trip.EndUtc ?? DateTime.UtcNow):HH:mm}";
        _mode = -1;
        Arrange(Width);
        _pendingRouteLoad = true;
        if (_routeLoadedInBrowser) await LoadRouteIntoBrowserAsync();
        // Not awaited, so photos load while the page is already usable.
        LoadPhotosAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        StopPlayback();
        // Don't lose a half-typed note when navigating back without tapping save.
        if ((NotesEditor.Text ?? "") != _savedNotes) _ = SaveNotesAsync();
    }

    /// <summary>
    /// Unspecified kinds are treated as UTC before conversion; values already marked Local pass
    /// through unchanged.
    /// </summary>
    private static DateTime Local(DateTime utc) =>
        (utc.Kind == DateTimeKind.Local ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToLocalTime();

    private void ShowStatus(string text)
    {
        StatusLabel.Text = text;
        StatusLabel.IsVisible = true;
        LayoutHost.IsVisible = false;
        MapLoadingIndicator.IsRunning = false;
    }

    /// <summary>Lægger sektionerne ud efter bredden: én kolonne på smalle skærme,
    /// kort og tal side om side på brede.</summary>
    private void Arrange(double width)
    {
        // Width is 0 or negative before the first layout pass, so nothing is arranged until a real
        // size arrives.
        if (width <= 0) return;
        var mode = width >= 1000 ? 1 : 0;
        if (mode == _mode) return;
        _mode = mode;
        // Each section is detached from whatever stack or grid held it, since a view can have only
        // one parent and the wide layout wraps them in containers.
        foreach (var section in Sections) Detach(section);
        LayoutHost.Children.Clear();
        if (mode == 0)
        {
            foreach (var section in Sections) LayoutHost.Children.Add(section);
        }
        else
        {
            // A 3:2 star split gives the map three fifths of the width left after the 14-unit
            // column spacing.
            LayoutHost.Children.Add(Row(MapSection, Stack(StatsSection, ChartsSection), 3, 2));
            LayoutHost.Children.Add(Row(Stack(WeatherSection, EngineSection, ShipsSection), Stack(EventsSection, PhotosSection, LogSection), 1, 1));
        }
        // The wide layout puts stats in the narrower right column, so it uses two columns instead
        // of four.
        BuildStats(mode == 1 ? 2 : 4);
    }

    /// <summary>
    /// A new array is built on each read, but it always holds the same section instances.
    /// </summary>
    private View[] Sections => new View[]
    {
        MapSection, StatsSection, ChartsSection, WeatherSection, EngineSection,
        ShipsSection, EventsSection, PhotosSection, LogSection,
    };

    private static void Detach(View v)
    {
        if (v.Parent is Layout parent) parent.Children.Remove(v);
    }

    private static VerticalStackLayout Stack(params View[] views)
    {
        var stack = new VerticalStackLayout { Spacing = 14 };
        foreach (var view in views) stack.Children.Add(view);
        return stack;
    }

    private static Grid Row(View left, View right, double leftStar, double rightStar)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(leftStar, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(rightStar, GridUnitType.Star)));
        grid.Add(left, 0, 0);
        grid.Add(right, 1, 0);
        return grid;
    }

    private void PopulateHeader(TripSummary trip)
    {
        var from = _summary?.StartPlace;
        var to = _summary?.EndPlace;
        // Precedence: the trip name, then "from → to" when both places exist and differ, then
        // whichever place exists, then the local start date.
        TitleLabel.Text = !string.IsNullOrWhiteSpace(trip.Name) ? trip.Name
            : from is not null && to is not null && from != to ? from + " → " + to
            : from ?? to ?? Local(trip.StartUtc).ToString("d. MMMM yyyy", CultureInfo.CurrentCulture);

        var start = Local(trip.StartUtc);
        var end = trip.EndUtc is { } endUtc ? Local(endUtc).ToString("HH:mm") : Strings.Get("Trip_Ongoing");
        SubtitleLabel.Text = $"{start.ToString("ddd d. MMM", CultureInfo.CurrentCulture)} · {start:HH:mm} – {end} · {FormatDuration(TimeSpan.FromSeconds(trip.DurationSeconds))}";
        EndTripButton.IsVisible = trip.EndUtc is null;
    }

    /// <summary>
    /// 90 minutes gives "1 t 30 min"; 30 seconds gives "1 min" because Math.Max lifts a zero minute
    /// count to one.
    /// </summary>
    private static string FormatDuration(TimeSpan span) =>
        span.TotalHours >= 1
            ? $"{(int)span.TotalHours} t {span.Minutes:00} min"
            : $"{Math.Max(1, span.Minutes)} min";

    private void BuildStats(int columns)
    {
        StatsSection.Children.Clear();
        StatsSection.ColumnDefinitions.Clear();
        StatsSection.RowDefinitions.Clear();
        for (var i = 0; i < columns; i++)
            StatsSection.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        var s = _summary;
        var stats = new List<(string Title, string Value, string Unit, string Note)>
        {
            (Strings.Get("Trip_Distance"),
             $"{(s is not null ? s.DistanceNm : _trip?.DistanceNm ?? 0):0.0}",
             "sm",
             Strings.Get("Trip_OverGround")),
            (Strings.Get("Trip_AvgSpeed"),
             s?.AvgSogKn is { } avg ? $"{avg:0.0}" : "--",
             "kn",
             Strings.Get("Trip_WhileMoving")),
            (Strings.Get("Trip_MaxSpeed"),
             s?.MaxSogKn is { } max ? $"{max:0.0}" : "--",
             "kn",
             s?.MaxSogUtc is { } at ? Strings.Format("Trip_AtTime", Local(at).ToString("HH:mm")) : ""),
            (Strings.Get("Trip_MinDepth"),
             s?.MinDepthM is { } min ? $"{min:0.0}" : "--",
             "m",
             s?.AvgDepthM is { } avgDepth ? Strings.Format("Trip_AvgDepth", avgDepth.ToString("0.0")) : ""),
        };

        // Cards fill rows left to right and a row is added at each row start; with 2 columns,
        // index 3 lands in column 1, row 1.
        for (var i = 0; i < stats.Count; i++)
        {
            if (i % columns == 0) StatsSection.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            StatsSection.Add(StatCard(stats[i]), i % columns, i / columns);
        }
    }

    private View StatCard((string Title, string Value, string Unit, string Note) c)
    {
        // The value and its unit share one label, with the unit as a smaller muted span.
        var value = new Label { Style = S("TripNumber"), FontSize = 26 };
        value.FormattedText = new FormattedString
        {
            Spans =
            {
                new Span { Text = c.Value },
                new Span { Text = " " + c.Unit, FontSize = 14, TextColor = Muted },
            },
        };
        return new Border
        {
            Style = S("TripCard"),
            Padding = new Thickness(16, 14),
            Content = new VerticalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    new Label { Text = c.Title, Style = S("TripSection"), FontSize = 11 },
                    value,
                    new Label { Text = c.Note, Style = S("TripMuted"), IsVisible = c.Note.Length > 0 },
                },
            },
        };
    }

    private void PopulateCharts()
    {
        // The theme is read only here, so a theme change shows after the charts are populated
        // again.
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        foreach (var chart in new[] { _speedChart, _windChart, _rpmChart }) chart.Dark = dark;

        _speedChart.Line = _points.Select(p => p.Sog).ToArray();
        _speedChart.LineColor = Color.FromArgb("#C8A96E");
        _speedChart.Area = _points.Select(p => p.Dep).ToArray();
        _speedChart.AreaColor = Color.FromArgb("#2B5A80");

        var wind = _points.Select(p => p.Ws).ToArray();
        // The wind chart is hidden unless at least one point has a wind value.
        WindChartHost.IsVisible = wind.Any(w => w.HasValue);
        _windChart.Line = wind;
        _windChart.LineColor = Color.FromArgb("#7EB8D4");
        _windChart.Reference = _summary?.Forecast?.WindMs;
        WindForecastLegend.IsVisible = _summary?.Forecast is not null;

        // Only the first engine's RPM is charted; points with no engines yield null.
        _rpmChart.Line = _points
            .Select<TripPoint, double?>(p => p.Engines is { Count: > 0 } engines ? engines[0].Rpm : null)
            .ToArray();
        _rpmChart.LineColor = Color.FromArgb("#C8A96E");

        // With fewer than two points there is nothing to draw a line between, so the charts are
        // hidden.
        ChartsSection.IsVisible = _points.Count > 1;
        SpeedChart.Invalidate();
        WindChart.Invalidate();
        RpmChart.Invalidate();
    }
}
