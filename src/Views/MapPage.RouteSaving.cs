/*
 * Handles planning and saving routes on a map that runs as JavaScript inside `Browser`, along with
 * the man-overboard hold button, layline, night-mode, light-animation and detail-level pushes, the
 * anchor-watch toggle and position updates. Waypoints are read from the page as a
 * "lat,lon;lat,lon" string and parsed. They are then described, checked, and either auto-saved or
 * given a suggested name, and finally saved through `_api` before the route list is reloaded. Text
 * fingerprints of waypoints (`_sidsteTikRute`, `_sidstGemteRute`, `_navneforslagEnder`) let
 * repeated reads skip work when nothing has changed. The `*Vist` fields hold the last state the
 * page confirmed, so pushes are skipped when unchanged and retried when the page script was not
 * ready. Every push needs `_loadedBaseUrl` to be set.
 */
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Seltabex.Display.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using UiApplication = Microsoft.Maui.Controls.Application;

namespace Seltabex.Display.Views;

public partial class MapPage : ContentView
{
    /// <summary>
    /// The undo happens inside the page. Afterwards the summary is re-read so the labels, route
    /// check and auto-save follow the page's new waypoints. This re-read runs even when the script
    /// call failed.
    /// </summary>
    private async void OnUndoRouteWaypointClicked(object? sender, EventArgs e)
    {
        // The `window.SeltabexMap &&` guard makes the expression evaluate to a falsy value instead
        // of throwing when the map script has not loaded yet.
        try { await Browser.EvaluateJavaScriptAsync("window.SeltabexMap && window.SeltabexMap.undoRouteWaypoint();"); }
        catch { /* Kortet er utilgængeligt */ }
        await RefreshRoutePlanSummaryAsync();
    }

    /// <summary>
    /// Annullerer redigeringen af en rute. Er punkterne flyttet under auto-gem,
    /// gemmes de først.
    /// </summary>
    private async void OnCancelRoutePlanClicked(object? sender, EventArgs e)
    {
        // The route is kept in a local so every later step works on the same route object.
        var route = _editingRoutePlan;
        // A save happens only when auto-save is on and the route's own waypoints differ from the
        // last-saved fingerprint. Otherwise there is nothing pending to store before editing
        // stops.
        if (route is not null && _autoGemRute && Fingeraftryk(route.Waypoints) != _sidstGemteRute)
        {
            var result = await _api.UpdateRoutePlanAsync(
                route.Id, route.Name, route.Waypoints, route.SpeedKnots, departureUtc: route.DepartureUtc);
            // On failure this returns before editing is stopped, so the user stays in edit mode
            // with the error visible.
            if (result is null)
            {
                ShowRoutePlanError(_api.LastError ?? Strings.Get("MapPage_RutenKunneIkkeGemmes"));
                return;
            }
        }

        // The map is cleared only when no existing route was being edited, so an unsaved new route
        // disappears. An existing route is redrawn from its waypoints just below.
        await StopRoutePlanEditingAsync(route is null);
        if (route is not null)
        {
            _shownRoutePlanId = route.Id;
            await ShowRoutePlanOnMapAsync(route.Waypoints);
            await LoadRoutePlansAsync();
        }

        BuildRoutePlanRows();
        ShowRoutePlanList();
    }

