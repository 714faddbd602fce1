/*
 * Declares the page's named view fields and shares small formatting, distance and departure
 * helpers with the other parts. BuildTimeline combines the route, its warnings and bridges, the
 * chosen speed and the departure into rows. Estimated times come from summing leg lengths and
 * dividing by the speed. SetDeparture updates the date and time pickers while the
 * _settingDeparture flag is set.
 */
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Views;

// Elementerne, som InitializeComponent (RouteInfoPage.3) bygger og navngiver.
public partial class RouteInfoPage
{
    /// <summary>
    /// The null! initializers only silence nullable warnings, so any use of these fields before
    /// InitializeComponent assigns them throws.
    /// </summary>
    private ScrollView PageScroll = null!;
    private Grid PageColumns = null!;
    private VerticalStackLayout LeftColumn = null!;
    private Grid NameShowRow = null!;
    private Label TitleLabel = null!;
    private Border RenameIcon = null!;
    private Grid NameEditRow = null!;
    private Entry NameEntry = null!;
    private Label SubtitleLabel = null!;
    private Grid StatsGrid = null!;
    private Entry SpeedEntry = null!;
    private Border DepartureNowChip = null!;
    private Label DepartureNowLabel = null!;
    private Border DepartureDateBorder = null!;
    private DatePicker DepartureDatePicker = null!;
    private Border DepartureTimeBorder = null!;
    private TimePicker DepartureTimePicker = null!;
    private Label DepartureSummaryLabel = null!;
    private Grid QueueRow = null!;
    private Switch QueueSwitch = null!;
    private Label QueueHelpLabel = null!;
    private HorizontalStackLayout TripTestRow = null!;
    private Label TripTestStatus = null!;
    private Label HazardSummaryLabel = null!;
    private Grid ActionsGrid = null!;
    private Label RemoteNavigationLabel = null!;
    private Label ErrorLabel = null!;
    private VerticalStackLayout WeatherSection = null!;
    private VerticalStackLayout WeatherContent = null!;
    private VerticalStackLayout RightColumn = null!;
    private VerticalStackLayout TimelineSection = null!;
    private Label TimelineStatusLabel = null!;
    private VerticalStackLayout TimelineList = null!;
    private Label DestinationTitleLabel = null!;
    private VerticalStackLayout DestinationList = null!;
    private VerticalStackLayout LegsSection = null!;
    /// <summary>Tallet med én decimal, når den betyder noget.</summary>
    private static string Kap(double tal) => tal.ToString("0.#", CultureInfo.CurrentCulture);

    /// <summary>
    /// Distance overload: one decimal plus " sm", so 12.34 gives "12.3 sm". The string overload
    /// turns null into "" and line breaks into spaces.
    /// </summary>
    private static string SingleLine(double sm) => sm.ToString("0.0", CultureInfo.CurrentCulture) + " sm";
    private static string SingleLine(string? tekst) => (tekst ?? "").ReplaceLineEndings(" ");
    private static string ShortDistance(double metres) => DistanceHelper.Short(metres);

    /// <summary>Afstanden fra rutens mål til stedet i meter.</summary>
    private double SafeDistance(double lat, double lon)
    {
        // The last waypoint is the destination; a route without waypoints throws here.
        var maal = _route.Waypoints[^1];
        return GeoMath.HaversineMeters(maal.Latitude, maal.Longitude, lat, lon);
    }

    /// <summary>
    /// Fire-and-forget: opening the marina is not awaited.
    /// </summary>
    private void Go(Marina marina) => _ = OpenMarinaAsync(marina);

    /// <summary>Sætter afgangen og viser den i dato- og tidsvalget uden at udløse deres hændelser.</summary>
    private void SetDeparture(DateTime? local)
    {
        _departureLocal = local;
        _settingDeparture = true;
        try
        {
            // With a null departure the pickers show the current date and time, but
            // _departureLocal stays null.
            DepartureDatePicker.Date = (local ?? DateTime.Now).Date;
            DepartureTimePicker.Time = (local ?? DateTime.Now).TimeOfDay;
        }
        finally { _settingDeparture = false; }
        // Runs after the flag is cleared, so the summary reflects the new value.
        UpdateDepartureSummary();
    }

    /// <summary>Rutens tidslinje: afgang, advarsler og broer ben for ben, ankomst.</summary>
    private void BuildTimeline()
    {
        TimelineList.Children.Clear();
        // An empty route leaves the timeline empty and returns before the hazard summary is
        // updated.
        if (_route is null || _route.Waypoints.Count == 0) return;
        var kultur = CultureInfo.CurrentCulture;
        var ben = MapPage.RouteLegs(_route);
        // A missing or non-positive speed makes every row time blank.
        var fart = Fart is > 0 ? Fart.Value : 0;
        string Tid(int benNr)
        {
            if (fart <= 0) return "";
            // Sums the first benNr legs. For example, legs of 3704 m and 1852 m at 6 kn give
            // Tid(2) = 5556/1852/6 = 0.5 h after departure.
            var meter = ben.Take(benNr).Sum(l => l.meters);
            return WhenText(Afgang.AddHours(meter / 1852.0 / fart));
        }
        var start = _route.Waypoints[0];
        var raekker = new List<View>
        {
            TimelineRow(Node.Start, "", RouteColour, string.IsNullOrWhiteSpace(start.Name) ? Strings.Get("RouteInfo_Afgang") : start.Name,
                Strings.Format("RouteInfo_AfgangKun", WhenText(Afgang)), null, true, false, true)
        };
        var advarsler = (_warnings ?? new List<RouteWarning>()).OrderBy(a => a.Leg).ToList();
        // Entries whose Kind starts with "note_" are notes; the rest count as hazards.
        var noter = advarsler.Count(a => a.Kind.StartsWith("note_", StringComparison.Ordinal));
        foreach (var a in advarsler)
        {
            var erNote = a.Kind.StartsWith("note_", StringComparison.Ordinal);
            // The resource key is the prefix plus Kind. Leg 0 with no ToLeg is shown as stops 1 to
            // 2.
            var tekst = Strings.Format((erNote ? "Map_RouteNote_" : "Map_RouteWarn_") + a.Kind, a.Leg + 1, (a.ToLeg ?? a.Leg) + 2,
                a.Depth?.ToString("0.0", kultur) ?? "?", _dybgang.ToString("0.0", kultur));
            // Only warnings with coordinates get a tap action that shows the place.
            Action? vis = a.Latitude is { } lat && a.Longitude is { } lon
                ? () => ShowPlaceRequested?.Invoke(this, (_route, lat, lon, tekst)) : null;
            raekker.Add(TimelineRow(Node.Icon, erNote ? Icons.Info : Icons.Warning, erNote ? NoteColour : WarnColour, tekst, Tid(a.Leg), vis, false, false, false));
        }
        foreach (var (stop, bro, navn, status) in _broer)
        {
            var indeks = stop;
            // Tid(stop + 1) is the time at the end of that stop's leg.
            raekker.Add(TimelineRow(Node.Icon, Icons.Bridge, RouteColour, navn, Join(status, Tid(stop + 1)),
                () => ShowBridgeRequested?.Invoke(this, (_route, indeks)), false, false, false));
        }
        raekker.Add(TimelineRow(Node.End, "", RouteColour, DestinationName(),
            fart > 0 ? Strings.Format("RouteInfo_VejrFremme", Tid(ben.Count)) : "", null, false, true, true));
        foreach (var r in raekker) TimelineList.Children.Add(r);
        // For example, 5 entries with 2 notes give 3 hazards and 2 notes.
        RenderHazardSummary(advarsler.Count - noter, noter);
    }
}
