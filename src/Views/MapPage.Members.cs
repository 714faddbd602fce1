/*
 * Holds the map page's services, preference keys, layout constants and per-page state, plus
 * helpers that the other parts call. Data-bar values are read live from LiveDataStore and
 * converted from knots, degrees and nautical miles to m/s, radians and metres. Route, AIS, weather
 * and navigation helpers talk to the embedded map through CallMapAsync with JavaScript snippets,
 * and they discard JSON replies they cannot parse. Route plans come from the API client and are
 * listed as rows that either toggle a plan on the map or open it in a modal RouteInfoPage. Route
 * checks are debounced through a replaceable cancellation token. The back-target members watch the
 * visibility of the marina, AIS and route-plan panels, so the top bar can show the open panel's
 * title and GoBack can close it.
 */
using System.Globalization;
using System.Text.Json;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

// Felter, konstanter og metoder, som kortets dele bruger, men som ingen del erklærede.
public partial class MapPage
{
    // --- Tjenester (sat i konstruktøren) ---
    private readonly LiveDataStore _store;
    private readonly IApiClient _api;
    private readonly ISettingsService _settings;
    private readonly System.IServiceProvider _services;
    private readonly SailingHistory _sailing;
    private readonly RemoteConnectionState _remote;

    // --- Konstanter og præferencenøgler ---
    private const string DataBarPref = "MapPage.DataBar";
    /// <summary>
    /// Comma-separated default field keys for the data bar.
    /// </summary>
    private const string DataBarDefault = "sog,cog,depth,autopilot";
    private const double VejrIBaandMinHoejde = 700;
    private const double PilotKnapHoejde = 44;
    private const int MarinaSearchMaxResults = 8;
    /// <summary>
    /// Also used as the route-check delay in PlanlaegRuteTjek, so each burst of edits waits 400 ms
    /// after its last change.
    /// </summary>
    private const int HistorySearchDebounceMs = 400;
    private const int RecentSearchesMax = 6;
    private const string RecentSearchesKey = "MapPage.RecentSearches";
    private const double RouteWarningSwipeDistance = 60;
    private const double RutenavnHavnKm = 2;
    private const int AisHistoryMaxRows = 50;
    /// <summary>
    /// Custom DateTime format: day, a literal dot, the abbreviated month in the current culture,
    /// then 24-hour time.
    /// </summary>
    private const string DatoOgKlokken = "d. MMM HH:mm";
    private const string DepthGridKey = "MapPage.DepthGrid.Brugere";
    private const string VejrPanelXKey = "MapPage.WeatherPanel.X";
    private const string VejrPanelYKey = "MapPage.WeatherPanel.Y";
    private const string WeatherPickerKey = "MapPage.WeatherPicker";
    private const string LaylinesPref = "Map.Laylines";
    private const string TackAnglePref = "Map.TackAngle";
    private const string LightAnimationPref = "Map.LightAnimation";
    private const string AllDetailsPref = "Map.AllDetails";
    private const double AisPanelLandscapeWidth = 380;
    private const double AisPanelPortraitHeight = 420;
    private const double SheetExpandedTop = 60;
    private const double SheetFlickSpeed = 900;
    private const double SheetCloseSlop = 40;
    private const double SailSpeedKnots = 5;
    /// <summary>
    /// Evaluated on every read, so each playback push sends the moment of that push as the
    /// departure time.
    /// </summary>
    private static DateTime SailDepartureUtc => DateTime.UtcNow;

