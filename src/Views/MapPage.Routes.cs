using System.Globalization;
using System.Text.Json;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

public partial class MapPage
{
    /// <summary>
    /// På en rute i listen (eller på selve ruten på kortet): "mere info" klikkes — vis
    /// afstand, sejltid og ankomsttidspunkt ud fra den aktuelle fart.
    /// </summary>
    private async void OnRouteActionMoreClicked(object? sender, EventArgs e)
    {
        // The id is captured before any await, because _shownRoutePlanId can change while the
        // route plans reload.
        var id = _shownRoutePlanId;
        if (id == null) return;

        var route = _routePlans.FirstOrDefault(r => r.Id == id);
        if (route == null)
        {
            // The route may be newer than the cached list, so the list is reloaded once before
            // giving up on it.
            await LoadRoutePlansAsync();
            route = _routePlans.FirstOrDefault(r => r.Id == id);
        }

        if (route == null)
        {
            // A route that is only being navigated and isn't among the saved plans is built from
            // the navigation state, but only when its id matches the shown one.
            var nav = _store.Navigation;
            if (nav is { RouteId: { } navId } && navId == id)
                route = new PlannedRoute { Id = nav.RouteId, Name = nav.RouteName, Waypoints = nav.Waypoints };
        }

        if (route != null) ShowRouteInfo(route);
    }

    private void OnRouteInfoBackClicked(object? sender, EventArgs e)
    {
        _infoRoute = null;
        RoutePlanInfoView.IsVisible = false;
        ShowRoutePlanList();
    }

    /// <summary>Skriver afstand, sejltid og ankomst for den viste rute med den aktuelle fart.</summary>
    private void RenderRouteInfo()
    {
        if (_infoRoute is not { } route) return;

        // Ben og længde sker i fælles kode, så panelet og fartplanen altid regner helt ens.
        var legs = RouteLegs(route);
        // 1852 m is one nautical mile. For example, 9260 m shows as "5.0 sm", and at 5 knots it
        // takes 1 hour.
        var totalMeters = legs.Sum(l => l.meters);
        var knots = SailSpeedKnots;

        RouteInfoTotalLabel.Text = Strings.Format("MapPage_RuteIAlt", route.Waypoints.Count,
            $"{totalMeters / 1852.0:0.0} sm");

        // A speed of zero or less would give a division by zero or a negative duration, so the
        // label asks for a speed instead and the darkness line is hidden.
        if (knots > 0)
        {
            var duration = TimeSpan.FromHours(totalMeters / 1852.0 / knots);
            RouteInfoEtaLabel.Text = Strings.Format("MapPage_SejltidOgAnkomst", FormatDuration(duration),
                (SailDepartureUtc + duration).ToLocalTime().ToString("HH\\:mm"));
            RenderRouteDarkness(route, knots);
        }
        else
        {
            RouteInfoEtaLabel.Text = Strings.Get("MapPage_AngivFartForTid");
            RouteInfoDarkLabel.IsVisible = false;
        }
    }

    /// <summary>
    /// Skriver en linje mere på panelet: hvornår mørket falder undervejs på sejladsen, og hvor
    /// meget der sejles i mørke. Vises kun, når sejladsen faktisk rammer mørket.
    /// </summary>
    private void RenderRouteDarkness(PlannedRoute route, double knots)
    {
        var darkness = SunMath.DarknessOnRoute(
            route.Waypoints.Select(w => (w.Latitude, w.Longitude)).ToList(), knots, SailDepartureUtc);

        if (darkness == null)
        {
            RouteInfoDarkLabel.IsVisible = false;
            return;
        }

        // With no change time, the text gets an empty string instead of a clock time.
        var night = darkness.ChangeUtc?.ToLocalTime().ToString("HH\\:mm") ?? "";
        // Only the all-dark case needs no change time. Every other combination, including dark at
        // both ends with a change in between, falls through to the last arm.
        RouteInfoDarkLabel.Text = "☾ " + (darkness.DarkAtStart, darkness.DarkAtEnd, darkness.ChangeUtc == null) switch
        {
            (true, true, true)   => Strings.Get("MapPage_MoerkeHeleTuren"),
            (false, true, _)     => Strings.Format("MapPage_MoerkeVedAnkomst", night, FormatDuration(darkness.Dark)),
            (true, false, _)     => Strings.Format("MapPage_MoerkeVedAfgang", night),
            _                    => Strings.Format("MapPage_MoerkeUndervejs", FormatDuration(darkness.Dark)),
        };
        RouteInfoDarkLabel.IsVisible = true;
    }

