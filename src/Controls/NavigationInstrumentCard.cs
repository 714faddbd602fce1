/*
 * Shows the active route in a card: an ETA and distance summary, and, when the card is tall
 * enough, a scrollable list with one row per waypoint. Refresh takes the status from the store, or
 * builds one from the plotter's navigation data when the store has none, then stores it so size
 * changes can redraw without new data. UpdateList runs on each refresh and on each resize. It
 * decides whether the list shows, resizes the summary when that choice flips, and rebuilds or
 * refills the rows. Row labels are built only when a key of the route's identity, progress and
 * column mode changes; otherwise only their texts and colours are rewritten.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class NavigationInstrumentCard : ContentView, IInstrumentCard
{
    /// <summary>
    /// Last status shown, kept so a SizeChanged event can rebuild the list without a new store
    /// snapshot.
    /// </summary>
    private RouteNavigationStatus? _nav;
    private bool _fromPlotter;

    private const double ListMinHeight = 300;
    private const double FullColumnsMinWidth = 600;
    private const double ListFontSize = 18;

    /// <summary>
    /// Identity of the rows now built: route id, name, waypoint count, next index, arrival flag and
    /// column mode, joined with '|'.
    /// </summary>
    private string? _listKey;
    /// <summary>
    /// Null until the first UpdateList, so the summary sizes are applied on that first call
    /// whatever the result is.
    /// </summary>
    private bool? _lastShow;
    /// <summary>
    /// One entry per waypoint, in route order. FillRows pairs entry i with waypoint i.
    /// </summary>
    private readonly List<RowLabels> _rows = new();

    private sealed record RowLabels(Border Frame, Label Number, Label Name, Label Distance, Label Course, Label Eta, Label In);

    public NavigationInstrumentCard()
    {
        InitializeComponent();
        // Height and width decide whether the list shows and how many columns it has, so every
        // resize re-evaluates both.
        SizeChanged += (_, _) => UpdateList();
    }

    /// <summary>Segundo cartel expandido según el espacio que da el widget (cards grandes).</summary>
    private bool ShowList => Height >= ListMinHeight && (_nav?.Waypoints is { Count: > 0 });
    private bool FullColumns => Width >= FullColumnsMinWidth;

    public void Refresh(LiveDataStore store)
    {
        var nav = store.Navigation;
        var fromPlotter = false;
        // A null or false terminated flag both count as live plotter navigation.
        if (nav is null && store.BusData?.PlotterNavigation is { NavigationTerminated: not true } p)
        {
            nav = FromPlotter(p);
            fromPlotter = true;
        }

        _nav = nav;
        _fromPlotter = fromPlotter;

        ActiveView.IsVisible = nav is not null;
        IdleView.IsVisible = nav is null;
        RouteBadge.IsVisible = nav is not null;

        if (nav is null)
        {
            // With no status, ShowList is false, so this call only hides the list and restores the
            // summary layout.
            UpdateList();
            return;
        }

        RouteBadgeLabel.Text = fromPlotter ? Strings.Format("Nav_PlotterBadge", nav.RouteName) : nav.RouteName;
        TravelledField.IsVisible = !fromPlotter;

        if (nav.Arrived)
        {
            EtaLabel.Text = "--";
            TimeLeftLabel.Text = NavigationText.Title(nav);
        }
        else
        {
            EtaLabel.Text = NavigationText.Eta(nav.EtaUtc);
            TimeLeftLabel.Text = NavigationText.TimeLeft(nav.EtaUtc);
        }

        RemainingLabel.Text = NavigationText.Nm(nav.RemainingNm);
        TravelledLabel.Text = NavigationText.Nm(nav.TravelledNm);
        // The next index is zero-based, so the caption shows it plus one. Index 2 of 7 reads as
        // waypoint 3 of 7.
        NextCaption.Text = Strings.Format("Nav_NextWaypointN", nav.NextWaypointIndex + 1, nav.WaypointCount);
        NextLabel.Text = NavigationText.Next(nav);
        SpeedLabel.Text = NavigationText.Speed(nav.SpeedKnots);
        // Cross-track error is shown without its sign, so drift to either side shows the same
        // magnitude.
        CrossTrackLabel.Text = nav.CrossTrackNm is { } x ? NavigationText.Nm(Math.Abs(x)) : "--";

        UpdateList();
    }

    private void UpdateList()
    {
        var show = ShowList;
        RouteListHost.IsVisible = show;
        // Without the list, the summary spans both grid rows and is centred. With it, the summary
        // takes the top row only.
        Grid.SetRowSpan(ActiveView, show ? 1 : 2);
        ActiveView.VerticalOptions = show ? LayoutOptions.Start : LayoutOptions.Center;

        if (show != _lastShow)
        {
            _lastShow = show;
            ApplySummarySize(show);
        }

        if (show && _nav is not null)
            BuildOrFill(_nav);
    }

    /// <summary>Con el cartel en pantalla el resumen pasa a tamaño grande, sin él queda como un widget normal.</summary>
    private void ApplySummarySize(bool show)
    {
        // Summary values switch between 22 and 15 points, and captions between 14 and 11.
        foreach (var l in new[] { RemainingLabel, SpeedLabel, CrossTrackLabel, NextLabel, TravelledLabel })
            l.FontSize = show ? 22 : 15;
        foreach (var l in Captions())
            l.FontSize = show ? 14 : 11;
        TimeLeftLabel.FontSize = show ? 15 : 12;
        EtaLabel.FontSize = show ? 44 : 34;
        // Only the ETA label gets a tighter line height and a small margin in the large layout.
        EtaLabel.LineHeight = show ? -1 : 1;
        EtaLabel.Margin = show ? new Thickness(0, 4, 0, 2) : new Thickness(0);
    }

    // ========================= CARTEL =========================

    private void BuildOrFill(RouteNavigationStatus nav)
    {
        // FullColumns is part of the key, so crossing the 600-wide threshold rebuilds the rows
        // with the other column set.
        var key = $"{nav.RouteId}|{nav.RouteName}|{nav.Waypoints.Count}|{nav.NextWaypointIndex}|{nav.Arrived}|{FullColumns}";
        if (key != _listKey)
        {
            // A rebuild counts as a new route only when the prefix before the arrival and column
            // fields changes. A change that only flips Arrived or the column mode rebuilds without
            // scrolling.
            var newRoute = _listKey is null || !_listKey.StartsWith($"{nav.RouteId}|{nav.RouteName}|{nav.Waypoints.Count}|{nav.NextWaypointIndex}|");
            _listKey = key;
            BuildRows(nav);
            if (newRoute && nav.NextWaypointIndex < _rows.Count && !nav.Arrived)
            {
                // The row before the next waypoint is scrolled to the top, so the leg just
                // completed stays visible. With next at 0 the first row is used.
                var target = _rows[Math.Max(0, nav.NextWaypointIndex - 1)].Frame;
                // The scroll is queued on the dispatcher rather than run inline.
                Dispatcher.Dispatch(() => RouteListScroll.ScrollToAsync(target, ScrollToPosition.Start, false));
            }
        }
        FillRows(nav);
    }

    private IEnumerable<Label> Captions()
    {
        // Collects labels styled with the shared caption style by walking the active view. It
        // descends only into Layout children and leaves out TimeLeftLabel, which has its own
        // sizes.
        var style = Find("CaptionLabel");
        return Walk(ActiveView);

        IEnumerable<Label> Walk(IView view)
        {
            switch (view)
            {
                case Label l when l.Style == style && l != TimeLeftLabel: return new[] { l };
                case Layout layout: return layout.Children.SelectMany(Walk);
                default: return Array.Empty<Label>();
            }
        }
    }

    /// <summary>
    /// Los labels de las filas se crean una sola vez y después sólo se actualizan sus textos,
    /// así el scroll de la lista no se resetea contra los datos en vivo.
    /// </summary>
    private void BuildRows(RouteNavigationStatus nav)
    {
        var full = FullColumns;
        RouteListHeader.ColumnDefinitions.Clear();
        RouteListHeader.Children.Clear();
        // Columns creates new definitions on each call, so the header and every row grid each get
        // their own.
        foreach (var col in Columns(full)) RouteListHeader.ColumnDefinitions.Add(col);

        string[] heads = full
            ? new[] { "#", Strings.Get("Nav_ListWaypoint"), Strings.Get("Nav_ListDistance"), Strings.Get("Nav_ListCourse"), Strings.Get("Nav_Eta"), Strings.Get("Nav_ListIn") }
            : new[] { "#", Strings.Get("Nav_ListWaypoint"), Strings.Get("Nav_ListDistance"), Strings.Get("Nav_Eta") };
        for (var i = 0; i < heads.Length; i++)
        {
            var h = new Label { Text = heads[i], Style = Find("CaptionLabel"), FontSize = 13, MaxLines = 1 };
            // The first two headings, number and name, stay left-aligned. Numeric columns are
            // right-aligned to match the cells.
            if (i >= 2) h.HorizontalTextAlignment = TextAlignment.End;
            RouteListHeader.Add(h, i, 0);
        }

        RouteList.Clear();
        _rows.Clear();
        for (var k = 0; k < nav.Waypoints.Count; k++)
        {
            var row = new Grid { ColumnSpacing = 10 };
            foreach (var col in Columns(full)) row.ColumnDefinitions.Add(col);

            // A column of -1 creates a label that is never added to the grid. Narrow mode
            // therefore still has Course and In labels, and FillRows can write them
            // unconditionally.
            Label Cell(int column, bool end, string font = "DMMonoLight")
            {
                var l = new Label { FontFamily = font, FontSize = ListFontSize, MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center };
                l.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
                if (end) l.HorizontalTextAlignment = TextAlignment.End;
                if (column >= 0) row.Add(l, column);
                return l;
            }

            var number = Cell(0, false);
            var name = Cell(1, false, "Outfit");
            var distance = Cell(2, true);
            var course = full ? Cell(3, true) : Cell(-1, true);
            var eta = full ? Cell(4, true) : Cell(3, true);
            var stateIn = full ? Cell(5, true) : Cell(-1, true);

            var frame = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(8, 7),
                BackgroundColor = Colors.Transparent,
                Content = row,
            };
            RouteList.Add(frame);
            _rows.Add(new RowLabels(frame, number, name, distance, course, eta, stateIn));
        }
    }

    /// <summary>
    /// Full mode has 6 columns: number, name, distance, course, ETA and time left. Narrow mode has
    /// 4: number, name, distance and ETA.
    /// </summary>
    private static IEnumerable<ColumnDefinition> Columns(bool full) => full
        ? new ColumnDefinition[] { new(36), new(GridLength.Star), new(104), new(68), new(118), new(120) }
        : new ColumnDefinition[] { new(30), new(GridLength.Star), new(92), new(104) };

    private static readonly Color Gold = Color.FromArgb("#C8A96E");

    private void FillRows(RouteNavigationStatus nav)
    {
        var waypoints = nav.Waypoints;
        // The next index is clamped into the waypoint range. For an empty list this gives 0.
        var next = Math.Clamp(nav.NextWaypointIndex, 0, Math.Max(0, waypoints.Count - 1));
        var now = DateTime.UtcNow;

        // Distancia hasta cada waypoint, caminando la ruta tramo a tramo desde el próximo.
        var toLeg = new double?[waypoints.Count];
        // Example: 2.0 to the next waypoint, then legs of 3.5 and 1.5, give cumulative distances
        // 2.0, 5.5 and 7.0. A null start leaves every entry null, and arrival leaves all of them
        // null.
        var accumulated = nav.DistanceToNextNm;
        for (var i = next; i < waypoints.Count && !nav.Arrived; i++)
        {
            if (i > next && accumulated.HasValue)
                accumulated += DistanceNm(waypoints[i - 1], waypoints[i]);
            toLeg[i] = accumulated;
        }
        // Without a reported remaining distance, the cumulative distance to the last waypoint is
        // used as the route total.
        var totalRemaining = nav.RemainingNm ?? toLeg[^1];

        for (var i = 0; i < _rows.Count && i < waypoints.Count; i++)
        {
            var row = _rows[i];
            var passed = nav.Arrived || i < next;
            var current = !nav.Arrived && i == next;

            row.Number.Text = (i + 1).ToString();
            // The name falls back to the destination name, but only for the last waypoint, then to
            // a numbered placeholder.
            row.Name.Text = !string.IsNullOrWhiteSpace(waypoints[i].Name) ? waypoints[i].Name
                : (i == waypoints.Count - 1 && !string.IsNullOrWhiteSpace(nav.DestinationName) ? nav.DestinationName
                : Strings.Format("Nav_ListPoint", i + 1));
            var segment = i > 0 ? (double?)DistanceNm(waypoints[i - 1], waypoints[i]) : null;
            // The current row shows the live bearing to the next waypoint. Other rows show the
            // bearing of the leg that ends at them, and the first row has none.
            row.Course.Text = current ? NavigationText.Bearing(nav.BearingToNextDegrees) : NavigationText.Bearing(i > 0 ? BearingDegrees(waypoints[i - 1], waypoints[i]) : null);

            if (passed)
            {
                // Passed rows show the length of their own leg. Upcoming rows show the cumulative
                // distance from the vessel.
                row.Distance.Text = NavigationText.Nm(segment);
                row.Eta.Text = "✓";
                row.In.Text = Strings.Get("Nav_ListPassed");
            }
            else
            {
                row.Distance.Text = NavigationText.Nm(toLeg[i]);
                var etaUtc = EtaFor(nav, i, toLeg[i], totalRemaining, now, _fromPlotter);
                row.Eta.Text = NavigationText.Eta(etaUtc);
                row.In.Text = NavigationText.TimeLeft(etaUtc);
            }

            var opacity = passed ? 0.45 : 1;
            foreach (var l in new[] { row.Number, row.Name, row.Distance, row.Course, row.Eta, row.In })
                l.Opacity = opacity;

            // Rows are reused across refreshes, so colours and weight are set in both branches.
            // Otherwise a row that was current before would keep its highlight.
            row.Frame.BackgroundColor = current ? Color.FromArgb("#2A2414") : Colors.Transparent;
            row.Name.FontAttributes = current ? FontAttributes.Bold : FontAttributes.None;
            if (current)
            {
                row.Eta.TextColor = Gold;
                row.Number.TextColor = Gold;
            }
            else
            {
                row.Eta.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
                row.Number.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
            }
        }
    }

    /// <summary>
    /// ETA de cada waypoint: el del próximo viene dado, el resto se prorratea con el ETA total
    /// y la distancia restante de la ruta, o se calcula con la velocidad de aproximación.
    /// </summary>
    private static DateTime? EtaFor(RouteNavigationStatus nav, int index, double? distance, double? remaining, DateTime now, bool fromPlotter)
    {
        // This compares the raw NextWaypointIndex, not the clamped one used by FillRows.
        if (index == nav.NextWaypointIndex && nav.NextWaypointEtaUtc is { } nextEta)
            return nextEta;
        if (distance is not { } d)
            return null;
        // The plotter's ETA refers only to its target waypoint, so the others are estimated from
        // closing speed. At 5 nm and 6 knots that gives now plus 50 minutes.
        if (fromPlotter)
            return nav.SpeedKnots is > 0.3 and var sp ? now + TimeSpan.FromHours(d / sp) : null;
        if (index == nav.Waypoints.Count - 1 && nav.EtaUtc is { } arrival)
            return arrival;
        // The time to the route ETA is shared out by distance. With arrival 60 minutes away, 10 nm
        // remaining and a waypoint at 4 nm, the result is now plus 24 minutes. Min(1) keeps a
        // waypoint from getting an ETA later than the route's.
        if (nav.EtaUtc is { } eta && remaining is > 0.01 && eta > now)
            return now + TimeSpan.FromTicks((long)((eta - now).Ticks * Math.Min(1, d / remaining.Value)));
        // At or below 0.3 knots no speed-based ETA is produced, and null is returned.
        return nav.SpeedKnots is > 0.3 and var sp2 ? now + TimeSpan.FromHours(d / sp2) : null;
    }

    /// <summary>
    /// Haversine great-circle distance between two waypoints. Min(1.0) keeps rounding from passing
    /// a value above 1 to Asin.
    /// </summary>
    private static double DistanceNm(RouteWaypoint a, RouteWaypoint b)
    {
        const double r = 6_880.13;
        static double Rad(double deg) => deg * Math.PI / 180.0;
        var dLat = Rad(b.Latitude - a.Latitude);
        var dLon = Rad(b.Longitude - a.Longitude);
        var aa = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(a.Latitude)) * Math.Cos(Rad(b.Latitude)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return r * Math.Asin(Math.Min(1.0, Math.Sqrt(aa)));
    }

    private static double BearingDegrees(RouteWaypoint a, RouteWaypoint b)
    {
        static double Rad(double deg) => deg * Math.PI / 180.0;
        var y = Math.Sin(Rad(b.Longitude - a.Longitude)) * Math.Cos(Rad(b.Latitude));
        var x = Math.Cos(Rad(a.Latitude)) * Math.Sin(Rad(b.Latitude)) - Math.Sin(Rad(a.Latitude)) * Math.Cos(Rad(b.Latitude)) * Math.Cos(Rad(b.Longitude - a.Longitude));
        // Atan2 returns -180 to 180 degrees. Adding 360 and taking the remainder maps this to 0 to
        // 360, so -90 becomes 270.
        return (Math.Atan2(y, x) * 180.0 / Math.PI + 360) % 360;
    }

    /// <summary>
    /// Returns null when there is no current application, the key is missing, or the resource is
    /// not a Style.
    /// </summary>
    private static Style? Find(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var s) == true ? s as Style : null;

    // ========================= RESPALDO DEL PLOTTER =========================

    /// <summary>Navegación calculada en el Plotter. Sin aviso de ruta tiene destino, distancia al WP, rumbo y ETA al waypoint.</summary>
    private static RouteNavigationStatus FromPlotter(BusPlotterNavigation p)
    {
        // Finds the list position of the waypoint whose Id matches the destination number. It is
        // -1 when there is no number or no match, and NextWaypointIndex then falls back to 0.
        var dest = p.DestinationWaypointNumber is { } d ? p.Waypoints.FindIndex(w => w.Id == d) : -1;
        // Coordinates are copied only when every waypoint has both values. Otherwise the list is
        // empty, and ShowList keeps the waypoint list hidden.
        var all = p.Waypoints.Count > 0 && p.Waypoints.All(w => w.Latitude.HasValue && w.Longitude.HasValue);
        // Only the leg to the target waypoint is known here, so its distance also serves as the
        // remaining distance. WaypointCount is at least 1 for the caption. Arrival requires
        // entering the arrival circle at the last waypoint. With no waypoints, dest and Count-1
        // are both -1, so the arrival circle alone decides it.
        return new RouteNavigationStatus
        {
            RouteName = p.RouteName ?? Strings.Get("Nav_PlotterRoute"),
            DestinationName = p.DestinationName,
            NextWaypointName = p.DestinationName,
            NextWaypointIndex = dest >= 0 ? dest : 0,
            WaypointCount = Math.Max(p.Waypoints.Count, 1),
            DistanceToNextNm = p.DistanceToWaypointNm,
            BearingToNextDegrees = p.BearingToWaypointDegrees,
            RemainingNm = p.DistanceToWaypointNm,
            CrossTrackNm = p.CrossTrackNm,
            SpeedKnots = p.ClosingVelocityKnots,
            EtaUtc = p.EtaUtc,
            NextWaypointEtaUtc = p.EtaUtc,
            Arrived = p.ArrivalCircleEntered == true && dest == p.Waypoints.Count - 1,
            Waypoints = all
                ? p.Waypoints.Select(w => new RouteWaypoint { Latitude = w.Latitude!.Value, Longitude = w.Longitude!.Value, Name = w.Name }).ToList()
                : new(),
        };
    }
}