    /// <summary>
    /// Path data for the side-menu icons; IconSatellite is the icon of the satellite item in
    /// LayerItems.
    /// </summary>
    private const string IconLayers = "M12 3 L22 8 L12 13 L2 8 Z M4.2 11.1 L12 15 L19.8 11.1 L22 12.2 L12 17.2 L2 12.2 Z";
    private const string IconRoute = "M6 3 A3 3 0 1 1 5.99 3 Z M18 15 A3 3 0 1 1 17.99 15 Z M5 9 H7 V13 A2 2 0 0 0 9 15 H15 V17 H9 A4 4 0 0 1 5 13 Z";
    private const string IconNewRoute = "M11 4 H13 V11 H20 V13 H13 V20 H11 V13 H4 V11 H11 Z";
    private const string IconRouteArchive = "M3 5 H10 L12 7 H21 V19 H3 Z";
    private const string IconAnchor = "M12 2 A2 2 0 1 1 11.99 2 Z M11 6 H13 V20 H11 Z M7 8 H17 V10 H7 Z M3 13 H5 A7 7 0 0 0 19 13 H21 A9 9 0 0 1 3 13 Z";
    private const string IconMarkDepth = "M11 3 H13 V14 L16 11 L17.4 12.4 L12 17.8 L6.6 12.4 L8 11 L11 14 Z M5 19 H19 V21 H5 Z";
    private const string IconSatellite = "M10 10 H14 V14 H10 Z M2 10 H8 V14 H2 Z M16 10 H22 V14 H16 Z M11 15 H13 V19 H11 Z";
    private const string IconFullscreen = "M3 3 H9 V5 H5 V9 H3 Z M15 3 H21 V9 H19 V5 H15 Z M3 15 H5 V19 H9 V21 H3 Z M19 15 H21 V21 H15 V19 H19 Z";
    private const string IconRefresh = "M12 4 A8 8 0 1 0 20 12 H18 A6 6 0 1 1 12 6 L12 9 L16 5 L12 1 Z";

    // --- Tilstand ---
    private string? _loadedBaseUrl;
    private bool? _mapToldReachable;
    private DateTime? _apiUnreachableSinceUtc;
    private bool? _licenseWasValid;
    private bool _kortFejlede;
    private bool _kortTjekIGang;
    /// <summary>
    /// These start at DateTime.MinValue until the first check or reload is recorded.
    /// </summary>
    private DateTime _kortTjekketUtc = DateTime.MinValue;
    private DateTime _kortGenindlaestUtc = DateTime.MinValue;
    private int _kortDaarligeSvar;
    private object? _lastPushedAis;
    private string? _navigationRouteDrawn;
    private bool _broSideAaben;
    private bool _satelliteOn;
    private bool _foelgerBaad;
    private bool? _natVist, _fyrVist, _detaljerVist;
    private bool _laylinesVist;
    private DateTime? _vindSet;
    private bool? _altNavOn;
    private bool? _varFjern;
    private bool _splitOn, _splitNarrow, _measureOn;
    private bool _harborBannerActive;
    private double _harborBannerHeight;
    private PhoneToggleShortcuts? _phoneToggles;
    private IDispatcherTimer? _tapeTimer;

    // Data-båndet og autopiloten
    private bool _dataBarEditing;
    private string _dataBarLayout = "";
    /// <summary>
    /// Null until the autopilot controls exist; it holds the status label, the standby and auto
    /// buttons, and the adjustment buttons.
    /// </summary>
    private (Label Kaldemeddelelse, Button Standby, Button Auto, Button[] Justeringer)? _pilot;
    private bool _pilotTravl;
    private DateTime? _navArrivedSeenUtc;
    private Label? _sailBandTitle;
    private bool _metricUnits = true;

    // Vejret
    private bool _weatherOn;
    private double? _lastWeatherHourSent;
    private bool _weatherSliderFromSail;
    private bool _vejrPanelPlaceringHentet;
    private double _vejrPanelStartX, _vejrPanelStartY;

    // Lodskud og dybdekort
    private bool _soundingsOn, _soundingsOwnOnly, _soundingsAutoStarted, _soundingModeBusy;

    // Søgning
    private CancellationTokenSource? _placeSearchCts, _historySearchCts;
    private IReadOnlyList<Marina>? _searchMarinas;
    private bool _searchLoading;
    private int _placeInsertIndex;

    // Havne
    private List<Marina>? _nearby;
    private Marina? _marinaDetail;
    private MarinaDetailPage? _detailPage, _wideMarinaPage;
    private NavigationPage? _detailNav;

    // AIS
    private uint? _openAisMmsi;
    private (string? ShipName, string? CallSign, DateTime LastSeenUtc)? _openAisFraArkiv;
    private AisTrackResponse? _aisHistory;
    private long? _aisHistoryMmsi;
    private bool _aisTrackShown;
    private AisTrackPoint? _trackAnchor, _selectedTrackPoint;
    private List<AisTrackPoint>? _shownPassagePoints;
    private uint? _widePassagesMmsi;
    private bool _aisFaneValgtAfBruger;

    // Half-sheets på tlf
    private bool _sheetDragging;
    private double _sheetStartTop, _sheetLastY, _sheetFart;
    private DateTime _sheetLastAt;

