/*
 * Handles the route info page's departure time, its one- or two-column layout, saving the
 * departure and queue flag through the API, and loading the route weather after a delay. The
 * departure buttons and pickers all lead to DepartureChanged, which sets the departure, redraws
 * the stats and timeline, schedules a forecast and saves the plan. ScheduleForecast waits 400 ms,
 * and each new call cancels the previous wait, so only the last change loads. LoadForecastAsync
 * then cancels any request still running and drops answers that a newer load has replaced. Each
 * successful save replaces _route with the server's copy. The _settingDeparture and _settingQueue
 * flags stop changes made from the model from being saved back.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Views;

public partial class RouteInfoPage : ContentPage
{
    // ── Layout: én kolonne / to side om side ───────────────────────────────

    /// Bredde (runde enheder) fra hvilken sider vises side om side.
    private const double TwoColumnWidth = 1000;

    /// <summary>
    /// Null means "depart now"; otherwise the local time the skipper picked.
    /// </summary>
    private DateTime? _departureLocal;

    /// Sandt mens afgang sættes fra modellen — så gemmes den ikke tilbage.
    private bool _settingDeparture;

    /// Sidste bredde layoutet blev skabt til — ellers omlægges der på ethvert
    /// størrelsesskift, også højden alene.
    private bool? _wide;

    /// <summary>
    /// Cancels the forecast request in flight when a newer LoadForecastAsync starts.
    /// </summary>
    private CancellationTokenSource? _forecastCts;
    private RouteForecast? _forecast;
    /// <summary>
    /// Holds the API's LastError when the forecast answer is null, and is cleared when an answer
    /// arrives.
    /// </summary>
    private string? _forecastError;
    private bool _forecastLoading;

    /// Sandt mens kontakten sættes fra modellen — så gemmes den ikke tilbage.
    private bool _settingQueue;

    /// <summary>
    /// Cancels the pending 400 ms wait in ScheduleForecast when another change arrives.
    /// </summary>
    private CancellationTokenSource? _forecastDelayCts;
    /// <summary>
    /// Pinned alternatives and the departure they replaced; ClearPinnedAlternatives resets all
    /// four.
    /// </summary>
    private List<RouteForecastAlternative>? _pinnedAlts;
    private RouteForecast? _pinnedFrom;
    private DateTime? _pinnedOriginalLocal;
    private bool _pinnedOriginalWasNow;
    private const double HourChipMin = 58;
    private const double HourChipGap = 6;
    private bool? _hoursFill;
    private bool _weatherWidthHooked;

    /// Hvilken time føreren har tappet.
    private DateTime? _selectedHourUtc;

    // ── Vejr ───────────────────────────────────────────────────────────────

    /// Fast pil med spidsen opad.
    private const string WindArrow = "F1 M12 2 L18 12 H13.5 V22 H10.5 V12 H6 Z";

    /// <summary>
    /// Light-theme level colours, indexed by level through LevelColour after clamping to 0..2.
    /// </summary>
    private static readonly Microsoft.Maui.Graphics.Color[] LevelLight =
    [
        Color.FromArgb("#1E9DE0"), // sej — blå
        Color.FromArgb("#ED9119"), // frisk — amber
        Color.FromArgb("#D92525"), // hård — rød
    ];

    private static readonly Microsoft.Maui.Graphics.Color[] LevelDark =
    [
        Color.FromArgb("#4FA6E8"),
        Color.FromArgb("#F0AA46"),
        Color.FromArgb("#F06060"),
    ];

    /// Baggrundsfarver per niveau. Eget sæt farver per tema — de lyse passer
    /// ikke på en mørk bund, og omvendt.
    private static readonly Microsoft.Maui.Graphics.Color[] LevelFillLight =
    [
        Color.FromArgb("#CEEBF8"), // sej — lys blå
        Color.FromArgb("#FBEDD3"), // frisk — amber
        Color.FromArgb("#FADCDC"), // hård — rød
    ];

    private static readonly Microsoft.Maui.Graphics.Color[] LevelFillDark =
    [
        Color.FromArgb("#183F53"),
        Color.FromArgb("#4A3618"),
        Color.FromArgb("#4C1F20"),
    ];

    private readonly IApiClient _api;
    private readonly IServiceProvider _services;
    private readonly LiveDataStore _store;
    private readonly RemoteConnectionState _remote;
    private PlannedRoute? _route;

    private const double NearbyRadiusNm = 5;
    /// <summary>
    /// Uses the boat's default speed only when it is above 0.5 and at most 60 knots, otherwise 5
    /// knots; a setting of 0.3 gives 5.
    /// </summary>
    private double StandardFart =>
        _store.BoatSettings?.DefaultSpeedKnots is double speed and > 0.5 and <= 60
            ? speed
            : 5;

    private IDispatcherTimer? _speedSaveTimer;
    private bool _fillingFields;
    private bool _closing;
    private List<RouteWarning>? _warnings;
    private ViewState? _restore;
    private bool _restoredScroll;

    private string? _destinationMarina;
    private const double DestinationMarinaMetres = 1500;

    private DestinationGroup? _legsGroup;

    /// <summary>
    /// Speed typed in the entry, falling back to StandardFart when the text does not parse, so it
    /// always has a value.
    /// </summary>
    private double? Fart =>
        MapPage.ParseSpeed(SpeedEntry.Text) is { } speed ? speed : StandardFart;

    /// <summary>
    /// A picked time counts only while it is still in the future: with 09:00 picked and the clock
    /// at 10:15, this gives 10:15.
    /// </summary>
    private DateTime Afgang =>
        _departureLocal is { } lokalt && lokalt > DateTime.Now ? lokalt : DateTime.Now;

    /// <summary>
    /// Width at or above 1000 gives two star columns side by side; below that, one column with the
    /// right part stacked under the left.
    /// </summary>
    private void LayoutColumns(double width)
    {
        var wide = width >= TwoColumnWidth;
        // Returns early when the mode has not changed, so a height-only resize or a width change
        // within the same mode does not rebuild the grid.
        if (_wide == wide)
            return;
        _wide = wide;

        // Both definition lists are cleared first; otherwise each switch would add more columns
        // and rows to the old ones.
        PageColumns.ColumnDefinitions.Clear();
        PageColumns.RowDefinitions.Clear();
        if (wide)
        {
            PageColumns.MaximumWidthRequest = 1600;
            PageColumns.Padding = new Thickness(14, 14, 14, 0);
            PageColumns.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            PageColumns.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            PageColumns.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(RightColumn, 1);
            Grid.SetRow(RightColumn, 0);
        }
        else
        {
            PageColumns.MaximumWidthRequest = double.PositiveInfinity;
            PageColumns.Padding = 0;
            PageColumns.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            PageColumns.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // venstre
            PageColumns.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // højre
            Grid.SetColumn(RightColumn, 0);
            Grid.SetRow(RightColumn, 1);
        }
        Grid.SetColumn(LeftColumn, 0);
        Grid.SetRow(LeftColumn, 0);
        // Forces a new measure pass, since the definitions and cell positions have changed.
        PageColumns.InvalidateMeasure();
    }

    private void UpdateDepartureSummary()
    {
        var nu = _departureLocal is null ? Strings.Get("RouteInfo_Nu").ToLowerInvariant() : WhenText(Afgang);
        string? framme = null;
        // Arrival is departure plus hours = total leg metres / 1852 (nautical miles) / knots:
        // 18520 m at 5 kn is 10 nm, which is 2 hours.
        if (_route is { } route && Fart is double fart and > 0)
            framme = WhenText(Afgang.AddHours(MapPage.RouteLegs(route).Sum(l => l.meters) / 1852.0 / fart));

        DepartureSummaryLabel.Text = framme is null
            ? Strings.Format("RouteInfo_AfgangKun", nu)
            : Strings.Format("RouteInfo_AfgangOgFremme", nu, framme);
    }

    private void OnDepartureNowTapped(object? sender, TappedEventArgs e) => DepartureChanged(null);

    private void OnDepartureDateSelected(object? sender, DateChangedEventArgs e)
    {
        if (_settingDeparture)
            return;
        // Combines the new date with the time picker's time; a cleared date falls back to today.
        DepartureChanged((e.NewDate ?? DateTime.Today).Date + PickedTime());
    }

    private void OnDepartureTimeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only to changes of the Time property, not to the picker's other property changes.
        if (_settingDeparture || e.PropertyName != nameof(TimePicker.Time))
            return;
        DepartureChanged(PickedDate() + PickedTime());
    }

    private DateTime PickedDate() => DepartureDatePicker.Date?.Date ?? DateTime.Today;

    private TimeSpan PickedTime() => DepartureTimePicker.Time ?? TimeSpan.Zero;

    /// Én indgang for alle tre måder at ændre afgangen på (knap, datovalg,
    /// tidsvalg), så planen gemmes og vejret hentes igen de samme steder.
    private void DepartureChanged(DateTime? local, bool keepPinned = false)
    {
        // Pinned alternatives are dropped unless the caller asks to keep them.
        if (!keepPinned)
            ClearPinnedAlternatives();
        SetDeparture(local);
        RenderStats();
        BuildTimeline();
        ScheduleForecast();
        // The save is fire-and-forget; failures are shown by SaveDepartureAsync itself.
        _ = SaveDepartureAsync();
    }

    private async Task SaveDepartureAsync()
    {
        if (_route is null)
            return;
        DateTime? utc = _departureLocal?.ToUniversalTime();
        // Skips the API call when the departure in UTC matches the one already stored on the
        // route.
        if (utc == _route.DepartureUtc)
            return;

        var saved = await _api.UpdateRoutePlanAsync(
            _route.Id,
            _route.Name,
            _route.Waypoints,
            MapPage.ParseSpeed(SpeedEntry.Text) ?? _route.SpeedKnots,
            departureUtc: utc);
        if (saved is null)
        {
            ShowError(_api.LastError ?? Strings.Get("MapPage_RutenKunneIkkeGemmes"));
            return;
        }
        // Replaces the route with the server's copy and tells listeners through RouteSaved.
        _route = saved;
        RouteSaved?.Invoke(this, saved);
    }

    /// <summary>
    /// Saves the queued flag together with the current speed and departure.
    /// </summary>
    private async void OnQueueToggled(object? sender, ToggledEventArgs e)
    {
        if (_settingQueue || _route is null)
            return;

        var saved = await _api.UpdateRoutePlanAsync(
            _route.Id,
            _route.Name,
            _route.Waypoints,
            MapPage.ParseSpeed(SpeedEntry.Text) ?? _route.SpeedKnots,
            departureUtc: _departureLocal?.ToUniversalTime(),
            queued: e.Value);
        if (saved is null)
        {
            ShowError(_api.LastError ?? Strings.Get("MapPage_RutenKunneIkkeGemmes"));
            // On failure the switch is set back with the flag raised, so the reverted toggle does
            // not trigger another save.
            _settingQueue = true;
            QueueSwitch.IsToggled = !e.Value;
            _settingQueue = false;
            return;
        }
        _route = saved;
        RouteSaved?.Invoke(this, saved);

        // Weather is rebuilt after the queued state has changed.
        BuildWeather();
    }

    private async void OnTripTestTapped(object? sender, TappedEventArgs e)
    {
        if (_route is null)
            return;

        TripTestStatus.Text = Strings.Get("RouteInfo_ProevNuSender");
        var svar = await _api.TestTripReadyAsync(_route.Id);
        // A null answer means the test succeeded and the page closes; any other answer is shown as
        // the error text.
        TripTestStatus.Text = svar is null
            ? Strings.Get("RouteInfo_ProevNuOk")
            : Strings.Format("RouteInfo_ProevNuFejl", svar);
        if (svar is null)
            await CloseAsync();
    }

    /// Hvor lang tid der må gå mellem at fart, startid eller rutens punkter
    /// ændres, til vejret hentes igen.
    private static readonly TimeSpan ForecastDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Debounces forecast loads: three changes 100 ms apart produce one load, 400 ms after the last
    /// change.
    /// </summary>
    private async void ScheduleForecast()
    {
        _forecastDelayCts?.Cancel();
        var cts = _forecastDelayCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(ForecastDelay, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return;
        }
        // Checked again after the wait, in case cancellation came as the delay finished.
        if (cts.IsCancellationRequested)
            return;
        // The load runs on the main thread because it changes views.
        await MainThread.InvokeOnMainThreadAsync(LoadForecastAsync);
    }

    private async Task LoadForecastAsync()
    {
        // A route needs at least two waypoints for a forecast; otherwise the weather section is
        // hidden.
        if (_route is null || _route.Waypoints.Count < 2)
        {
            WeatherSection.IsVisible = false;
            return;
        }
        WeatherSection.IsVisible = true;

        _forecastCts?.Cancel();
        var cts = _forecastCts = new CancellationTokenSource();
        _forecastLoading = true;
        // Rebuilds the weather with the loading flag set before waiting for the answer.
        BuildWeather();

        var fart = MapPage.ParseSpeed(SpeedEntry.Text);
        var afgang = Afgang;
        var svar = await _api.GetRouteForecastAsync(_route.Waypoints, afgang.ToUniversalTime(), fart, cts.Token);
        DebugLog.Write("Rutevejr",
            $"afgang {afgang:dd/MM HH:mm}, fart {fart?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "ingen"} -> "
            + (svar is null
                ? "intet svar (" + (_api.LastError ?? "ingen vejrpakke") + ")"
                : $"{svar.Hours.Count} timer, {svar.SpeedKnots} kn{(svar.SpeedAssumed ? " (antaget)" : "")}, niveau {svar.Level}, {svar.Alternatives.Count} forslag")
            + (cts.IsCancellationRequested ? " [afløst]" : ""));
        // A newer load has taken over, so this answer is logged as "[afløst]" and then dropped
        // without touching the shared state.
        if (cts.IsCancellationRequested)
            return;

        _forecastLoading = false;
        _forecast = svar;
        _forecastError = svar is null ? _api.LastError : null;
        BuildWeather();
    }

    private static bool Dark => Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;

    /// <summary>
    /// Level is clamped to the three colours: 5 gives index 2 and -1 gives index 0.
    /// </summary>
    private static Microsoft.Maui.Graphics.Color LevelColour(int level) =>
        (Dark ? LevelDark : LevelLight)[Math.Clamp(level, 0, 2)];

    private static Microsoft.Maui.Graphics.Color LevelFill(int level) =>
        (Dark ? LevelFillDark : LevelFillLight)[Math.Clamp(level, 0, 2)];

    private void ClearPinnedAlternatives()
    {
        _pinnedAlts = null;
        _pinnedFrom = null;
        _pinnedOriginalLocal = null;
        _pinnedOriginalWasNow = false;
    }
}