    /// <summary>
    /// Læser punkterne fra kortet og viser rutens beskrivelse. Under redigering
    /// tjekkes ruten, og den gemmes automatisk eller får et navneforslag.
    /// </summary>
    private async Task RefreshRoutePlanSummaryAsync()
    {
        var waypoints = await ReadRoutePlanFromMapAsync();
        // A `PlannedRoute` with a blank name is built only so `DescribeRoutePlan` can be reused.
        // An empty waypoint list gives an empty description.
        var description = waypoints.Count == 0 ? "" : DescribeRoutePlan(new PlannedRoute { Name = "", Waypoints = waypoints });

        RoutePlanSummaryLabel.Text = description;
        // The phone label shows the "new route" text when there are no waypoints, where the other
        // label is simply left empty.
        RoutePlanPhoneSummary.Text = waypoints.Count == 0
                                         ? Strings.Get("MapPage_NyRute")
                                         : description;

        // The route check runs only while editing. Outside editing, `ShowRoutePlanOnMapAsync`
        // starts the check instead.
        if (_routePlanEditing)
        {
            PlanlaegRuteTjek(waypoints);
        }

        // Auto-gem i spil; ellers et navneforslag.
        if (_autoGemRute)
        {
            await AutoGemRutenAsync(waypoints);
        }
        else if (_routePlanEditing && !BrugTegnelinje)
        {
            // Reached only when auto-save is off, so an auto-saved route never gets its name entry
            // overwritten.
            await OpdaterNavneforslagAsync(waypoints);
        }
    }

    /// <summary>
    /// Udfylder navnefeltet med et navneforslag, når rutens endepunkter flytter sig.
    /// Forslaget er kun en <i>forudfyldning</i>: har man selv skrevet et navn,
    /// bliver det stående.
    /// </summary>
    private async Task OpdaterNavneforslagAsync(List<RouteWaypoint> waypoints)
    {
        // Kun terminalerne betyder noget — og forespørgslen er beskeden: den
        // skal kun køre, når first/last flytter sig, ikke når et midterpunkt
        // rykkes rundt i spil.
        if (waypoints.Count < 2)
        {
            return;
        }
        // Only the first and last points are fingerprinted. Dragging a middle point therefore
        // leaves the fingerprint unchanged and triggers no marina lookups.
        List<RouteWaypoint> endepunkter = [waypoints[0], waypoints[^1]];
        var fingeraftryk = Fingeraftryk(endepunkter);
        if (fingeraftryk == _navneforslagEnder)
        {
            return;
        }
        // The fingerprint is stored before the awaits, so a second refresh with the same endpoints
        // returns early instead of starting a duplicate lookup.
        _navneforslagEnder = fingeraftryk;

        var forslag = await ForeslaaRutenavnAsync(waypoints);
        var nu = RoutePlanNameEntry.Text?.Trim() ?? "";
        // The entry is overwritten only when it is empty or still holds the previous suggestion.
        // For example, if the user typed "Weekend", the text stays even when a new suggestion
        // arrives.
        if (forslag is not null && (nu.Length == 0 || nu == _navneforslag))
        {
            RoutePlanNameEntry.Text = forslag;
        }
        // The suggestion is remembered even when it is null. A null here means the next suggestion
        // replaces the entry only if the entry is empty.
        _navneforslag = forslag;
    }

    /// <summary>
    /// Foreslår rutens navn: fra havnen ved første punkt til havnen ved det
    /// sidste — samme havn giver en rundtur. Er der et mål for ruten
    /// (<see cref="_autoRuteMaal"/>), bruges det som slutpunkt. Null, når
    /// ingen havn findes.
    /// </summary>
    private async Task<string?> ForeslaaRutenavnAsync(List<RouteWaypoint> waypoints)
    {
        if (waypoints.Count < 2)
        {
            return null;
        }

        var start = await HavnVedAsync(waypoints[0]);
        // When a route goal is set, the ending marina is not looked up at all, which saves a
        // network call. The name then depends only on the start marina being found.
        var maal = _autoRuteMaal;
        if (!string.IsNullOrEmpty(maal))
        {
            return start is null ? null : Strings.Format("MapPage_RutenavnFraTil", start.Name, maal);
        }

        var ende = await HavnVedAsync(waypoints[^1]);
        if (start is null || ende is null)
        {
            return null;
        }

        // Marinas are compared by Id, not by name. If the first and last points both resolve to
        // the same marina, the round-trip text is used.
        return start.Id == ende.Id
                   ? Strings.Format("MapPage_RutenavnRundtur", start.Name)
                   : Strings.Format("MapPage_RutenavnFraTil", start.Name, ende.Name);
    }