    // Ruter
    private string? _shownRoutePlanId;
    private bool _routePlanEditing;
    private PlannedRoute? _editingRoutePlan;
    private PlannedRoute? _infoRoute;
    private bool _autoGemRute;
    private bool _redigeringKendt;
    private string? _navneforslag;
    private string? _autoRuteMaal;
    private (string Tekst, double Lat, double Lon)? _autoRuteBesked;
    private string? _autoRuteJob;
    private bool _autoRuteAfbrudt;
    private (double Lat, double Lon)? _routeChoicePoint;
    private (double Lat, double Lon)? _autoRouteStart;
    private bool _ruteNaalKoblet;
    private bool _routeWarningScrollHooked;
    private CancellationTokenSource? _ruteTjekCts;
    private TaskCompletionSource<Marina?>? _oeMarinaValg;
    private bool _sailSliderFromCode;

    // Mand over bord
    private DateTime? _mobHoldStartedUtc;
    private IDispatcherTimer? _mobHoldTimer;

    // --- Data-båndet ---
    private static int InstanceFra(string? key)
        => int.TryParse(key?.Split(':')[^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : -1;

    // Data-båndets felter regner i SI-enheder (m/s, radianer, meter), som båndet blev skrevet til.
    private double? _sog => _store.Speed?.SpeedOverGroundKnots / 1.944;
    /// <summary>
    /// Converts degrees to radians, so 90° becomes π/2 ≈ 1.571. A missing course stays null.
    /// </summary>
    private double? _cog => _store.Course?.CourseOverGroundDegrees is { } g ? g * Math.PI / 180 : null;
    private double? _depth => _store.Depth?.DepthMeters;

    /// <summary>
    /// Builds a new wrapper on every access. Its properties read the store when they are called, so
    /// the values are current at the moment of reading.
    /// </summary>
    private VesselReadings _vessel => new(_store);

    /// <summary>Bådens øvrige målinger fra LiveDataStore, i de enheder data-båndet regner med.</summary>
    private sealed class VesselReadings(LiveDataStore store)
    {
        /// <summary>
        /// A null input gives a null result, so missing angles stay null instead of becoming 0.
        /// </summary>
        private static double? Rad(double? grader) => grader * Math.PI / 180;
        /// <summary>
        /// Missing speed readings count as 0 m/s here, unlike the angle properties, which return
        /// null.
        /// </summary>
        public double Speedthroughwater => (store.Speed?.SpeedThroughWaterKnots ?? 0) / 1.944;
        public double? Courseovergroundrad => Rad(store.Course?.CourseOverGroundDegrees);
        public double Speedapparent => (store.Wind?.SpeedKnots ?? 0) / 1.944;
        public double? Windangleapparent => Rad(store.Wind?.AngleDegrees);
        public double Speedtrue => (store.Wind?.TrueSpeedKnots ?? 0) / 1.944;
        public double? Winddirection => Rad(store.Wind?.TrueDirectionDegrees);
        public double? Rudderposition => Rad(store.Rudder?.AngleDegrees);
        /// <summary>
        /// Nautical miles times 1852 gives metres, so 0.5 nm becomes 926 m.
        /// </summary>
        public double? Nextwaypointdistance => store.Navigation?.DistanceToNextNm * 1852;
        public DateTime? Timestamp => store.Speed?.Timestamp;
    }

    /// <summary>
    /// Returns null when there is no autopilot status or its Engaged state is unknown. When engaged
    /// with a locked heading, it returns the heading rounded with Math.Round's default to-even
    /// rule, so 123.6 gives "124°" and 122.5 gives "122°". Otherwise it returns the localized auto
    /// or standby text.
    /// </summary>
    private string? PilotZoneVaerdi()
        => _store.Autopilot is not { Engaged: { } engaged } status ? null
            : engaged && status.LockedHeadingDegrees is { } kurs ? $"{Math.Round(kurs):0}°"
            : Strings.Get(engaged ? "Autopilot_Mode_auto" : "Autopilot_Mode_standby");

    /// <summary>
    /// Green only when Engaged is true; it returns null for standby, unknown or missing status.
    /// </summary>
    private Color? PilotZoneFarve() => _store.Autopilot?.Engaged == true ? BarGroen : null;

    /// <summary>
    /// The modulo keeps a rounded 360 in range, so 359.6° is shown as "0°".
    /// </summary>
    private string? PilotHeading()
        => _store.Course?.HeadingDegrees is { } h ? $"{Math.Round(h) % 360:0}°" : null;

    /// <summary>Ruteplanens titelbånd følger panelets titel.</summary>
    private void AnvendSejlBaand()
    {
        // Does nothing until the sail band's title label has been created.
        if (_sailBandTitle != null) _sailBandTitle.Text = RoutePlanTitleLabel.Text;
    }

    // --- Navigation ---
    /// <summary>Tegner den rute, der navigeres efter, på kortet, når den skifter.</summary>
    private void SyncNavigationRoute(RouteNavigationStatus? nav)
    {
        // The key combines the route id and the waypoint count. Waypoint moves that keep the same
        // count therefore give the same key, and no new drawing happens. With no navigation the
        // key is "".
        var noegle = nav is null ? "" : nav.RouteId + "|" + nav.Waypoints.Count;
        // While the map is not loaded, the key is not stored, so the route is drawn once the map
        // is ready.
        if (noegle == _navigationRouteDrawn || _loadedBaseUrl is null) return;
        _navigationRouteDrawn = noegle;
        // With no navigation this serializes an empty array, and setNavigationRoute([]) clears the
        // drawn route.
        var punkter = nav?.Waypoints.Select(w => new { lat = w.Latitude, lon = w.Longitude, name = w.Name }) ?? [];
        // Fire-and-forget: the map call is not awaited.
        _ = CallMapAsync("setNavigationRoute(" + JsonSerializer.Serialize(punkter) + ");");
    }

    private async Task SetNextWaypointAsync(int index)
    {
        var svar = await _api.SetNextWaypointAsync(index);
        // A null reply means the call failed. The client's last error is shown, or a generic
        // message if there is none.
        if (svar is null) ShowActionStatusText(_api.LastError ?? Strings.Get("Map_AutoRouteUnavailable"));
    }

    /// <summary>Banneret lægges under det stående panel (og havnebanneret).</summary>
    private void PlaceNavigationBanner()
    {
        // Starts 8 below the harbour banner, when shown, and then adds the portrait panel's
        // height. For example, a 40 banner and a 200 panel give 248.
        double top = (_harborBannerActive ? _harborBannerHeight : 0) + 8;
        if (NavPanelPortraitScroller.IsVisible && NavPanelPortraitScroller.Height > 0)
            top += NavPanelPortraitScroller.Height;
        // The margin is only reassigned when it changes by more than half a unit, which avoids
        // re-layout for effectively equal values.
        if (Math.Abs(NavigationBanner.Margin.Top - top) > 0.5)
            NavigationBanner.Margin = new Thickness(0, top, 0, 0);
    }

    /// <summary>Rutens handlingsbjælke vises, når en gemt rute står på kortet uden redigering.</summary>
    private void UpdateRouteActionBar()
        => RouteActionBar.IsVisible = _shownRoutePlanId != null && !_routePlanEditing && !_remote.IsRemote;

    // --- Ruteplanen ---
    private void CloseRoutePlanPanel()
    {
        RoutePlanPanel.IsVisible = false;
        // Clears the route whose info was open, so a later reopen starts fresh.
        _infoRoute = null;
    }

    private async Task LoadRoutePlansAsync()
    {
        var planer = await _api.GetRoutePlansAsync();
        // On failure the previous _routePlans and their rows stay in place, and only the status
        // label changes.
        if (planer is null)
        {
            RoutePlanStatusLabel.Text = _api.LastError ?? Strings.Get("MapPage_RutenKunneIkkeGemmes");
            RoutePlanStatusLabel.IsVisible = true;
            return;
        }
        RoutePlanStatusLabel.IsVisible = false;
        _routePlans = planer;
        BuildRoutePlanRows();
    }

    private void ShowRoutePlanList()
    {
        RoutePlanEditView.IsVisible = false;
        RoutePlanInfoView.IsVisible = false;
        RoutePlanListView.IsVisible = true;
        // Resets the shared panel title to the archive title when returning from edit or info.
        RoutePlanTitleLabel.Text = Strings.Get("MapPage_MenuRuteArkiv");
    }

    /// <summary>Én række pr. gemt rute: tryk viser/skjuler den på kortet, langt tryk åbner dens info.</summary>
    private void BuildRoutePlanRows()
    {
        // Removes only children tagged ClassId "route", so other children of the list stay. ToList
        // copies them first, so removal does not change the collection being enumerated.
        foreach (var gammel in RoutePlanListView.Children.OfType<View>().Where(v => v.ClassId == "route").ToList())
            RoutePlanListView.Children.Remove(gammel);
        foreach (var rute in _routePlans)
        {
            var raekke = new VerticalStackLayout { ClassId = "route", Padding = new Thickness(8, 6) };
            // A "● " prefix marks the plan currently shown on the map.
            raekke.Children.Add(new Label { Text = (_shownRoutePlanId == rute.Id ? "● " : "") + rute.Name, FontAttributes = FontAttributes.Bold });
            raekke.Children.Add(new Label { Text = DescribeRoutePlan(rute), FontSize = 12 });
            var valgt = rute;
            // A tap toggles the plan on the map; a long press opens its info page.
            TapOrHold.Attach(raekke, () => ToggleRoutePlanOnMap(valgt), () => ShowRouteInfo(valgt));
            RoutePlanListView.Children.Add(raekke);
        }
    }

    /// <summary>Åbner rutens info (afstand, vejr langs ruten, afgang) som egen side.</summary>
    private async void ShowRouteInfo(PlannedRoute route)
    {
        // Set before the awaits, so the info route is known while depths and bridges load.
        _infoRoute = route;
        var (kontur, dybgang) = await SikkerhedsdybderAsync();
        var broer = await RuteBroerAsync();
        // Resolves a page from the service provider and wires its events below before pushing it.
        var side = _services.GetRequiredService<RouteInfoPage>();
        side.Show(route, kontur, dybgang, broer.Select(b => (b.Stopindeks, b.Broindeks, b.Navn, b.Status)).ToList());
        side.SailRequested += (_, r) => VisRuteFraArkiv(r);
        side.EditRequested += (_, r) => RedigerRuteFraArkiv(r);
        side.DeleteRequested += async (_, r) => await DeleteRoutePlanAsync(r);
        // Starts navigation on the box by the plan's id; the result is not checked here.
        side.NavigateRequested += async (_, r) => await _api.StartNavigationAsync(r.Id);
        // Reloads the plan list after a save, so renamed or changed plans show in the rows.
        side.RouteSaved += async (_, _) => await LoadRoutePlansAsync();
        var ramme = new NavigationPage(side);
        NavigationPage.SetHasNavigationBar(side, false);
        // Pushed modally without animation, wrapped in a NavigationPage whose bar is hidden.
        await Navigation.PushModalAsync(ramme, false);
    }

    /// <summary>Broerne langs den viste rute, som kortet kender dem.</summary>
    private async Task<List<(int Stopindeks, int Broindeks, string Navn, string Status)>> RuteBroerAsync()
    {
        var liste = new List<(int, int, string, string)>();
        // The script returns '[]' when the map has no getRouteBridges function, so that case
        // yields an empty list.
        var svar = Clean(await CallMapAsync("getRouteBridges ? JSON.stringify(window.SeltabexMap.getRouteBridges()) : '[]'"));
        try
        {
            // An empty reply skips parsing. If an entry lacks a property or has the wrong type,
            // the catch blocks end the loop and the entries already added are returned.
            if (svar.Length > 0 && JsonSerializer.Deserialize<List<JsonElement>>(svar) is { } broer)
                foreach (var b in broer)
                    liste.Add((b.GetProperty("stop").GetInt32(), b.GetProperty("bridge").GetInt32(),
                        b.GetProperty("name").GetString() ?? "", b.GetProperty("status").GetString() ?? ""));
        }
        catch (JsonException) { }
        catch (KeyNotFoundException) { }
        catch (InvalidOperationException) { }
        return liste;
    }

    /// <summary>Ruten tjekkes for grundt vand og advarsler kort efter sidste ændring.</summary>
    private void PlanlaegRuteTjek(List<RouteWaypoint> waypoints)
    {
        // Coordinates are rounded to five decimals, about 1 m, so an unchanged list is not checked
        // again. The number format follows the current culture.
        var fingeraftryk = string.Join(";", waypoints.Select(w => $"{w.Latitude:F5},{w.Longitude:F5}"));
        if (fingeraftryk == _sidstTjekketRute) return;
        _sidstTjekketRute = fingeraftryk;
        // Cancels the pending check. Every new change restarts the 400 ms wait, so only the last
        // change of a burst is checked.
        _ruteTjekCts?.Cancel();
        var cts = _ruteTjekCts = new CancellationTokenSource();
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(HistorySearchDebounceMs), async () =>
        {
            // A later change has replaced this token, so this stale check is dropped.
            if (cts.IsCancellationRequested) return;
            // Cancellation during the check ends it quietly.
            try { await TjekRutenAsync(waypoints, cts.Token); } catch (OperationCanceledException) { }
        });
    }

    // --- Sejl ruten (afspilning af ruten på kortet) ---
    private IDispatcherTimer? _sailPoll;

    /// <summary>
    /// Safe to call before the poll timer exists.
    /// </summary>
    private void StopSailPoll() => _sailPoll?.Stop();

    /// <summary>
    /// Invariant culture keeps the speed in JavaScript number syntax, so 5.5 is written as
    /// speedKnots:5.5. The "O" format sends an ISO 8601 round-trip timestamp. Doubled braces
    /// produce literal braces.
    /// </summary>
    private Task PushPlaybackSettingsAsync()
        => CallMapAsync(string.Create(CultureInfo.InvariantCulture, $"setRoutePlayback({{speedKnots:{_sailRate},departureUtc:'{SailDepartureUtc:O}'}});"));

    /// <summary>Læser tidspunktet for bådens stilling på den afspillede rute fra kortet; vejrlaget følger med.</summary>
    private async Task ReadBoatAsync()
    {
        // The reply is empty when the map lacks getRouteBoat, and then nothing happens.
        var svar = Clean(await CallMapAsync("getRouteBoat ? JSON.stringify(window.SeltabexMap.getRouteBoat()) : ''"));
        if (svar.Length == 0) return;
        try
        {
            var boat = JsonDocument.Parse(svar).RootElement;
            // The weather slider only follows when the weather layer is on and the reply carries a
            // numeric hour.
            if (_weatherOn && boat.TryGetProperty("hour", out var h) && h.TryGetDouble(out var time))
            {
                // Marks the slider change as coming from playback while it runs; finally clears
                // the flag even if ShowWeatherWhen throws.
                _weatherSliderFromSail = true;
                // Keeps the hour within the slider, so 30 with a maximum of 24 becomes 24, and a
                // negative hour becomes 0.
                try { WeatherHourSlider.Value = Math.Clamp(time, 0, WeatherHourSlider.Maximum); ShowWeatherWhen(WeatherHourSlider.Value); }
                finally { _weatherSliderFromSail = false; }
            }
        }
        catch (JsonException) { }
    }

    // --- Vejrlagene ---
    private async Task ApplyWeatherLayersAsync()
    {
        // A failed preference write is ignored, so the map still gets the setting.
        try { Preferences.Default.Set(WeatherPickerKey, WeatherPickerSwitch.IsToggled); } catch { }
        await CallMapAsync("setWeatherPicker(" + (WeatherPickerSwitch.IsToggled ? "true" : "false") + ");");
    }

    // --- Havn fra et link ---
    private static bool MatchesLinkedMarina(Marina m, string id) => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase);