    /// <summary>
    /// Benene på en rute — hvert ben som afstand i meter og kurs i grader — i den rækkefølge
    /// punkterne ligger.
    /// </summary>
    internal static List<(double meters, double degrees)> RouteLegs(PlannedRoute route)
    {
        var legs = new List<(double meters, double degrees)>();
        // Starting at index 1 gives one leg per pair of neighbouring points, so fewer than two
        // waypoints give an empty list and a total of 0 m.
        for (var i = 1; i < route.Waypoints.Count; i++)
        {
            var from = route.Waypoints[i - 1];
            var to = route.Waypoints[i];
            legs.Add((
                GeoMath.HaversineMeters(from.Latitude, from.Longitude, to.Latitude, to.Longitude),
                GeoMath.BearingDegrees(from.Latitude, from.Longitude, to.Latitude, to.Longitude)));
        }
        return legs;
    }

    /// <summary>
    /// For example, 95 min gives "1t 35m", 45 min gives "45 min" and 30 s gives "&lt; 1 min". Days
    /// aren't split out, so 25 h 5 min gives "25t 05m".
    /// </summary>
    internal static string FormatDuration(TimeSpan span)
    {
        if (span.TotalMinutes < 1) return "< 1 min";
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}t {span.Minutes:00}m"
            : $"{span.Minutes} min";
    }

    /// <summary>Læser et fartfelt: "6,5" eller "6.5" → 6,5; tomt eller urimeligt → null.</summary>
    internal static double? ParseSpeed(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Replacing the comma lets both "6,5" and "6.5" parse under the invariant culture. A
        // thousands separator such as "1.000,5" becomes "1.000.5" and is rejected.
        if (!double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var speed)) return null;

        // Only values in (0, 40] are accepted, rounded to one decimal, for example "12,34" gives
        // 12.3. Zero, negative values, NaN and infinity all give null.
        return speed > 0 && speed <= 40 ? Math.Round(speed, 1) : null;
    }

    /// <summary>
    /// Sætter/fjerner visningen af en rute på kortet.
    /// </summary>
    private async void ToggleRoutePlanOnMap(PlannedRoute route)
    {
        if (_shownRoutePlanId == route.Id)
        {
            _shownRoutePlanId = null;
            // An empty waypoint list removes the drawn route from the map.
            await ShowRoutePlanOnMapAsync(new List<RouteWaypoint>());
        }
        else
        {
            _shownRoutePlanId = route.Id;
            await ShowRoutePlanOnMapAsync(route.Waypoints);
            // Fitting runs after the route is drawn, so the map has its points to fit.
            await CallMapAsync("fitRoutePlan();");
            CloseRoutePlanPanel();
        }
        BuildRoutePlanRows();
    }

    internal static string DescribeRoutePlan(PlannedRoute route)
    {
        var meters = 0.0;
        for (var i = 1; i < route.Waypoints.Count; i++)
        {
            var from = route.Waypoints[i - 1];
            var to = route.Waypoints[i];
            meters += GeoMath.HaversineMeters(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
        }

        var distance = $"{meters / 1852.0:0.0} sm";
        // Exactly one point uses the singular text. Zero points use the plural form with a
        // distance of 0.0.
        return route.Waypoints.Count == 1
            ? Strings.Format("MapPage_RuteResumeEt", distance)
            : Strings.Format("MapPage_RuteResume", route.Waypoints.Count, distance);
    }

    private void OnNewRoutePlanClicked(object? sender, EventArgs e) => StartRoutePlanEditing(null);

    /// <summary>
    /// Går i redigering af den rute, der vises på kortet (eller en ny, hvis ingen vises).
    /// </summary>
    private void EnterRoutePlanEditingFromMap()
    {
        var existing = _routePlans.FirstOrDefault(r => r.Id == _shownRoutePlanId);
        _editingRoutePlan = existing;
        _routePlanEditing = true;
        _autoGemRute = existing != null;
        // The fingerprint is the baseline for detecting changes. A new route starts from an empty
        // string, and the last tick equals the baseline, so nothing counts as changed yet.
        _sidstGemteRute = existing == null ? "" : Fingeraftryk(existing.Waypoints);
        _sidsteTikRute = _sidstGemteRute;

        if (BrugTegnelinje)
        {
            // Oversigtspanelet helt væk og knapperne nederst: ingenting andet end ruten må overdække kortet.
            RoutePlanPanel.IsVisible = false;
            RoutePlanPhoneBar.IsVisible = true;
            RoutePlanPhoneSave.IsVisible = !_autoGemRute;
        }
        else
        {
            RoutePlanPanel.IsVisible = true;
        }
        _autoRuteMaal = null;
        _ruteRedigeres = true;
        _redigeringKendt = false;
        OpdaterRedigeringsknap();
        RoutePlanListView.IsVisible = false;
        RoutePlanEditView.IsVisible = true;
        RoutePlanStatusLabel.IsVisible = false;

        RoutePlanTitleLabel.Text = existing?.Name ?? Strings.Get("MapPage_NyRute");
        RoutePlanNameEntry.Text = existing?.Name ?? "";

        // This is not awaited, so the method returns before the map has answered.
        AcknowledgeRouteEditAsync();
    }

    /// <summary>
    /// Fortæller kortet, at redigeringen er modtaget, og opdaterer derefter opsummeringen.
    /// </summary>
    private async System.Threading.Tasks.Task AcknowledgeRouteEditAsync()
    {
        try
        {
            await Browser.EvaluateJavaScriptAsync(
                "window.SeltabexMap && window.SeltabexMap.acknowledgeRouteEdit();");
        }
        catch { }
        // JavaScript errors are swallowed above so that the summary is still refreshed.
        await RefreshRoutePlanSummaryAsync();
    }

    /// <summary>
    /// Et sted-link med "lat" og "lon" åbner rutevalget for det punkt; ugyldige koordinater ignoreres.
    /// </summary>
    private void StartRoutePlanFromLink(string url)
    {
        var query = ParseQueryString(new Uri(url).Query);
        // Both parameters must be present and parse, latitude must lie within ±90 and longitude
        // within ±180, otherwise the link does nothing.
        if (!query.TryGetValue("lat", out var lat) || !query.TryGetValue("lon", out var lon)
            || !double.TryParse(lat, NumberStyles.Float, CultureInfo.InvariantCulture, out var la)
            || !double.TryParse(lon, NumberStyles.Float, CultureInfo.InvariantCulture, out var lo)
            || la is < -90 or > 90 || lo is < -180 or > 180) return;

        VisRutevalg(la, lo);
    }

    /// <summary>
    /// Åbner redigering af en rute: en gemt rute, et forslag eller et enkelt startpunkt.
    /// </summary>
    private async void StartRoutePlanEditing(PlannedRoute? route, RouteWaypoint? seed = null, List<RouteWaypoint>? forslag = null, string? maal = null)
    {
        _autoRuteBesked = null;
        _autoRuteMaal = maal;

        _editingRoutePlan = route;
        _routePlanEditing = true;
        // Et medbragt forslag åbnes låst; ellers kan der redigeres med det samme.
        _ruteRedigeres = forslag == null;
        UpdateRouteActionBar();
        _autoGemRute = route != null;
        _sidstGemteRute = route == null ? "" : Fingeraftryk(route.Waypoints);
        _sidsteTikRute = _sidstGemteRute;

        if (BrugTegnelinje)
        {
            RoutePlanPanel.IsVisible = false;
            RoutePlanPhoneBar.IsVisible = true;
            RoutePlanPhoneSave.IsVisible = !_autoGemRute;
        }
        else
        {
            RoutePlanPhoneBar.IsVisible = false;
            RoutePlanPanel.IsVisible = true;
        }
        OpdaterRedigeringsknap();
        RoutePlanListView.IsVisible = false;
        RoutePlanEditView.IsVisible = true;
        RoutePlanStatusLabel.IsVisible = false;

        RoutePlanTitleLabel.Text = route?.Name ?? Strings.Get("MapPage_NyRute");
        RoutePlanNameEntry.Text = route?.Name ?? "";
        // En ny rute må ikke arve navneforslaget fra den forrige.
        _navneforslagEnder = "";
        _navneforslag = null;
        RoutePlanSummaryLabel.Text = "";
        RoutePlanNameEntry.IsVisible = !_autoGemRute;
        RoutePlanSaveButton.IsVisible = !_autoGemRute;
        // En gemt rute: intet navnefelt — i stedet en linje om, at ruten gemmes automatisk.
        RoutePlanAutoSaveLabel.IsVisible = _autoGemRute;
        RoutePlanAutoSaveLabel.Text = Strings.Get("MapPage_RuteGemmesAutomatisk");

        // Priority order is the saved route, then the suggestion, then the single seed point,
        // otherwise an empty list.
        var waypoints = route?.Waypoints ?? forslag ?? (seed != null ? [seed] : []);
        var json = JsonSerializer.Serialize(waypoints, AisJsonOptions);
        try
        {
            // Kan kortet ikke låse redigeringen, redigeres der altid.
            _redigeringKendt = Clean(await Browser.EvaluateJavaScriptAsync(
                "window.SeltabexMap && typeof window.SeltabexMap.setRouteEditArmed === 'function' ? 'ja' : 'nej'")) == "ja";
            if (!_redigeringKendt) _ruteRedigeres = true;
            OpdaterRedigeringsknap();
            // The second argument tells the map whether editing starts armed or locked.
            await Browser.EvaluateJavaScriptAsync($"window.SeltabexMap && window.SeltabexMap.startRoutePlanning({json}, {(_ruteRedigeres ? "true" : "false")});");
        }
        catch { }
        await RefreshRoutePlanSummaryAsync();
    }

    /// <summary>
    /// Knapperne i bunden under redigering, i den rækkefølge de lægges ud.
    /// </summary>
    private Button[] RoutePlanButtons =>
    [
        RoutePlanPhoneEditToggle,
        RoutePlanPhoneUndo,
        RoutePlanPhoneCancel,
        RoutePlanPhoneSave,
    ];

    private void LayoutRoutePlanButtons()
    {
        // Only visible buttons get a column, in array order and with equal star widths, so hiding
        // a button closes the gap.
        var visible = RoutePlanButtons.Where(b => b.IsVisible).ToList();
        RoutePlanPhoneButtons.ColumnDefinitions.Clear();
        foreach (var _ in visible)
            RoutePlanPhoneButtons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (var i = 0; i < visible.Count; i++)
            Grid.SetColumn(visible[i], i);
    }

    /// <summary>
    /// Skifteknappen vises kun, når kortet kan låse redigeringen; tekst, farve og hjælpelinje
    /// følger tilstanden.
    /// </summary>
    private void OpdaterRedigeringsknap()
    {
        RoutePlanPhoneEditToggle.IsVisible = _redigeringKendt;
        RoutePlanPhoneEditToggle.Text = Strings.Get(_ruteRedigeres ? "MapPage_RuteRedigerFaerdig" : "MapPage_RuteRediger");
        // The theme is read when this runs, so the colour only follows a theme change the next
        // time the state is updated.
        RoutePlanPhoneEditToggle.BackgroundColor = _ruteRedigeres
            ? (Application.Current?.RequestedTheme == AppTheme.Dark
                ? Color.FromArgb("#C8A96E")
                : Color.FromArgb("#D97706"))
            : Color.FromArgb("#1E6FD9");
        RoutePlanPhoneUndo.IsVisible = _ruteRedigeres;
        RoutePlanPhoneHint.Text = !_ruteRedigeres
            ? Strings.Get("MapPage_RuteLaast")
            : _autoGemRute
                ? Strings.Get("MapPage_RuteGemmesAutomatisk")
                : Strings.Get("MapPage_TrykPaaKortetForAtSaettePunkter");
    }

    private async void OnRouteEditToggleClicked(object? sender, EventArgs e)
    {
        // This is only the requested state. The state actually kept is the one the map reports
        // back.
        var nu = !_ruteRedigeres;
        try
        {
            var svar = Clean(await Browser.EvaluateJavaScriptAsync(
                "window.SeltabexMap && window.SeltabexMap.setRouteEditArmed ? window.SeltabexMap.setRouteEditArmed(" + (nu ? "true" : "false") + ") : ''"));
            // En tom streng er en fejl, ikke et svar.
            if (svar.Length == 0) return;
            _ruteRedigeres = svar == "true";
        }
        catch { return; }
        OpdaterRedigeringsknap();
    }

    /// <summary>Under redigering bruges knapbjælken nederst i stedet for panelet.</summary>
    private static bool BrugTegnelinje => true;

    /// <summary>
    /// Tryk på kortet viser rutevalget for punktet og en nål på kortet.
    /// </summary>
    private void VisRutevalg(double lat, double lon)
    {
        _routeChoicePoint = (lat, lon);

        // Auto slås først til, når serveren har svaret.
        RouteChoiceAutoButton.IsEnabled = false;
        RouteChoiceAutoButton.Opacity = 0.5;
        RouteChoiceAutoNote.IsVisible = false;
        RouteChoiceUpgradeButton.IsVisible = false;
        RouteChoiceBar.IsVisible = true;
        // This is not awaited. Its result is dropped if the bar has closed in the meantime.
        OpdaterAutoValgAsync(lat, lon);

        // Når rutevalget lukkes, fjernes nålen på kortet.
        if (!_ruteNaalKoblet)
        {
            _ruteNaalKoblet = true;
            RouteChoiceBar.PropertyChanged += async (_, e) =>
            {
                // It reacts only when the bar becomes hidden, not when it is shown.
                if (e.PropertyName != nameof(VisualElement.IsVisible) || RouteChoiceBar.IsVisible) return;
                try { await Browser.EvaluateJavaScriptAsync("window.SeltabexMap && window.SeltabexMap.hidePin && window.SeltabexMap.hidePin();"); }
                catch { }
            };
        }

        VisRuteNaalAsync(lat, lon);
    }

    private async System.Threading.Tasks.Task VisRuteNaalAsync(double lat, double lon)
    {
        var la = lat.ToString(CultureInfo.InvariantCulture);
        var lo = lon.ToString(CultureInfo.InvariantCulture);

        var js =
            $"(function(){{ if (!window.SeltabexMap || !window.SeltabexMap.showPin) return 'mangler'; " +
            $"window.SeltabexMap.showPin({la}, {lo}); return document.querySelector('.route-pin') ? 'ok' : 'ikke sat'; }})()";

        string? svar = null;
        // There are at most 4 attempts, the first after 150 ms and then every 300 ms, about 1.05 s
        // in all. It stops as soon as the bar closes.
        for (var forsoeg = 0; forsoeg < 4 && RouteChoiceBar.IsVisible; forsoeg++)
        {
            await System.Threading.Tasks.Task.Delay(forsoeg == 0 ? 150 : 300);
            if (!RouteChoiceBar.IsVisible) return;
            try { svar = Clean(await Browser.EvaluateJavaScriptAsync(js)); }
            catch (Exception ex) { svar = ex.Message; }
            if (svar == "ok") return;
        }

        // Kom nålen ikke på, skrives det i loggen.
        Seltabex.Display.Services.DebugLog.Write("Kort", "knappenålen kom ikke på: " + (svar ?? "intet svar"));
    }

    /// <summary>
    /// Spørger serveren, om der kan regnes en automatisk rute fra punktet, og opdaterer
    /// Auto-knappen, noten med grunden og knappen til kort.
    /// </summary>
    private async System.Threading.Tasks.Task OpdaterAutoValgAsync(double lat, double lon)
    {
        var status = await _api.GetAutoRouteStatusAsync(lat, lon);
        // If the bar closed during the server call, the answer is dropped and the hidden controls
        // are left alone.
        if (!RouteChoiceBar.IsVisible) return;

        // A null status counts as not available.
        var kan = status is { Enabled: true };
        RouteChoiceAutoButton.IsEnabled = kan;
        RouteChoiceAutoButton.Opacity = kan ? 1 : 0.5;
        RouteChoiceAutoNote.IsVisible = !kan;
        RouteChoiceAutoNote.Text = kan ? "" : await AutoRuteSpaerretTekstAsync(status);
        // The chart button is offered only for the two chart-related reason codes.
        RouteChoiceUpgradeButton.IsVisible = !kan && KraeverKort(status);
    }

    private static bool KraeverKort(AutoRouteStatus? status) =>
        status?.ReasonCode is "requires_charts" or "requires_charts_here";

    /// <summary>
    /// Regner en automatisk rute fra bådens position til havnen.
    /// </summary>
    public async void StartAutoRouteToMarina(Marina marina)
    {
        CloseMarinaSearch();
        if (MarinaDetailPanel.IsVisible) CloseMarinaDetail();
        LukRutevalg();
        // The pending start is cleared so that a later search result isn't taken as a destination.
        _autoRouteStart = null;
        await FocusMapOnLocationAsync(marina.Latitude, marina.Longitude, false);

        // This check comes after the map has been focused, so the map moves even when the request
        // is refused.
        if (_routePlanEditing)
        {
            ShowActionStatus("Map_AutoRouteFinishCurrentFirst");
            return;
        }
        if (_store.Position is not { } sted)
        {
            ShowActionStatus("Map_AutoRouteNeedsBoatPosition");
            return;
        }

        var status = await _api.GetAutoRouteStatusAsync(sted.LatitudeDegrees, sted.LongitudeDegrees);
        if (status is not { Enabled: true })
        {
            ShowActionStatusText(await AutoRuteSpaerretTekstAsync(status));
            return;
        }

        await BeregnAutoRuteAsync(sted.LatitudeDegrees, sted.LongitudeDegrees,
            marina.Latitude, marina.Longitude, marina.Name, null);
    }

    /// <summary>"Sejl til …"-knappen: der regnes en automatisk rute mod et sted — fra
    /// anmodningens startpunkt, eller fra bådens position, hvis der intet startpunkt er.</summary>
    public async void StartAutoRouteBetween(Seltabex.Display.Services.RouteBetweenRequest rute)
    {
        CloseMarinaSearch();
        if (MarinaDetailPanel.IsVisible) CloseMarinaDetail();
        LukRutevalg();
        _autoRouteStart = null;
        await FocusMapOnLocationAsync(rute.ToLatitude, rute.ToLongitude, false);

        if (_routePlanEditing)
        {
            ShowActionStatus("Map_AutoRouteFinishCurrentFirst");
            return;
        }

        double fraLat, fraLon;
        // The request's start point is used only when both latitude and longitude are given.
        // Otherwise the boat's position is used.
        if (rute.FromLatitude is { } la && rute.FromLongitude is { } lo)
            (fraLat, fraLon) = (la, lo);
        else if (_store.Position is { } sted)
            (fraLat, fraLon) = (sted.LatitudeDegrees, sted.LongitudeDegrees);
        else
        {
            ShowActionStatus("Map_AutoRouteNeedsBoatPosition");
            return;
        }

        var status = await _api.GetAutoRouteStatusAsync(fraLat, fraLon);
        if (status is not { Enabled: true })
        {
            ShowActionStatusText(await AutoRuteSpaerretTekstAsync(status));
            return;
        }

        await BeregnAutoRuteAsync(fraLat, fraLon, rute.ToLatitude, rute.ToLongitude, rute.ToName, null);
    }

    private void OnRouteChoiceUpgradeClicked(object? sender, EventArgs e)
    {
        LukRutevalg();
        ChartPacksRequested?.Invoke(this, EventArgs.Empty);
    }

    private void LukRutevalg()
    {
        RouteChoiceBar.IsVisible = false;
        _routeChoicePoint = null;
    }

    private void OnRouteChoiceCancelClicked(object? sender, EventArgs e) => LukRutevalg();

    private void OnRouteChoiceManualClicked(object? sender, EventArgs e)
    {
        // The point is read before LukRutevalg clears it. With no point chosen, nothing happens.
        if (_routeChoicePoint is not var (lat, lon)) return;
        LukRutevalg();
        StartRoutePlanEditing(null, new RouteWaypoint { Latitude = lat, Longitude = lon });
    }

    private void OnRouteChoiceAutoClicked(object? sender, EventArgs e)
    {
        if (_routeChoicePoint is not var (lat, lon)) return;
        // Same order here: the point is read first, because closing the choice bar sets it to
        // null.
        LukRutevalg();
        BegynAutoRute(lat, lon);
    }

    /// <summary>
    /// Husker startpunktet for en automatisk rute og åbner stedsøgningen, så destinationen
    /// kan vælges.
    /// </summary>
    private void BegynAutoRute(double lat, double lon)
    {
        _autoRouteStart = (lat, lon);

        // The toggle would close an already open panel, so it is called only when the panel is
        // hidden.
        if (!MarinaSearchPanel.IsVisible) OnMarinaSearchToggleTapped(this, new TappedEventArgs(null));

        MarinaSearchEntry.Placeholder = Strings.Get("Map_AutoRouteChooseDestination");
        FocusSearchEntry();
        ShowActionStatus("Map_AutoRouteChooseDestination");
    }

    /// <summary>
    /// Et søgeresultat tages som destination for en ventende automatisk rute: til en ø, til en by
    /// eller til et punkt. Returnerer false, hvis der ikke venter nogen automatisk rute.
    /// </summary>
    private bool TagSomDestination(double lat, double lon, string navn, bool erBy = false, bool erOe = false)
    {
        // This returns false when no automatic route is waiting for a destination.
        if (_autoRouteStart is not var (fraLat, fraLon)) return false;

        HuskSoegning();
        // The start is cleared before calculating, so the next search result isn't captured again.
        _autoRouteStart = null;
        CloseMarinaSearch();
        if (erOe)
            BeregnAutoRuteTilOeAsync(fraLat, fraLon, lat, lon, navn);
        else if (erBy)
            BeregnAutoRuteTilByAsync(fraLat, fraLon, lat, lon, navn);
        else
            BeregnAutoRuteAsync(fraLat, fraLon, lat, lon, navn);
        return true;
    }
}