    /// <summary>Den bedst placerede havn nær et punkt på ruten, efter <see cref="HavnePoint"/>.</summary>
    private async Task<Marina?> HavnVedAsync(RouteWaypoint p)
    {
        // Only marinas within `RutenavnHavnKm` of the point are requested. A null or empty reply
        // makes `FirstOrDefault` return null.
        var naere = await _api.GetNearbyMarinasAsync(p.Latitude, p.Longitude,
            radiusKm: RutenavnHavnKm, limit: RecentSearchesMax);
        // Results are sorted by `HavnePoint`, highest first, so the top-scored marina wins rather
        // than the first one the server returned.
        return naere?.OrderByDescending(HavnePoint).FirstOrDefault();
    }

    /// <summary>
    /// Den side, visningen ligger i — til dialoger.
    /// </summary>
    private Page? VaertsSide()
    {
        Element? e = this;
        // Walks up the `Parent` chain. The result is null when the view is not yet attached to any
        // `Page`.
        while (e is not null and not Page)
        {
            e = e.Parent;
        }
        return e as Page;
    }

    private async void OnPhoneSaveRouteClicked(object? sender, EventArgs e)
    {
        var waypoints = await ReadRoutePlanFromMapAsync();
        if (waypoints.Count < 2)
        {
            ShowActionStatus("MapPage_RuteKraeverToPunkter");
            return;
        }

        var vaert = VaertsSide();
        // Without a host page no prompt can be shown, and the route is saved with an empty name.
        var navn = vaert is null
                       ? ""
                       : await vaert.DisplayPromptAsync(
                             Strings.Get("MapPage_GemRute"),
                             Strings.Get("MapPage_RutensNavn"),
                             Strings.Get("MapPage_GemRute"),
                             Strings.Get("MapPage_Annuller"),
                             maxLength: AisHistoryMaxRows,
                             keyboard: Keyboard.Text,
                             initialValue: await ForeslaaRutenavnAsync(waypoints) ?? "");
        // `DisplayPromptAsync` returns null when the user cancels, while an empty string is a
        // valid, saved name.
        if (navn is null)
        {
            return; // annulleret
        }

        // This path always creates a new route, even while an existing one is being edited.
        var route = await _api.CreateRoutePlanAsync(navn.Trim(), waypoints);
        if (route is null)
        {
            ShowRoutePlanError(_api.LastError ?? Strings.Get("MapPage_RutenKunneIkkeGemmes"));
            return;
        }

        _shownRoutePlanId = route.Id;
        // The map is not cleared because the just-saved route stays shown as `_shownRoutePlanId`.
        await StopRoutePlanEditingAsync(clearFromMap: false);
        await LoadRoutePlansAsync();
    }

    /// <summary>
    /// Punkterne samlet i én streng — til at se, om ruten har ændret sig.
    /// </summary>
    private static string Fingeraftryk(List<RouteWaypoint> punkter) =>
        string.Join(";", punkter.Select(p => string.Create(CultureInfo.InvariantCulture, $"{p.Latitude:0.0000},{p.Longitude:0.0000}")));

