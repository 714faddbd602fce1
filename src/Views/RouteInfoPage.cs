/*
 * Builds the route detail page in code: per-hour weather cards, departure alternative rows, the
 * header, the name editor and the distance and time stats. Show stores the route and boat figures,
 * fills the speed field, settles the departure, renders every section and then starts the warning,
 * destination and forecast loads. Tapping a future hour or an alternative row changes the
 * departure through DepartureChanged. The first tap on an alternative also keeps that forecast's
 * alternatives and original departure. CaptureState and RestoreState carry scroll position, group
 * expansion and departure between showings, and RestoreState must run before Show for its
 * departure to be used.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls.Shapes;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using BrowserLauncher = Microsoft.Maui.ApplicationModel.Launcher;

namespace Seltabex.Display.Views;

public partial class RouteInfoPage : ContentPage
{
    // ------------------------------------------------- Vejr/bro undervejs

    private Microsoft.Maui.Controls.View HourDetail(RouteForecastHour h)
    {
        var kultur = CultureInfo.CurrentCulture;
        var stak = new VerticalStackLayout { Spacing = 6 };

        // Converted to local once and used both in the title and in the check below for whether
        // this hour is still ahead.
        var lokal = h.Utc.ToLocalTime();
        stak.Add(new Microsoft.Maui.Controls.Label
        {
            Text = Strings.Format("RouteInfo_DetTitelEfter",
            WhenText(lokal), h.DistanceNm.ToString("0.#", kultur)),
            FontSize = 15, FontAttributes = FontAttributes.Bold,
            TextColor = LevelColour(h.Level),
        });

        var linjer = new List<string>();
        if (h.WindMs is double vind)
        {
            // With no bearing a dash stands in for the direction; otherwise Kompas gives a
            // localized point name plus degrees.
            var tekst = Strings.Format("RouteInfo_DetVind", vind.ToString("0.#", kultur), h.WindFromDegrees is double v ? Kompas(v) : "–");
            // Gusts are shown only when they exceed the mean wind by at least 1 m/s, e.g. wind 6.0
            // with gust 6.8 is left out, gust 7.0 is shown.
            if (h.GustMs is double kast && kast >= vind + 1)
                tekst += " · " + Strings.Format("RouteInfo_VejrStoed", kast.ToString("0.#", kultur));
            // The side value is appended to the resource key, so each WindSide value needs its own
            // string.
            if (h.WindSide is string side) tekst += " · " + Strings.Get("RouteInfo_DetSide_" + side);
            linjer.Add("💨  " + tekst);
        }
        if (h.WaveM is double boelger)
            linjer.Add("🌊  " + Strings.Format("RouteInfo_DetBoelger", boelger.ToString("0.0", kultur)));
        // The rain line is always present; missing rain or less than 0.1 mm/h counts as dry.
        linjer.Add("☂  " + (h.RainMmH is double regn && regn >= 0.1
            ? Strings.Format("RouteInfo_DetRegn", regn.ToString("0.0", kultur))
            : Strings.Get("RouteInfo_DetToert")));
        // A positive value runs with the route and a negative one against it; only the magnitude
        // is printed, e.g. -0.4 gives the "against" text with 0.4, while anything under 0.1 kn is
        // dropped.
        if (h.CurrentAlongKn is double strom && Math.Abs(strom) >= 0.1)
            linjer.Add("⇄  " + Strings.Format(strom >= 0
                ? "RouteInfo_DetStroemMed" : "RouteInfo_DetStroemImod",
                Math.Abs(strom).ToString("0.0", kultur)));

        var detaljer = new VerticalStackLayout { Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var t in linjer) detaljer.Add(Line(t));
        stak.Add(detaljer);

        // Only hours still in the future offer a button to use that time as the departure.
        if (lokal > DateTime.Now)
        {
            var knap = new Microsoft.Maui.Controls.Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                StrokeThickness = 1,
                Stroke = Color.FromArgb(Dark ? "#C8A96E" : "#D97706"),
                Padding = new Thickness(14, 10),
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 4, 0, 0),
                Content = new Microsoft.Maui.Controls.Label
                {
                    Text = Strings.Format("RouteInfo_DetVaelgAfgang", WhenText(lokal)),
                    FontSize = 14, FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb(Dark ? "#C8A96E" : "#D97706"),
                },
            };
            // Clears the selected hour before switching, and passes false where alternative rows
            // pass true.
            knap.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => { _selectedHourUtc = null; DepartureChanged(lokal, false); }),
            });
            stak.Add(knap);
        }

        var kort = new Microsoft.Maui.Controls.Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            StrokeThickness = 1,
            Padding = new Thickness(14, 12),
            Content = stak,
        };
        kort.SetAppThemeColor(Microsoft.Maui.Controls.Border.StrokeProperty, Color.FromArgb("#DCE0EA"), Color.FromArgb("#2A3350"));
        kort.SetAppThemeColor(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, Color.FromArgb("#F7F9FC"), Color.FromArgb("#111833"));
        return kort;
    }

    private static string Kompas(double grader)
    {
        string[] ordene = Strings.Get("RouteInfo_Kompas").Split(',');
        // A translation without exactly eight names falls back to bare degrees instead of indexing
        // out of range.
        if (ordene.Length != 8) return $"{grader:0}°";
        // Normalizes negative and large angles into 0–360, rounds to the nearest 45° sector, and %
        // 8 folds 360 back to the first name; e.g. -10 becomes 350, 350/45 = 7.78 rounds to 8,
        // then 8 % 8 = 0; 200 gives 4.44 and index 4.
        int i = (int)Math.Round((((grader % 360) + 360) % 360) / 45) % 8;
        return $"{ordene[i]} ({grader:0}°)";
    }

    /// <summary>En afgangstid: farve efter sejlbarheden, og hele kortet vælger den.</summary>
    private Microsoft.Maui.Controls.View AlternativeRow(
        RouteForecastAlternative a, RouteForecast nu, RouteForecast vist)
    {
        var kultur = CultureInfo.CurrentCulture;
        var afgang = a.DepartureUtc.ToLocalTime();
        // A one-minute tolerance marks the row matching the shown forecast's departure, even if
        // the times differ by seconds.
        bool valgt = Math.Abs((a.DepartureUtc - vist.DepartureUtc).TotalMinutes) < 1;

        var prik = new Microsoft.Maui.Controls.Shapes.Ellipse
        {
            WidthRequest = 14, HeightRequest = 14,
            Fill = new SolidColorBrush(LevelColour(a.Level)),
            VerticalOptions = LayoutOptions.Center,
        };
        var tid = new Microsoft.Maui.Controls.Label
        {
            Text = $"{WhenText(afgang)} · {Strings.Format("RouteInfo_VejrFremme", WhenText(a.ArrivalUtc.ToLocalTime()))}",
            FontSize = 15, FontAttributes = FontAttributes.Bold,
        };
        tid.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        var forhold = new List<string>();
        if (a.MaxWindMs is double vind)
            forhold.Add(Strings.Format("RouteInfo_VejrVind", vind.ToString("0.#", kultur)));
        if (a.MaxWaveM is double boelger)
            forhold.Add(Strings.Format("RouteInfo_VejrBoelger", boelger.ToString("0.#", kultur)));
        if (a.ArrivesInDark) forhold.Add(Strings.Get("RouteInfo_AltMoerke"));
        var linje = Muted(string.Join(" · ", forhold), new Thickness(0));

        // Hvorfor den anbefales frem for nu - bedømt mod den uændrede
        // sejlads, ikke mod det forrige forslag.
        var begrundelser = new List<string>();
        // Null Reasons counts as no reasons, and unknown codes are skipped.
        foreach (string grunde in a.Reasons ?? new List<string>())
        {
            switch (grunde)
            {
                case "calmer":
                    begrundelser.Add(Strings.Get("RouteInfo_GrundRoligere"));
                    break;
                case "daylight":
                    begrundelser.Add(Strings.Get("RouteInfo_GrundDagslys"));
                    break;
                case "current":
                    // The gain is measured against the unchanged sailing nu. When nu loses five
                    // minutes or more to the current, both the gain and nu's loss are shown; e.g.
                    // nu -12 and alternative +3 give "15" and "12".
                    string forskel = Math.Round(a.CurrentMinutes - nu.CurrentMinutes).ToString("0", kultur);
                    begrundelser.Add(nu.CurrentMinutes <= -5
                        ? Strings.Format("RouteInfo_GrundModstroem", forskel,
                            Math.Round(-nu.CurrentMinutes).ToString("0", kultur))
                        : Strings.Format("RouteInfo_GrundMedstroem", forskel));
                    break;
            }
        }
        // Hidden when no reason applied, so the row does not reserve an empty line.
        var grunden = new Microsoft.Maui.Controls.Label
        {
            Text = string.Join("\n", begrundelser),
            FontSize = 13, TextColor = LevelColour(0),
            IsVisible = begrundelser.Count > 0,
        };

        var pil = new Microsoft.Maui.Controls.Label
        {
            Text = valgt ? "✓" : "›", FontSize = valgt ? 20 : 24,
            VerticalOptions = LayoutOptions.Center,
        };
        if (valgt) pil.TextColor = LevelColour(0);
        else pil.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty, Color.FromArgb("#9AA6BC"), Color.FromArgb("#5A6880"));

        var raekke = new Microsoft.Maui.Controls.Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            Padding = new Thickness(12, 10),
        };
        raekke.Add(prik, 0, 0);
        raekke.Add(new VerticalStackLayout { Spacing = 2, Children = { tid, linje, grunden } }, 1, 0);
        raekke.Add(pil, 2, 0);

        var kort = new Microsoft.Maui.Controls.Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            StrokeThickness = 1,
            Content = raekke,
        };
        // Dark is read once here, so the chosen outline keeps its colour until the row is rebuilt,
        // unlike the theme-bound colours used otherwise.
        if (valgt)
        {
            kort.Stroke = Color.FromArgb(Dark ? "#C8A96E" : "#D97706");
            kort.StrokeThickness = 2;
        }
        else kort.SetAppThemeColor(Microsoft.Maui.Controls.Border.StrokeProperty, Color.FromArgb("#DCE0EA"), Color.FromArgb("#2A3350"));
        kort.SetAppThemeColor(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, Color.FromArgb("#F7F9FC"), Color.FromArgb("#111833"));
        kort.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => {
                // The list is pinned only on the first tap. It keeps nu's alternatives, nu itself
                // and whether the departure was "now" (no departure set), so later taps still show
                // the first list.
                if (_pinnedAlts is null)
                {
                    _pinnedAlts = nu.Alternatives.ToList();
                    _pinnedFrom = nu;
                    _pinnedOriginalWasNow = !_departureLocal.HasValue;
                    _pinnedOriginalLocal = _departureLocal;
                }
                DepartureChanged(afgang, true);
            }),
        });
        return kort;
    }

    private static string DayAndTime(DateTime local)
    {
        var kultur = CultureInfo.CurrentCulture;
        // The colon is escaped so it is printed literally instead of as the culture's time
        // separator.
        var time = local.ToString("HH\\:mm", kultur);
        // Compares calendar dates, not elapsed time: today gives only the time, tomorrow adds the
        // tomorrow word, and any other day, including past days, shows weekday and date.
        return (local.Date - DateTime.Today).Days switch
        {
            0 => time,
            1 => $"{Strings.Get("RouteInfo_IMorgen")} {time}",
            _ => $"{local.ToString("ddd d. MMM", kultur)} {time}",
        };
    }

    // -------------------------------------------------------------- Oplysninger

    public event EventHandler<PlannedRoute>? SailRequested;
    public event EventHandler<PlannedRoute>? EditRequested;
    public event EventHandler<PlannedRoute>? DeleteRequested;
    public event EventHandler<PlannedRoute>? NavigateRequested;
    public event EventHandler<(PlannedRoute Route, double Lat, double Lon, string TekstId)>? ShowPlaceRequested;
    public event EventHandler<(PlannedRoute Route, int WaypointIndex)>? ShowBridgeRequested;
    /// <summary>Navnet eller maalfarten er aendret og gemt.</summary>
    public event EventHandler<PlannedRoute>? RouteSaved;

    /// <summary>
    /// Gem tilstanden, saa Vis kan hente den tilbage.
    /// </summary>
    public ViewState CaptureState() => new(
        PageScroll.ScrollY,
        _groups.ToDictionary(g => g.Key, g => g.Value.Expanded),
        _departureLocal);

    /// <summary>
    /// The state is kept for the later Expanded and RestoreScrollAsync lookups, and the departure
    /// is set so the next Show picks it up.
    /// </summary>
    public void RestoreState(ViewState state)
    {
        _restore = state;
        _departureLocal = state.DepartureLocal;
    }

    /// <summary>
    /// The saved flag is used only when a state was restored and holds this title; otherwise the
    /// caller's default applies.
    /// </summary>
    private bool Expanded(string titel, bool standard)
        => _restore is not null && _restore.Expanded.TryGetValue(titel, out bool v) ? v : standard;

    private async Task RestoreScrollAsync()
    {
        ViewState? r = _restore;
        // Restores at most once per page, and only for a positive offset.
        if (r is null || r.ScrollY <= 0 || _restoredScroll) return;
        // Siden skal have vaeret malt for at kunne rulle.
        await Task.Delay(150);
        // Gives up when the content is not yet tall enough to reach the offset with half a
        // viewport to spare, e.g. ScrollY 800 and height 600 need 1100 of content. The flag stays
        // unset, so a later call can try again.
        if (PageScroll.ContentSize.Height < r.ScrollY + PageScroll.Height * 0.5) return;
        _restoredScroll = true;
        await PageScroll.ScrollToAsync(0, r.ScrollY, animated: false);
    }

    /// <summary>
    /// Default boat figures until Show supplies the real ones.
    /// </summary>
    private double _kontur = 2.5;
    private double _dybgang = 1.5;
    /// <summary>
    /// The tuples hold a waypoint index, bridge id, name and kind, in the order of Show's
    /// parameter.
    /// </summary>
    private IReadOnlyList<(int, int, string, string)> _broer = Array.Empty<(int, int, string, string)>();

    /// <summary>
    /// Keyed by group title; CaptureState saves each group's Expanded flag under the same key.
    /// </summary>
    private readonly Dictionary<string, DestinationGroup> _groups = new();

    public RouteInfoPage(IApiClient api, IServiceProvider services, LiveDataStore store, RemoteConnectionState remote)
    {
        InitializeComponent();
        SpeedEntry.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(SpeedEntry);
        var tryk = new TapGestureRecognizer();
        tryk.Tapped += async (_, _) => await CloseSpeedKeyboardAsync();
        // A tap anywhere in the scrolled content closes the speed keyboard.
        PageScroll.Content?.GestureRecognizers.Add(tryk);
        SpeedEntry.Completed += async (_, _) => await CloseSpeedKeyboardAsync();
        _api = api;
        _services = services;
        _store = store;
        _remote = remote;
        // Colored edit icon.
        RenameIcon.Content = Icon(
            "F1 M3 17.2 V21 H6.8 L18 9.8 L14.2 6 Z M20.7 7.1 C21.1 6.7 21.1 6.1 20.7 5.7 L18.3 3.3 C17.9 2.9 17.3 2.9 16.9 3.3 L15.1 5.1 L18.9 8.9 Z",
            Color.FromArgb("#2F6FD6"), 18);
        // Layoutet retter sig efter bredden.
        SizeChanged += (_, _) => Dispatcher.Dispatch(() => LayoutColumns(Width));
        // Sets an initial layout at width 0 before the page has been sized.
        LayoutColumns(0);
    }

    /// <param name="broer">Broer langs ruten, som klienten allerede har hentet.</param>
    public void Show(PlannedRoute route, double kontur, double dybgang,
        IReadOnlyList<(int Index, int BridgeId, string Navn, string Kind)> broer)
    {
        _route = route;
        _kontur = kontur;
        _dybgang = dybgang;
        _broer = broer;

        // The flag is raised only while the speed text is set from code.
        _fillingFields = true;
        SpeedEntry.Text = route.SpeedKnots?.ToString("0.#", CultureInfo.CurrentCulture) ?? "";
        _fillingFields = false;
        // The placeholder shows the default speed when the route has none.
        SpeedEntry.Placeholder = StandardFart.ToString("0.#", CultureInfo.CurrentCulture);
        // A restored or chosen departure wins over the route's stored one, and it stays null when
        // neither exists.
        SetDeparture(_departureLocal ?? route.DepartureUtc?.ToLocalTime());

        RenderHeader();
        RenderStats();
        BuildActions();
        BuildLegs();
        BuildTimeline();
        // The three loads start without being awaited, so Show returns before their data arrives.
        LoadWarningsAsync();
        LoadDestinationAsync();
        LoadForecastAsync();
    }

    private void RenderHeader()
    {
        TitleLabel.Text = _route.Name;
        // A creation time at or near DateTime.MinValue counts as unset and gives an empty date.
        // TrimEnd then strips the separator this leaves behind.
        string dato = _route.CreatedUtc > DateTime.MinValue.AddDays(1)
            ? _route.CreatedUtc.ToLocalTime().ToString("d. MMMM yyyy", CultureInfo.CurrentCulture)
            : "";
        SubtitleLabel.Text = Strings.Format("RouteInfo_Undertitel", _route.Waypoints.Count, dato).TrimEnd(' ', '·');
    }

    // ----------------------------------------------------------- Navnet kan aendres

    private void OnRenameStartTapped(object sender, TappedEventArgs e)
    {
        NameEntry.Text = _route.Name;
        NameShowRow.IsVisible = false;
        NameEditRow.IsVisible = true;
        NameEntry.Focus();
    }

    private void OnRenameCancelClicked(object sender, EventArgs e) => EndRename();

    private void EndRename()
    {
        CloseKeyboardAsync(NameEntry);
        NameEditRow.IsVisible = false;
        NameShowRow.IsVisible = true;
    }

    private async void OnRenameSaveClicked(object sender, EventArgs e)
    {
        string tekst = (NameEntry.Text ?? "").Trim();
        // An empty name or an unchanged one just closes the editor without calling the server.
        if (tekst.Length == 0 || tekst == _route.Name) { EndRename(); return; }

        // Resends the whole plan with the same waypoints, speed and departure, so only the name
        // changes.
        var opdateret = await _api.UpdateRoutePlanAsync(
            _route.Id, tekst, _route.Waypoints, _route.SpeedKnots, departureUtc: _route.DepartureUtc);
        // A null result means the save failed; the editor stays open and the error is shown.
        if (opdateret is null)
        {
            ShowError(_api.LastError ?? Strings.Get("MapPage_RutenKunneIkkeGemmes"));
            return;
        }
        _route = opdateret;
        HideError();
        EndRename();
        RenderHeader();
        BuildTimeline();
        // Listeners receive the route returned by the server, not the local text.
        RouteSaved?.Invoke(this, opdateret);
    }

    private void RenderStats()
    {
        double meter = MapPage.RouteLegs(_route).Sum(l => l.meters);
        // Hours are nautical miles divided by knots, e.g. 18,520 m is 10 nm, which at 5 kn takes 2
        // h. Without a speed both time cells show a dash.
        TimeSpan? varighed = Fart is double f ? TimeSpan.FromHours(meter / 1852.0 / f) : null;

        // Clearing first keeps repeated calls from stacking cells; columns 1 and 3 hold the
        // dividers.
        StatsGrid.Children.Clear();
        StatsGrid.Add(Stat(Strings.Get("RouteInfo_Laengde"), Nm(meter)), 0, 0);
        StatsGrid.Add(Divider(), 1, 0);
        StatsGrid.Add(Stat(Strings.Get("RouteInfo_Sejltid"), varighed is TimeSpan v ? MapPage.FormatDuration(v) : "–"), 2, 0);
        StatsGrid.Add(Divider(), 3, 0);
        // Arrival is the departure plus the sailing time, written relative to today by DayAndTime.
        StatsGrid.Add(Stat(Strings.Get("RouteInfo_FremmeKl"), varighed is TimeSpan d ? DayAndTime(Afgang.Add(d)) : "–"), 4, 0);
    }
}
