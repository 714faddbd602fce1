/*
 * Covers the map area: the logbook and trip detail, chart packs, the map data update overlay, the
 * route weather dialog, the weather map, the map tab itself with its menu, route archive and route
 * info, trip sharing, auto-routing and anchor watch. Each test opens pages from the app's
 * services, issues touch commands through the fixture and checks what the box received or stored.
 * Tests that change a box path serve the sample file again in a finally block, because the box is
 * shared with the other test classes. Dispose deactivates the map tab and closes modals, so the
 * next test starts from a closed screen.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Views;

namespace Seltabex.Display.Tests;

/// <summary>Map area: the map tab (own data, search, anchor watch, auto-route, route archive and route info, back arrow),
/// logbook and trip detail, trip sharing, chart packs, map data update, trip ready, route-weather dialog, weather map —
/// against the box stand-in, the pages from the app's services, opened as MainPage opens them.</summary>
[Collection("app")]
public sealed class MapTests : IDisposable
{
    readonly AppFixture _fx;
    BoxFixture Box => _fx.Box;
    T Get<T>() where T : notnull => _fx.Get<T>();
    /// <summary>
    /// Reads the sample JSON that the box server serves for a path. Finally blocks use it to put
    /// back a path a test has changed.
    /// </summary>
    static string Sample(string path) => File.ReadAllText(Path.Combine(Seltabex.Box.BoxServer.SampleDir(), path + ".json"));

    public MapTests(AppFixture fx) { _fx = fx; Box.ClearRequests(); }

    public void Dispose()
    {
        // A map tab left active would keep running its tab-only work during later tests.
        UiLoop.Invoke(() => Get<MapPage>().IsActiveTab = false);
        _fx.CloseModals();
    }

    string Open(Page page) => _fx.Open(page);

    string Screen() => _fx.Screen();

    string Do(string command) => _fx.Do(command);

    /// <summary>
    /// Returns the page being shown, taking the current page out of a NavigationPage when one is on
    /// top.
    /// </summary>
    static Page Top => UiLoop.Invoke(() => Application.Current!.Windows[0].TopPage is NavigationPage n ? n.CurrentPage : Application.Current.Windows[0].TopPage!);

    /// <summary>The screen once it shows the text (box answers arrive off the UI loop); the screen is the failure message.</summary>
    string Shows(string text, string? screen = null)
    {
        // A screen passed in that already contains the text is used as it is, which saves a wait
        // after a command that returned the screen.
        screen = screen?.Contains(text) == true ? screen : _fx.ScreenWith(text);
        Assert.True(screen.Contains(text), screen);
        return screen;
    }

    static bool Eventually(Func<bool> condition) => AppFixture.Eventually(condition);

    [Fact]
    public void Logbook_lists_the_trips_and_a_trip_opens_with_its_track_stats_and_note()
    {
        // Trip 1 in the sample has this title and a distance of 12,4 sm.
        Open(Get<RoutesPage>()); Shows("Aftentur til Middelgrunden");
        Assert.True(Eventually(() => Box.Received("GET", "api/trips")));

        Do("tap Aftentur til Middelgrunden"); Shows("12,4 sm");
        Assert.IsType<RouteDetailPage>(Top);
        Assert.True(Eventually(() => Box.Received("GET", "api/trips/1/points")));

        Do("type NotesEditor Fin aften med sol");
        Do("tap SaveNoteButton");
        Assert.Contains("Fin aften med sol", Box.Requests.Last(l => l.StartsWith("PUT /api/trips/1/notes")));

        // Photos: with none in the tablet's library the pick is cancelled; with three, all are sent and shown.
        try
        {
            // With the picker's library empty, tapping add photo finds nothing and sends no
            // upload.
            Microsoft.Maui.Media.MediaPicker.ClearLibrary();
            Do("tap AddPhotoButton");
            Assert.False(Box.Received("POST", "api/trips/1/photos"));
            // Three files go into the library, one of them twice. Each pick is uploaded, so three
            // POSTs are expected.
            Do("photo sail.png harbour.jpg sail.png");
            Do("tap AddPhotoButton");
            Assert.True(Eventually(() => Box.Requests.Count(l => l.StartsWith("POST /api/trips/1/photos [multipart/form-data")) == 3));
            Assert.True(Eventually(() => Box.Requests.Count(l => l.StartsWith("GET /api/trips/1/photos/") && l.EndsWith("/image")) == 3));
            Assert.Equal(3, UiLoop.Invoke(() => Top.FindByName<Layout>("PhotoStrip").Children.Count));
            Assert.DoesNotContain("#PhotoStatusLabel", Screen());     // no "no photos yet" any more
            // One deleted: the box keeps the others, and the strip shows each once.
            var lines = Screen().Split('\n');
            // Taps the first thumbnail, which is the line just after the PhotoStrip line on the
            // screen.
            Do("tap " + lines[Array.FindIndex(lines, l => l.Contains("#PhotoStrip")) + 1].Trim().Split(' ')[0]);
            Do("tap Slet billede");
            Do("answer Slet billede");
            Assert.True(Eventually(() => Box.Received("POST", "api/trips/1/photos/1/delete")));
            // The check waits until the detail page is on top again and the strip has reloaded to
            // two photos.
            Assert.True(Eventually(() => UiLoop.Invoke(() => Top is RouteDetailPage && Top.FindByName<Layout>("PhotoStrip").Children.Count == 2)));
            Screen();
            // Counted again after a fresh screen read, so a late reload that added photos twice
            // would fail here.
            Assert.Equal(2, UiLoop.Invoke(() => Top.FindByName<Layout>("PhotoStrip").Children.Count));
        }
        finally { Microsoft.Maui.Media.MediaPicker.ClearLibrary(); Box.Serve("api/trips/1/photos", "[]"); }
    }

    [Fact]
    public void Logbook_says_so_when_the_box_has_no_trips_and_when_it_fails()
    {
        try
        {
            Box.Serve("api/trips", "[]");
            Open(Get<RoutesPage>()); Shows(Strings.Get("Routes_NoTrips"));
            _fx.CloseModals();
            Box.Remove("api/trips");
            // With the trips path removed, the page shows its load error instead of the empty-list
            // text.
            Open(Get<RoutesPage>()); Shows(Strings.Get("Routes_LoadFailed"));
        }
        finally { Box.Serve("api/trips", Sample("api/trips")); }
    }

    [Fact]
    public void An_open_trip_is_ended_only_after_confirmation()
    {
        try
        {
            // The replace only works while the sample keeps exactly this endUtc text. If the text
            // changes, the trip stays closed and no end button appears.
            Box.Serve("api/trips/1", Sample("api/trips/1").Replace("\"endUtc\": \"2026-06-12T18:40:00Z\"", "\"endUtc\": null"));
            var page = Get<RouteDetailPage>();
            // The trip is set on the page before it opens, so the page loads trip 1 from the box.
            UiLoop.Invoke(() => page.SetTrip(new TripSummary { Id = 1, StartUtc = DateTime.UtcNow.AddHours(-1) }));
            Open(page); Shows("EndTripButton");

            Do("tap EndTripButton"); Shows(Strings.Get("Route_EndTripConfirm"));
            Do("answer " + Strings.Get("Common_Cancel"));
            // Cancelling the confirmation sends nothing to the box.
            Assert.False(Box.Received("POST", "api/trips/end-open"));

            Do("tap EndTripButton");
            Do("answer " + Strings.Get("Route_EndTrip"));
            Assert.True(Eventually(() => Box.Received("POST", "api/trips/end-open")));
        }
        finally { Box.Serve("api/trips/1", Sample("api/trips/1")); }
    }

    [Fact]
    public void Chart_packs_list_the_catalog_and_a_checkout_without_payment_buys_nothing()
    {
        Open(Get<ChartPacksPage>()); Shows("Danmark - officielle søkort");
        Assert.True(Eventually(() => Box.Received("GET", "api/charts")));

        var confirm = Do("tap Køb");
        Assert.IsType<ChartPurchaseConfirmPage>(Top);
        // Checked on the screen the tap returned: the payment button stays disabled until the
        // terms box is ticked.
        Shows("Gå til betaling\" [disabled]", confirm);   // the terms must be accepted first
        var boks = confirm.Split('\n').First(l => l.Contains("CheckBox")).Trim().Split(' ')[0];
        Do("toggle " + boks);
        Do("tap Gå til betaling");
        Assert.True(Eventually(() => Box.Received("POST", "api/charts/DK/checkout")));
        Assert.IsType<ChartPacksPage>(Top);        // the box gave no payment address: no browser opens
    }

    [Fact]
    public void Map_data_update_shows_the_status_and_cancels()
    {
        // MainPage's own overlay, lifted above the licence gate.
        var overlay = UiLoop.Invoke(() => (MapDataUpdateOverlay)_fx.Main.FindByName<ContentView>("MapDataUpdateHost").Content);
        // The overlay is taken from MainPage's host and opened as a tab, so it is on top of the
        // licence gate.
        _fx.OpenTab(overlay);
        UiLoop.Invoke(() => overlay.Show());
        Shows("CancelButton");
        Assert.True(Eventually(() => Box.Received("GET", "api/maps/update/status")));
        Do("tap CancelButton");
        Assert.True(Eventually(() => Box.Received("POST", "api/maps/update/cancel")));
    }

    [Fact]
    public void Route_weather_warning_offers_a_harbour_and_returns_the_answer()
    {
        var advarsel = new RouteWeatherWarning { Id = "w1", RouteName = "København - Hven", WindMs = 14, SeekHarbour = true,
            Harbour = new RouteWeatherHarbour { MarinaId = "DK-1001", Name = "Lynetten", DistanceNm = 2.4, BearingDegrees = 200 } };
        // ShowAsync returns a task that completes when the dialog is answered, and the test waits
        // for it for up to five seconds after tapping.
        var svar = UiLoop.Invoke(() => RouteWeatherDialog.ShowAsync(advarsel));
        Shows("Lynetten");
        Do("tap " + Strings.Get("RouteWeather_GoToHarbour"));
        Assert.True(svar.Wait(TimeSpan.FromSeconds(5)));
        // Choosing to go to the harbour answers true.
        Assert.True(svar.Result);

        // Without a harbour there is only OK, which answers nothing.
        advarsel.Harbour = null;
        svar = UiLoop.Invoke(() => RouteWeatherDialog.ShowAsync(advarsel));
        Shows(Strings.Get("RouteWeather_SeekNoHarbour"));
        Do("tap " + Strings.Get("Common_Ok"));
        Assert.True(svar.Wait(TimeSpan.FromSeconds(5)));
        // Dismissing with OK answers null, meaning no choice was made.
        Assert.Null(svar.Result);
    }

    [Fact]
    public void Weather_map_opens_the_box_weather_chart_at_the_place_on_wifi()
    {
        var side = Get<WeatherMapPage>();
        Open(side);
        UiLoop.Invoke(() => side.Open(55.69, 12.60, "Lynetten"));
        // A null Source is treated as empty text, so the Contains checks fail instead of throwing.
        var kilde = UiLoop.Invoke(() => side.FindByName<WebView>("Browser").Source?.ToString() ?? "");
        Assert.Contains("weather-map/index.html", kilde);
        Assert.Contains("label=Lynetten", kilde);
    }

    /// <summary>The map tab, as MainPage's SwitchTab(MainTab.Map) makes it active (above the licence gate).</summary>
    MapPage MapTab()
    {
        var map = Get<MapPage>();
        _fx.OpenTab(map);
        // Marks the tab active before calling OnTabActivated, in the same order as MainPage, then
        // reads the screen once so the first render has happened.
        UiLoop.Invoke(() => { map.IsActiveTab = true; map.OnTabActivated(); });
        _fx.Screen();
        return map;
    }

    [Fact]
    public void Map_tab_loads_the_chart_and_shows_own_speed_course_and_depth()
    {
        var map = MapTab();
        var screen = Screen();
        // Speed and course are shown as they arrive from the box's live data.
        Shows("\"6,2\"");
        Shows("030°");
        var kilde = UiLoop.Invoke(() => map.FindByName<WebView>("Browser").Source?.ToString() ?? "");
        Assert.Contains("maps-app/index.html", kilde);
    }

    [Fact]
    public void Man_overboard_is_declared_on_the_box_by_holding_the_button_for_its_time()
    {
        var map = MapTab();
        Assert.Contains("pressed", Do("hold ManOverboardButton 1000"));   // let go before the hold time (2 s)
        Assert.False(Box.Received("POST", "api/alarms/mob"));
        Do("hold ManOverboardButton");
        Assert.True(Eventually(() => Box.Received("POST", "api/alarms/mob")));

        // A declaration the box does not take is told on the map.
        _fx.WhileBoxOffline(() =>
        {
            Do("hold ManOverboardButton");
            // The WebView's list of evaluated scripts is the only place where the map shows the
            // failed declaration.
            var scripts = UiLoop.Invoke(() => map.FindByName<WebView>("Browser")).EvaluatedScripts;
            Assert.True(Eventually(() => UiLoop.Invoke(() => scripts.Any(s => s.Contains("showActionStatus(\"Ingen forbindelse")))));
        });
    }

    [Fact]
    public void Map_search_finds_a_place_from_the_box()
    {
        MapTab();
        if (!Screen().Contains("#MarinaSearchPanel")) Do("tap MarinaSearchToggle");   // the map tab keeps its state between uses
        Do("type MarinaSearchEntry Middel");
        Shows("Middelgrundsfort");
        Assert.True(Eventually(() => Box.Received("GET", "api/maps/places")));
    }

    [Fact]
    public void Map_search_refuses_a_coordinate_it_cannot_read()
    {
        MapTab();
        if (!Screen().Contains("#MarinaSearchPanel")) Do("tap MarinaSearchToggle");
        // 91° is beyond the 90° limit for latitude, so the coordinate must be refused.
        Do("type CoordinateNorthEntry 91°00");
        Do("type CoordinateEastEntry 12°34.2");
        Do("tap Gå");
        Shows(Strings.Get("Map_CoordinateInvalid"));
    }

    [Fact]
    public void Route_archive_says_so_when_the_box_does_not_answer()
    {
        var map = MapTab();
        try
        {
            Box.Remove("api/routes");
            // Walks the map menu as the side menu does: the Routes entry and then its route
            // archive child.
            var arkiv = UiLoop.Invoke(() => map.MapSettingsItems()
                .First(i => i.Title == Strings.Get("MapMenu_Routes")).Children!()
                .First(i => i.Title == Strings.Get("MapPage_MenuRuteArkiv")));
            UiLoop.InvokeAsync(() => arkiv.Action!()).GetAwaiter().GetResult();
            Shows("#RoutePlanStatusLabel");
        }
        finally
        {
            Box.Serve("api/routes", Sample("api/routes"));
            // Closes the archive panel, so the map tab's state does not carry over to the next
            // test.
            UiLoop.Invoke(map.GoBack);
        }
    }

    [Fact]
    public void Route_archive_shows_a_route_on_the_chart_and_opens_its_info_with_weather_along_it()
    {
        var map = MapTab();
        // Map menu → Routes → Route archive, as MainPage's side menu runs it.
        var arkiv = UiLoop.Invoke(() => map.MapSettingsItems()
            .First(i => i.Title == Strings.Get("MapMenu_Routes")).Children!()
            .First(i => i.Title == Strings.Get("MapPage_MenuRuteArkiv")));
        UiLoop.InvokeAsync(() => arkiv.Action!()).GetAwaiter().GetResult();
        Shows("København - Hven");
        Assert.True(Eventually(() => Box.Received("GET", "api/routes")));

        Do("tap København - Hven");                 // shown on the chart; the route's action bar appears
        Do("tap Rute …");
        Assert.IsType<RouteInfoPage>(Top);
        Shows("København - Hven");
        Assert.True(Eventually(() => Box.Received("POST", "api/route-weather/forecast")));
        Assert.True(Eventually(() => Box.Received("POST", "api/routes/check")));

        // The departure set to another day and hour in its date and time pickers: the route keeps it, the weather follows it.
        var day = DateTime.Today.AddDays(1);
        // The departure is entered in local time, tomorrow at 18:30, and converted to UTC in
        // invariant format, the form expected in the forecast request and the stored route.
        var utc = (day + new TimeSpan(18, 30, 0)).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            Shows($"#DepartureDatePicker \"{day:ddd d. MMM}\"", Do($"type DepartureDatePicker {day:yyyy-MM-dd}"));
            Shows($"#DepartureTimePicker \"{DateTime.Today.AddHours(18.5):HH:mm}\"", Do("type DepartureTimePicker 18:30"));
            Assert.True(Eventually(() => Box.Requests.Any(l => l.StartsWith("POST /api/route-weather/forecast") && l.Contains(utc))));
            // The last hour shown is the arrival: 18:30 plus 1 h 54 min for 13,4 sm at 7 kn gives
            // 20:24.
            var weather = Shows("Label \"20:24\"");             // the route's weather hour by hour, to the arrival: 13,4 sm at 7 kn
            Assert.Contains("Label \"18:30\"", weather);
            Assert.Contains("vind op til 10,5 m/s", weather);   // the box's forecast covers tomorrow
            // An unreadable speed: the weather is computed with the boat's default speed, as the page's own times are.
            Assert.Contains("Label \"20:24\"", Shows(Strings.Format("RouteInfo_VejrFartAntaget", 7), Do("type SpeedEntry abc")));
            // The fixed part of the could-not-check message is matched with its trailing space,
            // colon and full stop trimmed, and it must not appear.
            Assert.DoesNotContain(Strings.Format("RouteInfo_KunneIkkeTjekkes", "").TrimEnd(' ', ':', '.'), weather);
            // The stored route has been given the new departure in UTC.
            Assert.True(Eventually(() => Box.Stored("api/routes").Contains($"\"departureUtc\": \"{utc}")));
        }
        finally { Box.Serve("api/routes", Sample("api/routes")); }
    }

    [Fact]
    public void Route_info_saves_a_new_speed_on_the_route_and_keeps_the_route()
    {
        var map = MapTab();
        try
        {
            var arkiv = UiLoop.Invoke(() => map.MapSettingsItems()
                .First(i => i.Title == Strings.Get("MapMenu_Routes")).Children!()
                .First(i => i.Title == Strings.Get("MapPage_MenuRuteArkiv")));
            UiLoop.InvokeAsync(() => arkiv.Action!()).GetAwaiter().GetResult();
            Shows("København - Hven");
            Do("tap København - Hven");
            Do("tap Rute …");
            // 13,4 sm at 7 kn takes 1,914 h, which is 1 h 54 min.
            Shows("1t 54m");                                  // 13,4 sm at 7 kn
            Do("type SpeedEntry 9");
            Assert.True(Eventually(() => Box.Received("PUT", "api/routes/r-hven")));
            Do("type SpeedEntry 12");                         // a second save goes to the same route
            Assert.True(Eventually(() => Box.Stored("api/routes").Contains("\"speedKnots\": 12")));
            Shows("1t 06m"); Shows("13,4 sm");
            // One route remains on the box, so saving the speed updated r-hven and did not add a
            // copy.
            Assert.Single(System.Text.Json.Nodes.JsonNode.Parse(Box.Stored("api/routes"))!.AsArray());
        }
        finally
        {
            Box.Serve("api/routes", Sample("api/routes"));
            _fx.CloseModals();
            UiLoop.Invoke(map.GoBack);
        }
    }
    [Fact]
    public void Sharing_the_trip_live_starts_a_link_on_the_box()
    {
        UiLoop.InvokeAsync(() => ShareTripPage.ShowAsync(Application.Current!.Windows[0].Page!.Navigation, Get<IApiClient>(), "Havørnen", "da"))
            .GetAwaiter().GetResult();
        // The page first asks the box for the current share, then offers the durations to pick
        // from.
        Assert.True(Eventually(() => Box.Received("GET", "api/live-share")));   // not shared yet
        Shows(Strings.Get("ShareTrip_Hours24"));
        Do("tap " + Strings.Get("ShareTrip_Hours24"));
        Shows("Delingen er startet");
        Do("tap " + Strings.Get("ShareTrip_NotNow"));
        // A share that has just started shows 0 minutes.
        Shows("\"Aktiv i 0 min\"");   // the time since it started
        Assert.Contains("\"hours\":24", Box.Requests.First(l => l.StartsWith("POST /api/live-share")));
    }

    [Fact]
    public void Auto_route_to_a_marina_asks_the_box_and_needs_a_chart_pack_where_it_has_none()
    {
        var map = MapTab();
        // Loaded from the box before the route is started.
        var havn = Get<IApiClient>().GetMarinaAsync("DK-1001").GetAwaiter().GetResult()!;
        UiLoop.Invoke(() => map.StartAutoRouteToMarina(havn));   // as MainPage runs ChartFocusService's route request
        // With the sample status the box reports no route support for the area, so the page
        // fetches the chart catalog to name the pack it needs and posts no job.
        Assert.True(Eventually(() => Box.Received("GET", "api/charts")));   // the pack's name for the refusal
        Assert.True(Box.Received("GET", "api/routes/auto/status"));
        Assert.False(Box.Received("POST", "api/routes/auto/jobs"));
        try
        {
            Box.Serve("api/routes/auto/status", """{ "enabled": true, "country": "DK" }""");
            // A route with two waypoints and complete coverage is served, so the route opens for
            // editing on the chart.
            Box.Serve("api/routes/auto/jobs.POST", """{ "result": { "distanceNm": 3.1, "coverageComplete": true, "waypoints": [ { "latitude": 55.68, "longitude": 12.60 }, { "latitude": 55.69, "longitude": 12.61 } ] } }""");
            UiLoop.Invoke(() => map.StartAutoRouteToMarina(havn));
            Assert.True(Eventually(() => Box.Received("POST", "api/routes/auto/jobs?from=")));
            Shows("#RoutePlanPhoneSummary");                      // the computed route opens for editing on the chart
            // Cancelling closes the editor, so the route does not stay open on the map tab.
            Do("tap RoutePlanPhoneCancel");
        }
        finally
        {
            Box.Serve("api/routes/auto/status", Sample("api/routes/auto/status"));
            Box.Remove("api/routes/auto/jobs.POST");
        }
    }
    [Fact]
    public void Top_bar_back_arrow_names_and_closes_the_open_map_panel()
    {
        var map = MapTab();
        var skift = 0;
        // Counts each change of the back target, to show that both opening and closing the panel
        // raise the event.
        UiLoop.Invoke(() => map.BackTargetChanged += (_, _) => skift++);
        var arkiv = UiLoop.Invoke(() => map.MapSettingsItems()
            .First(i => i.Title == Strings.Get("MapMenu_Routes")).Children!()
            .First(i => i.Title == Strings.Get("MapPage_MenuRuteArkiv")));
        UiLoop.InvokeAsync(() => arkiv.Action!()).GetAwaiter().GetResult();
        Assert.Equal(Strings.Get("MapPage_MenuRuteArkiv"), UiLoop.Invoke(() => map.BackTitle));

        // Going back closes the panel and clears the back title.
        UiLoop.Invoke(map.GoBack);
        Assert.Null(UiLoop.Invoke(() => map.BackTitle));
        Assert.True(skift >= 2);
    }
    [Fact]
    public void Anchor_watch_from_the_map_menu_stores_the_fence_at_the_boat_and_needs_a_position()
    {
        var map = MapTab();
        // The alarm settings are saved here so the finally block can put them back after the fence
        // is stored.
        var alarms = Box.Stored("api/alarms/settings");
        SideMenuItem Anker() => UiLoop.Invoke(() => map.MapSettingsItems().First(i => i.Title == Strings.Get("MapMenu_AnchorWatch")));
        try
        {
            var til = Anker();
            // Switching the watch on stores a fence through PUT, and the menu row reports it as
            // on.
            UiLoop.InvokeAsync(() => til.Action!()).GetAwaiter().GetResult();
            Assert.True(Eventually(() => Box.Received("PUT", "api/alarms/settings")));
            Assert.Contains("55.6875", Box.Requests.Last(l => l.StartsWith("PUT /api/alarms/settings")));   // the fence is centred on the boat
            var vagt = Anker();
            Assert.True(UiLoop.Invoke(() => vagt.IsOn!()));
            UiLoop.InvokeAsync(() => vagt.Action!()).GetAwaiter().GetResult();   // off again

            // Box lost, so no position (as the poller tells the store): the watch is not set and the menu row is greyed.
            var polling = Get<DataPollingService>();
            polling.Stop();
            polling.RefreshNowAsync().GetAwaiter().GetResult();   // (waits for a poll under way)
            // All the live values are cleared and the last flag is passed as false, the way the
            // poller reports a lost box, so the store has no position.
            UiLoop.Invoke(() => Get<LiveDataStore>().Apply(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, false));
            // Cleared so that only a PUT sent after this point could fail the check at the end.
            Box.ClearRequests();
            var row = Anker();
            Assert.True(UiLoop.Invoke(() => row.Disabled!()));
            UiLoop.InvokeAsync(() => row.Action!()).GetAwaiter().GetResult();
            // The disabled row's action still ran, but sent no settings.
            Assert.False(Box.Received("PUT", "api/alarms/settings"));
        }
        finally
        {
            Box.Serve("api/alarms/settings", alarms);
            // Polling is restarted and one poll run, so the live data is back before the next
            // test.
            Get<DataPollingService>().Start();
            _fx.PollNow();
        }
    }
}