    /// <summary>
    /// Gemmer ruten automatisk, når punkterne er ens over to aflæsninger i træk —
    /// ikke ved hvert tryk. Kun ændringer i forhold til det sidst gemte sendes.
    /// </summary>
    private async Task AutoGemRutenAsync(List<RouteWaypoint> waypoints)
    {
        var route = _editingRoutePlan;
        if (route is null)
        {
            return;
        }

        // En rute kræver mindst to punkter.
        if (waypoints.Count < 2)
        {
            return;
        }

        var fingeraftryk = Fingeraftryk(waypoints);

        // Stabil: to aflæsninger i træk er ens.
        if (fingeraftryk != _sidsteTikRute)
        {
            _sidsteTikRute = fingeraftryk;
            return;
        }

        if (fingeraftryk == _sidstGemteRute)
        {
            return;
        }

        // The stored route name is used, not the name entry, so auto-saving never changes the
        // route's name.
        var gemt = await _api.UpdateRoutePlanAsync(route.Id, route.Name, waypoints,
            route.SpeedKnots, departureUtc: route.DepartureUtc);
        // `_sidstGemteRute` is left unchanged, so the next identical read passes both checks and
        // retries the save.
        if (gemt is null)
        {
            // Husk intet: næste aflæsning prøver igen.
            ShowRoutePlanError(_api.LastError ?? Strings.Get("MapPage_RutenKunneIkkeGemmes"));
            return;
        }

        _sidstGemteRute = fingeraftryk;
        // Hides any earlier error, since the route is now stored.
        RoutePlanStatusLabel.IsVisible = false;

        // Hold listen i takt med det gemte.
        var idx = _routePlans.FindIndex(r => r.Id == gemt.Id);
        // The cached list entry is replaced in place, which keeps the list current without
        // reloading it from the server.
        if (idx >= 0)
        {
            _routePlans[idx] = gemt;
        }
    }