    private void ShowLinkedMarinaNotFound() => ShowActionStatusText(Strings.Get("MapPage_HavnIkkeFundet"));

    private async Task ShowLinkedMarinaAsync(Marina marina, List<Marina>? nearby, bool somPanel, bool tilFirmaer)
    {
        // Stored before showing, so the detail view sees the nearby list.
        _nearby = nearby;
        if (somPanel) ShowMarinaDetail(marina);
        else await ShowMarinaDetailPageAsync(marina);
        // Focuses the businesses section on whichever page matches the chosen presentation;
        // nothing happens if that page does not exist.
        if (tilFirmaer) (somPanel ? _wideMarinaPage : _detailPage)?.FokusPaaFirmaer();
    }

    // --- AIS ---
    private void FillAisDetail(AisTarget target)
    {
        // Ships without a name get the UdenNavn text; names are upper-cased culture-independently.
        AisTitleLabel.Text = string.IsNullOrWhiteSpace(target.ShipName) ? UdenNavn(target.Mmsi, "SKIB") : target.ShipName!.ToUpperInvariant();
        VisMmsi(target.Mmsi);
        AisCallSignLabel.Text = target.CallSign ?? "";
        // The call-sign group is hidden when the call sign is blank.
        AisCallSignGroup.IsVisible = !string.IsNullOrWhiteSpace(target.CallSign);
        // Missing values show "--". For example, 7.25 kn and 181.6° give "7.3 kn · 182°", with the
        // decimal separator of the current culture.
        AisSpeedCourseLabel.Text = $"{target.SpeedOverGroundKnots?.ToString("0.0", CultureInfo.CurrentCulture) ?? "--"} kn · {target.CourseOverGroundDegrees?.ToString("0", CultureInfo.CurrentCulture) ?? "--"}°";
        // The hemisphere letter follows the sign, and 0 counts as N or E.
        AisPositionLabel.Text = $"{GeoMath.FormatCoordinate(target.Latitude, target.Latitude >= 0 ? "N" : "S")} {GeoMath.FormatCoordinate(target.Longitude, target.Longitude >= 0 ? "E" : "W")}";
        AisSourceLabel.Text = ProviderDisplayName(target.ProviderName);
    }

    // --- Kortets lag (sidepanelet) ---
    private IReadOnlyList<SideMenuItem> LayerItems() => [
        new SideMenuItem(Strings.Get(_satelliteOn ? "MapPage_MenuSatellitFra" : "MapPage_MenuSatellitTil"), IconSatellite,
            () => SetSatelliteAsync(!_satelliteOn), IsOn: () => _satelliteOn),
        new SideMenuItem(Strings.Get(_aisEnabled ? "MapPage_MenuAisFra" : "MapPage_MenuAisTil"), null,
            () => SetAisVisibleAsync(!_aisEnabled), IsOn: () => _aisEnabled),
        new SideMenuItem(Strings.Get("MapMenu_Laylines"), null, Children: LaylineItems),
        new SideMenuItem(Strings.Get("MapMenu_RealtimeContours"), null,
            () => SetDepthGridAsync(!_depthGridOn), IsOn: () => _depthGridOn),
    ];

    // --- Tilbage-pilen i topbjælken (MainPage) ---
    private EventHandler? _backTargetChanged;
    /// <summary>
    /// Ensures the panel visibility handlers are attached only once, on the first subscription.
    /// </summary>
    private bool _backTargetsHooked;

    /// <summary>Skifter, når et af kortets underpaneler åbnes eller lukkes.</summary>
    public event EventHandler? BackTargetChanged
    {
        add
        {
            // Panel hooks are attached lazily and never detached, so removing every subscriber
            // leaves them in place but invoking nothing.
            if (!_backTargetsHooked)
            {
                _backTargetsHooked = true;
                foreach (var panel in new View[] { MarinaDetailPanel, AisDetailPanel, RoutePlanPanel })
                    panel.PropertyChanged += (_, e) =>
                    {
                        // Any IsVisible change on one of the three panels raises the event,
                        // whether the panel opens or closes.
                        if (e.PropertyName == nameof(IsVisible)) _backTargetChanged?.Invoke(this, EventArgs.Empty);
                    };
            }
            _backTargetChanged += value;
        }
        // Only removes the subscriber; the panel handlers stay attached.
        remove => _backTargetChanged -= value;
    }