    /// <summary>
    /// Henter waypoints fra kortsiden som "lat,lon;lat,lon;...".
    /// </summary>
    private async Task<List<RouteWaypoint>> ReadRoutePlanFromMapAsync()
    {
        string? result;
        try
        {
            result = await Browser.EvaluateJavaScriptAsync(
                "window.SeltabexMap && window.SeltabexMap.getRoutePlan();");
        }
        catch
        {
            // Any script failure is treated as "no waypoints", so callers only ever have to handle
            // an empty list.
            return [];
        }

        if (string.IsNullOrWhiteSpace(result))
        {
            return [];
        }

        // The result may arrive wrapped in quotes, and a literal "null" is treated as no route.
        var raw = result.Trim().Trim('"');
        if (raw.Length == 0 || raw == "null")
        {
            return [];
        }

        var waypoints = new List<RouteWaypoint>();
        foreach (var part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split(',');
            // Parts that do not split into exactly two invariant-culture numbers within ±90
            // latitude and ±180 longitude are dropped silently. For example, "55.1,12.2;x;91,10"
            // yields one waypoint.
            if (pair.Length == 2
                && double.TryParse(pair[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                && double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
                && lat is >= -90 and <= 90 && lon is >= -180 and <= 180)
            {
                waypoints.Add(new RouteWaypoint { Latitude = lat, Longitude = lon });
            }
        }

        return waypoints;
    }

    private async void OnSaveRoutePlanClicked(object? sender, EventArgs e)
    {
        var waypoints = await ReadRoutePlanFromMapAsync();
        if (waypoints.Count < 2)
        {
            ShowRoutePlanError(Strings.Get("MapPage_RuteKraeverToPunkter"));
            return;
        }

        var name = RoutePlanNameEntry.Text?.Trim() ?? "";
        // With no route being edited a new route is created. Otherwise the edited route is
        // updated, keeping its speed and departure time.
        var route = _editingRoutePlan is null
                        ? await _api.CreateRoutePlanAsync(name, waypoints)
                        : await _api.UpdateRoutePlanAsync(_editingRoutePlan.Id, name, waypoints, _editingRoutePlan.SpeedKnots, departureUtc: _editingRoutePlan.DepartureUtc);

        if (route is null)
        {
            ShowRoutePlanError(_api.LastError ?? Strings.Get("MapPage_RutenKunneIkkeGemmes"));
            return;
        }

        _shownRoutePlanId = route.Id;
        await StopRoutePlanEditingAsync(clearFromMap: false);
        await LoadRoutePlansAsync();
        // Unlike the phone save, this path also returns to the route list.
        ShowRoutePlanList();
    }

    private async Task DeleteRoutePlanAsync(PlannedRoute route)
    {
        var succeeded = await _api.DeleteRoutePlanAsync(route.Id);
        if (!succeeded)
        {
            ShowRoutePlanError(_api.LastError ?? Strings.Get("MapPage_RutenKunneIkkeGemmes"));
            return;
        }

        // If the deleted route is the one shown on the map, the map is cleared by sending an empty
        // list.
        if (_shownRoutePlanId == route.Id)
        {
            _shownRoutePlanId = null;
            await ShowRoutePlanOnMapAsync([]);
        }

        await LoadRoutePlansAsync();
    }

    /// <summary>
    /// Viser den planlagte rute på kortet (fjerner den, når der ikke er nogen).
    /// </summary>
    private async Task ShowRoutePlanOnMapAsync(List<RouteWaypoint> waypoints)
    {
        // The waypoints are serialized with `AisJsonOptions` and inserted into the script as a
        // literal. An empty list removes the route.
        var json = JsonSerializer.Serialize(waypoints, AisJsonOptions);

        try
        {
            await Browser.EvaluateJavaScriptAsync(
                $"window.SeltabexMap && window.SeltabexMap.showRoutePlan({json});");
        }
        catch
        {
            // Kortet er utilgængeligt.
        }

        UpdateRouteActionBar();
        if (_routePlanEditing)
        {
            return;  // under redigeringen tjekkes ruten fra RefreshRoutePlanSummaryAsync
        }
        // A route with fewer than two points cannot be checked. The pending check is cancelled and
        // `_sidstTjekketRute` is reset so the next route is checked anew.
        if (waypoints.Count >= 2)
        {
            PlanlaegRuteTjek(waypoints);
        }
        else
        {
            _ruteTjekCts?.Cancel();
            _sidstTjekketRute = "";
            RouteWarningBar.IsVisible = false;
        }
    }

    private void ShowRoutePlanError(string message)
    {
        RoutePlanStatusLabel.Text = message;
        RoutePlanStatusLabel.IsVisible = true;
    }

    // ---- Man overboard ----
    // Knappen skal holdes i hele ManOverboardHold, før alarmen udløses.

    private void OnManOverboardHoldStarted(object? sender, EventArgs e)
    {
        // The start time drives the fill and the countdown, and a tick does nothing while it is
        // null.
        _mobHoldStartedUtc = DateTime.UtcNow;
        // The timer is created once and reused. Stopping and then starting it again restarts the
        // ticks on each new press.
        _mobHoldTimer ??= CreateHoldTimer();
        _mobHoldTimer.Stop();
        _mobHoldTimer.Start();
        RenderHold();
    }

    private void OnManOverboardHoldEnded(object? sender, EventArgs e) => ResetHold();

    private IDispatcherTimer CreateHoldTimer()
    {
        var timer = Dispatcher.CreateTimer();
        timer.Interval = ManOverboardTick;
        timer.Tick += (_, _) => RenderHold();
        return timer;
    }

    /// <summary>
    /// Tegner holdet: fyldet følger tiden (clampet til knappens højde), tallet
    /// tæller sekunderne ned.
    /// </summary>
    private void RenderHold()
    {
        if (_mobHoldStartedUtc is not { } startedUtc)
        {
            return;
        }

        var elapsed = DateTime.UtcNow - startedUtc;
        // The fill and the countdown are computed from elapsed time. For example, with a 3 s hold
        // and 1.2 s elapsed, the fraction is 0.4 and remaining is ceil(1.8) = 2.
        var fraction = Math.Clamp(elapsed / ManOverboardHold, 0, 1);
        ManOverboardFill.HeightRequest = ManOverboardButton.HeightRequest * fraction;

        var remaining = (int)Math.Ceiling((ManOverboardHold - elapsed).TotalSeconds);
        ManOverboardCountdown.IsVisible = remaining > 0;
        // The label never shows 0. The countdown is simply hidden once remaining reaches zero.
        ManOverboardCountdownLabel.Text = Math.Max(1, remaining).ToString();

        if (fraction < 1)
        {
            return;
        }

        // Fuldt holdt: nulstil og meld mand over bord.
        ResetHold();
        var position = _store.Position;
        // With no known position, null coordinates are sent and the alarm is still declared.
        MeldMandOverBord(position?.LatitudeDegrees, position?.LongitudeDegrees);
    }

    private async void MeldMandOverBord(double? lat, double? lon)
    {
        // Declared with the source "kortet". On failure, the API's error text is shown, or a
        // generic one if there is none.
        if (!await _api.DeclareManOverboardAsync(lat, lon, source: "kortet"))
        {
            ShowActionStatusText(_api.LastError ?? Strings.Get("MapPage_MandOverBordFejlede"));
        }
    }

    /// <summary>
    /// Called on release, which is what cancels a hold that has not been completed.
    /// </summary>
    private void ResetHold()
    {
        _mobHoldTimer?.Stop();
        _mobHoldStartedUtc = null;
        ManOverboardFill.HeightRequest = 0;
        ManOverboardCountdown.IsVisible = false;
    }

    private void AttachManOverboardHold()
    {
    }

    // ---- Laylines, nattilstand og kortlag ----

    private bool HarPositionTilAnkervagt => _store.Position is not null;

    /// <summary>
    /// An explicit preference always wins. Without one, laylines default to on only when the boat
    /// type is "sail".
    /// </summary>
    private bool LaylinesOn =>
        Preferences.Default.ContainsKey(LaylinesPref)
            ? Preferences.Default.Get(LaylinesPref, false)
            : _store.BoatSettings?.BoatType == "sail";

    private int TackAngle => Preferences.Default.Get(TackAnglePref, 45);

    private void UpdateLaylinesAvailability()
    {
        // Records when a true wind direction was last seen. Nothing is recorded while wind is
        // unknown.
        if (_store.Wind?.TrueDirectionDegrees is not null)
        {
            _vindSet = DateTime.UtcNow;
        }
    }

    private async Task PushNightModeAsync()
    {
        if (_loadedBaseUrl is null || _natVist == NightMode.IsOn)
        {
            return;
        }

        var on = NightMode.IsOn;
        try
        {
            // The comma expression returns 'ok' only when `setNightMode` exists. Otherwise
            // `_natVist` stays unchanged and the next push retries.
            var svar = await Browser.EvaluateJavaScriptAsync(
                $"(window.SeltabexMap && window.SeltabexMap.setNightMode) ? (window.SeltabexMap.setNightMode({(on ? "true" : "false")}, {(NightMode.MapShouldTint ? "true" : "false")}), 'ok') : ''");
            if (svar?.Contains("ok") ?? false)
            {
                _natVist = on;
            }
        }
        catch
        {
            // Kortet er utilgængeligt.
        }
    }

    private bool LightAnimationOn => Preferences.Default.Get(LightAnimationPref, true);

    private async Task PushLightAnimationAsync()
    {
        if (_loadedBaseUrl is null || _fyrVist == LightAnimationOn)
        {
            return;
        }

        var on = LightAnimationOn;
        try
        {
            // This uses the same confirmation pattern as night mode, so `_fyrVist` changes only
            // once the page has applied the setting.
            var svar = await Browser.EvaluateJavaScriptAsync(
                "(window.SeltabexMap && window.SeltabexMap.setLightAnimation) ? (window.SeltabexMap.setLightAnimation(" + (on ? "true" : "false") + "), 'ok') : ''");
            if (svar?.Contains("ok") ?? false)
            {
                _fyrVist = on;
            }
        }
        catch
        {
            // Kortet er utilgængeligt.
        }
    }

    private Task SetLightAnimationAsync(bool on)
    {
        // The preference is stored first, because the push compares `_fyrVist` against the stored
        // value.
        Preferences.Default.Set(LightAnimationPref, on);
        return PushLightAnimationAsync();
    }

    private bool AllDetailsOn => Preferences.Default.Get(AllDetailsPref, false);

    private async Task PushAllDetailsAsync()
    {
        if (_loadedBaseUrl is null || _detaljerVist == AllDetailsOn)
        {
            return;
        }

        var on = AllDetailsOn;
        try
        {
            // `_detaljerVist` is updated only when the page confirms with 'ok'.
            var svar = await Browser.EvaluateJavaScriptAsync(
                "(window.SeltabexMap && window.SeltabexMap.setDetailLevel) ? (window.SeltabexMap.setDetailLevel(" + (on ? "true" : "false") + "), 'ok') : ''");
            if (svar?.Contains("ok") ?? false)
            {
                _detaljerVist = on;
            }
        }
        catch
        {
            // Kortet er utilgængeligt.
        }
    }

    private Task SetAllDetailsAsync(bool on)
    {
        Preferences.Default.Set(AllDetailsPref, on);
        return PushAllDetailsAsync();
    }

    private Task ForklarManglendeVindAsync()
    {
        ShowActionStatusText(Strings.Get("MapPage_LaylinesKraeverVind"));
        return Task.CompletedTask;
    }

    private async Task SetLaylinesAsync(bool on)
    {
        // The preference, the shown flag and the toggle visual are all updated before the push, so
        // the UI reflects the choice even when the map is unavailable.
        Preferences.Default.Set(LaylinesPref, on);
        _laylinesVist = on;
        SetToggleActive(LaylinesToggleBorder, LaylinesToggleIcon, on);
        ShowActionStatus(on ? "MapPage_StatusLaylinesTil" : "MapPage_StatusLaylinesFra");
        await PushLaylinesAsync();
    }

    private async Task SetTackAngleAsync(int vinkel)
    {
        Preferences.Default.Set(TackAnglePref, vinkel);
        await PushLaylinesAsync();
    }

    /// <summary>
    /// Sender laylines til kortet: vindretning, slagvinkel og — hvis kendt —
    /// næste waypoint eller plotterens destination. "null" slukker dem.
    /// </summary>
    private async Task PushLaylinesAsync()
    {
        if (_loadedBaseUrl is null)
        {
            return;
        }

        // The script receives "null", which turns laylines off, whenever they are disabled or the
        // true wind direction is unknown.
        var json = "null";
        if (LaylinesOn && _store.Wind?.TrueDirectionDegrees is { } vindRetning)
        {
            double[]? maal = null;
            var navigation = _store.Navigation;
            // The next waypoint of active navigation is used unless it has been reached. Otherwise
            // the plotter destination is used, but only when both its coordinates are known.
            if (navigation is not null && !navigation.Arrived)
            {
                // Targets are sent as [longitude, latitude].
                maal = [navigation.NextWaypointLongitude, navigation.NextWaypointLatitude];
            }
            else if (_store.BusData?.PlotterNavigation is { DestinationLatitude: { } lat, DestinationLongitude: { } lon })
            {
                maal = [lon, lat];
            }

            json = JsonSerializer.Serialize(
                new { windDirection = vindRetning, tackAngle = TackAngle, length = 150, target = maal },
                AisJsonOptions);
        }

        try
        {
            await Browser.EvaluateJavaScriptAsync(
                "window.SeltabexMap && window.SeltabexMap.setLaylines && window.SeltabexMap.setLaylines(" + json + ");");
        }
        catch
        {
            // Kortet er utilgængeligt.
        }
    }

    // ---- Ankervagt ----

    private void OnAnchorToggleTapped(object? sender, TappedEventArgs e)
    {
        var ankret = _store.AlarmSettings?.Mode == BoatMode.Anchored;
        var harPosition = HarPositionTilAnkervagt;
        // Two options are shown, each marked by the current anchored state. Without a position,
        // the "on" option explains the missing position instead of switching the watch on.
        ShowIconMenu(AnchorToggleBorder,
        [
            new IconMenuOption("⚓", Strings.Get("MapPage_MenuAnkervagtTil"), ankret,
                harPosition ? () => SetAnchorWatchAsync(true) : new Func<Task>(ForklarManglendePositionAsync),
                !harPosition),
            new IconMenuOption("🚫", Strings.Get("MapPage_MenuAnkervagtFra"), !ankret,
                () => SetAnchorWatchAsync(false), false),
        ]);
    }

    private Task ForklarManglendePositionAsync()
    {
        ShowActionStatusText(Strings.Get("MapPage_AnkervagtKraeverPosition"));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Slår ankervagten til eller fra. Til: geofencen centreres på skibets
    /// position. Ændringen vises lokalt med det samme og sendes derefter til serveren.
    /// </summary>
    private async Task SetAnchorWatchAsync(bool slaaTil)
    {
        var settings = _store.AlarmSettings;
        if (settings is null)
        {
            return;
        }

        if (slaaTil && !HarPositionTilAnkervagt)
        {
            ShowActionStatusText(Strings.Get("MapPage_AnkervagtKraeverPosition"));
            return;
        }

        // When the watch is already in the requested mode, only the status is shown and nothing is
        // sent.
        if ((settings.Mode == BoatMode.Anchored) == slaaTil)
        {
            ShowActionStatus(slaaTil ? "MapPage_StatusAnkerTil" : "MapPage_StatusAnkerFra");
            return;
        }

        // Turning the watch off sets `Mode` to `default(BoatMode)`. Turning it on centers and
        // enables the geofence at the current position.
        settings.Mode = slaaTil ? BoatMode.Anchored : default;
        if (slaaTil && _store.Position is { } position)
        {
            settings.Geofence.Enabled = true;
            settings.Geofence.CenterLatitude = position.LatitudeDegrees;
            settings.Geofence.CenterLongitude = position.LongitudeDegrees;
        }

        // The change is applied locally and drawn first, so the map reacts before the server
        // replies.
        _store.ApplyLocalAlarmSettings(settings);
        await PushSafetyMarkersAsync();
        ShowActionStatus(slaaTil ? "MapPage_StatusAnkerTil" : "MapPage_StatusAnkerFra");

        var gemt = await _api.SetAlarmSettingsAsync(settings);
        // If the server returns null, the local change is left as it is.
        if (gemt is null)
        {
            return;
        }

        // The server's reply is applied on top of the local change, so its values take precedence.
        _store.ApplyLocalAlarmSettings(gemt);
        await PushSafetyMarkersAsync();
    }

    // ---- Position ----

    private Task PushPositionAsync()
    {
        if (_loadedBaseUrl is null || _store.Position is not { } position)
        {
            return Task.CompletedTask;
        }

        // The heading falls back from heading, to course over ground, to 0.
        var heading = _store.Course?.HeadingDegrees ?? _store.Course?.CourseOverGroundDegrees ?? 0;
        // Invariant culture keeps '.' as the decimal separator. A Danish-style "55,67" would
        // otherwise split into two script arguments.
        var lat = position.LatitudeDegrees.ToString(CultureInfo.InvariantCulture);
        var lon = position.LongitudeDegrees.ToString(CultureInfo.InvariantCulture);
        var kurs = heading.ToString(CultureInfo.InvariantCulture);
        // Unknown speed and course are sent as the JavaScript literal null rather than 0.
        var fart = _store.Speed?.SpeedOverGroundKnots?.ToString(CultureInfo.InvariantCulture) ?? "null";
        var cog = _store.Course?.CourseOverGroundDegrees?.ToString(CultureInfo.InvariantCulture) ?? "null";
        var sejlet = _sailing.HasBeenSailing() ? "true" : "false";

        return Browser.EvaluateJavaScriptAsync(
            $"window.SeltabexMap && window.SeltabexMap.updatePosition({lat}, {lon}, {kurs}, {fart}, {cog}, {sejlet});");
    }
}