    /// <summary>Titlen på det åbne underpanel, som topbjælkens tilbage-pil viser; null, når intet er åbent.</summary>
    public string? BackTitle =>
        MarinaDetailPanel.IsVisible ? MarinaTitleLabel.Text ?? ""
        : AisDetailPanel.IsVisible ? AisTitleLabel.Text ?? ""
        : RoutePlanPanel.IsVisible ? RoutePlanTitleLabel.Text ?? ""
        : null;

    /// <summary>Lukker det øverste åbne underpanel.</summary>
    public void GoBack()
    {
        // Checks the panels in the same order as BackTitle, so the panel whose title is shown is
        // the one that closes.
        if (MarinaDetailPanel.IsVisible) CloseMarinaDetail();
        else if (AisDetailPanel.IsVisible) CloseAisDetail();
        else if (RoutePlanPanel.IsVisible) CloseRoutePlanPanel();
    }

    /// <summary>Viser topbjælken titlen med tilbage-pil, skjules panelernes egen titel.</summary>
    public void SetTopBarBackShown(bool shown)
    {
        // While the top bar shows the back title, the panels' own titles are hidden.
        AisTitleLabel.IsVisible = !shown;
        // When the back title is hidden, ApplyMarinaTitleVisibility decides the marina title's
        // visibility instead of it being forced visible.
        if (shown) MarinaTitleLabel.IsVisible = false;
        else ApplyMarinaTitleVisibility();
    }
}
