using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;
using Microsoft.Maui.Storage;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Views;

namespace Seltabex.Display.Tests;

/// <summary>Map area: the map tab (own data, search, anchor watch, auto-route, route archive and route info, back arrow),
/// logbook and trip detail, trip sharing, chart packs, map data update, trip ready, route-weather dialog, weather map —
/// against the box stand-in, the pages resolved from the services as MauiProgram registers them and opened as MainPage
/// opens them.</summary>
public sealed class MapTests : IDisposable
{
    static readonly Lazy<(BoxFixture Box, IServiceProvider Services)> App = new(Start);
    BoxFixture Box => App.Value.Box;
    T Get<T>() where T : notnull => App.Value.Services.GetRequiredService<T>();
    static string Sample(string path) => File.ReadAllText(Path.Combine(Seltabex.Box.BoxServer.SampleDir(), path + ".json"));

    public MapTests() => Box.ClearRequests();

    public void Dispose() => UiLoop.InvokeAsync(async () =>
    {
        var nav = Application.Current!.Windows[0].Page!.Navigation;
        while (nav.ModalStack.Count > 0) await nav.PopModalAsync();
        DialogHost.Open.Clear();
    }).GetAwaiter().GetResult();

    /// <summary>Until the start chain is in the tests' build: the app's services as MauiProgram registers them, a window
    /// with the app's colours and styles, and the Danish catalog.</summary>
    static (BoxFixture, IServiceProvider) Start()
    {
        var box = new BoxFixture();
        Preferences.Default.Set("ApiBaseUrl", box.BaseUrl);
        UiLoop.Start();
        var s = new ServiceCollection();
        s.AddSingleton<ISettingsService, SettingsService>();
        s.AddSingleton<IApiClient, ApiClient>();
        s.AddSingleton<LiveDataStore>();
        s.AddSingleton<RemoteConnectionState>();
        s.AddSingleton<ChartFocusService>();
        s.AddSingleton<MarinaListCache>();
        s.AddSingleton<SailingHistory>();
        s.AddSingleton<UplinkStatus>();
        s.AddSingleton<TranslationService>();
        s.AddTransient<RoutesPage>();
        s.AddTransient<RouteDetailPage>();
        s.AddTransient<ChartPacksPage>();
        s.AddTransient<ViewModels.ChartPacksViewModel>();
        s.AddTransient<InAppBrowserPage>();
        s.AddSingleton<MapPage>();
        s.AddTransient<RoutePlansPage>();
        s.AddTransient<RouteInfoPage>();
        s.AddTransient<MarinaDetailPage>();
        var services = s.BuildServiceProvider();
        services.GetRequiredService<IApiClient>();   // takes this box's address now (other test classes store theirs)
        var translations = services.GetRequiredService<TranslationService>();
        translations.InitializeAsync("da").GetAwaiter().GetResult();
        Strings.Use(translations);
        TranslateExtension.Use(translations);
        UiLoop.Invoke(() =>
        {
            var app = Application.Current ?? new Application();
            var asm = typeof(LiveDataStore).Assembly;
            foreach (var xaml in new[] { "Display/Resources/Styles/Colors.xaml", "Seltabex.Display/Resources/Styles/Styles.xaml" })
                using (var r = new StreamReader(asm.GetManifestResourceStream(xaml)!))
                    Microsoft.Maui.Controls.Xaml.Extensions.LoadFromXaml(app.Resources, r.ReadToEnd());
#pragma warning disable CS0618
            if (app.Windows.Count == 0) { app.MainPage ??= new ContentPage(); app.OpenWindowHeadless(); }
#pragma warning restore CS0618
        });
        return (box, services);
    }

    static string Open(Page page)
    {
        UiLoop.InvokeAsync(() => Application.Current!.Windows[0].Page!.Navigation.PushModalAsync(new NavigationPage(page))).GetAwaiter().GetResult();
        return Screen();
    }

    static string Screen() { UiLoop.Settle(TimeSpan.FromSeconds(2)); return ScreenHost.Render(); }

    static string Do(string command) { ScreenHost.Execute(command); return Screen(); }

    static Page Top => UiLoop.InvokeAsync(() => Task.FromResult(Application.Current!.Windows[0].TopPage is NavigationPage n ? n.CurrentPage : Application.Current.Windows[0].TopPage!)).Result;

    /// <summary>Waits (up to ~6 s: box answers arrive off the UI loop) until the screen shows the text; the screen is the
    /// failure message.</summary>
    static string Shows(string text, string? screen = null)
    {
        for (var i = 0; i < 30 && !(screen ??= Screen()).Contains(text); i++) { Thread.Sleep(200); screen = null; }
        screen ??= Screen();
        Assert.True(screen.Contains(text), screen);
        return screen;
    }

    static bool Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 30 && !condition(); i++) { Thread.Sleep(200); UiLoop.Settle(TimeSpan.FromSeconds(1)); }
        return condition();
    }

    [Fact]
    public void Logbook_lists_the_trips_and_a_trip_opens_with_its_track_stats_and_note()
    {
        Open(Get<RoutesPage>()); Shows("Aftentur til Middelgrunden");
        Assert.True(Eventually(() => Box.Received("GET", "api/trips")));

        Do("tap Aftentur til Middelgrunden"); Shows("12,4 sm");
        Assert.IsType<RouteDetailPage>(Top);
        Assert.True(Eventually(() => Box.Received("GET", "api/trips/1/points")));

        Do("type NotesEditor Fin aften med sol");
        Do("tap SaveNoteButton");
        Assert.Contains("Fin aften med sol", Box.Requests.Last(l => l.StartsWith("PUT /api/trips/1/notes")));
    }

    [Fact]
    public void Logbook_says_so_when_the_box_has_no_trips_and_when_it_fails()
    {
        try
        {
            Box.Serve("api/trips", "[]");
            Open(Get<RoutesPage>()); Shows(Strings.Get("Routes_NoTrips"));
            Dispose();
            Box.Remove("api/trips");
            Open(Get<RoutesPage>()); Shows(Strings.Get("Routes_LoadFailed"));
        }
        finally { Box.Serve("api/trips", Sample("api/trips")); }
    }

    [Fact]
    public void An_open_trip_is_ended_only_after_confirmation()
    {
        try
        {
            Box.Serve("api/trips/1", Sample("api/trips/1").Replace("\"endUtc\": \"2026-06-12T18:40:00Z\"", "\"endUtc\": null"));
            var page = Get<RouteDetailPage>();
            UiLoop.Invoke(() => page.SetTrip(new TripSummary { Id = 1, StartUtc = DateTime.UtcNow.AddHours(-1) }));
            Open(page); Shows("EndTripButton");

            Do("tap EndTripButton"); Shows(Strings.Get("Route_EndTripConfirm"));
            Do("answer " + Strings.Get("Common_Cancel"));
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
        var overlay = UiLoop.InvokeAsync(() => Task.FromResult(new MapDataUpdateOverlay(Get<IApiClient>()))).Result;
        Open(new ContentPage { Content = overlay });
        UiLoop.Invoke(() => overlay.Show());
        Shows("CancelButton");
        Assert.True(Eventually(() => Box.Received("GET", "api/maps/update/status")));
        Do("tap CancelButton");
        Assert.True(Eventually(() => Box.Received("POST", "api/maps/update/cancel")));
    }

    [Fact]
    public void Trip_ready_greets_the_skipper_with_the_destination()
    {
        UiLoop.InvokeAsync(() => TripReadyPage.ShowAsync(Application.Current!.Windows[0].Page!.Navigation, "Ole", "Havørnen",
            "Kyrkbacken", DateTime.Now.AddMinutes(10), DateTime.Now.AddHours(2), null)).GetAwaiter().GetResult();
        var screen = Screen();
        Shows("Ole", screen);
        Shows("Kyrkbacken", screen);
    }

    [Fact]
    public void Route_weather_warning_offers_a_harbour_and_returns_the_answer()
    {
        var advarsel = new RouteWeatherWarning { Id = "w1", RouteName = "København - Hven", WindMs = 14, SeekHarbour = true,
            Harbour = new RouteWeatherHarbour { MarinaId = "DK-1001", Name = "Lynetten", DistanceNm = 2.4, BearingDegrees = 200 } };
        var svar = UiLoop.InvokeAsync(() => Task.FromResult(RouteWeatherDialog.ShowAsync(advarsel))).Result;
        Shows("Lynetten");
        Do("tap " + Strings.Get("RouteWeather_GoToHarbour"));
        Assert.True(svar.Wait(TimeSpan.FromSeconds(5)));
        Assert.True(svar.Result);

        // Without a harbour there is only OK, which answers nothing.
        advarsel.Harbour = null;
        svar = UiLoop.InvokeAsync(() => Task.FromResult(RouteWeatherDialog.ShowAsync(advarsel))).Result;
        Shows(Strings.Get("RouteWeather_SeekNoHarbour"));
        Do("tap " + Strings.Get("Common_Ok"));
        Assert.True(svar.Wait(TimeSpan.FromSeconds(5)));
        Assert.Null(svar.Result);
    }

    [Fact]
    public void Weather_map_opens_the_box_weather_chart_at_the_place_on_wifi()
    {
        var side = UiLoop.InvokeAsync(() => Task.FromResult(new WeatherMapPage(Get<IApiClient>(), Get<RemoteConnectionState>()))).Result;
        Open(side);
        UiLoop.Invoke(() => side.Open(55.69, 12.60, "Lynetten"));
        var kilde = UiLoop.InvokeAsync(() => Task.FromResult(side.FindByName<WebView>("Browser").Source?.ToString() ?? "")).Result;
        Assert.Contains("weather-map/index.html", kilde);
        Assert.Contains("label=Lynetten", kilde);
    }

    static MapPage MapTab()
    {
        var services = App.Value.Services;
        var map = services.GetRequiredService<MapPage>();
        UiLoop.InvokeAsync(async () =>
        {
            if (map.Parent is ContentPage tidligere) tidligere.Content = null;
            await Application.Current!.Windows[0].Page!.Navigation.PushModalAsync(new ContentPage { Content = map });
            map.IsActiveTab = true;
        }).GetAwaiter().GetResult();
        var live = services.GetRequiredService<IApiClient>().GetLiveAsync(services.GetRequiredService<ISettingsService>().GetOrCreateDeviceId()).GetAwaiter().GetResult();
        UiLoop.Invoke(() =>
        {
            services.GetRequiredService<LiveDataStore>().Apply(null, null, null, live?.Del<SpeedInfo>("speed"),
                live?.Del<CourseInfo>("course"), live?.Del<DepthInfo>("depth"), null, null, null, null, null,
                live?.Del<PositionInfo>("position"), null, null, null, true);
            map.OnTabActivated();
        });
        UiLoop.Settle(TimeSpan.FromSeconds(2));
        return map;
    }

    [Fact]
    public void Map_tab_loads_the_chart_and_shows_own_speed_course_and_depth()
    {
        var map = MapTab();
        var screen = Screen();
        Shows("\"6,2\"");
        Shows("030°");
        var kilde = UiLoop.InvokeAsync(() => Task.FromResult(map.FindByName<WebView>("Browser").Source?.ToString() ?? "")).Result;
        Assert.Contains("maps-app/index.html", kilde);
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
            var arkiv = UiLoop.InvokeAsync(() => Task.FromResult(map.MapSettingsItems()
                .First(i => i.Title == Strings.Get("MapMenu_Routes")).Children!()
                .First(i => i.Title == Strings.Get("MapPage_MenuRuteArkiv")))).Result;
            UiLoop.InvokeAsync(() => arkiv.Action!()).GetAwaiter().GetResult();
            Shows("#RoutePlanStatusLabel");
        }
        finally
        {
            Box.Serve("api/routes", Sample("api/routes"));
            UiLoop.Invoke(map.GoBack);
        }
    }

    [Fact]
    public void Route_archive_shows_a_route_on_the_chart_and_opens_its_info_with_weather_along_it()
    {
        var map = MapTab();
        // Map menu → Routes → Route archive, as MainPage's side menu runs it.
        var arkiv = UiLoop.InvokeAsync(() => Task.FromResult(map.MapSettingsItems()
            .First(i => i.Title == Strings.Get("MapMenu_Routes")).Children!()
            .First(i => i.Title == Strings.Get("MapPage_MenuRuteArkiv")))).Result;
        UiLoop.InvokeAsync(() => arkiv.Action!()).GetAwaiter().GetResult();
        Shows("København - Hven");
        Assert.True(Eventually(() => Box.Received("GET", "api/routes")));

        Do("tap København - Hven");                 // shown on the chart; the route's action bar appears
        Do("tap Rute …");
        Assert.IsType<RouteInfoPage>(Top);
        Shows("København - Hven");
        Assert.True(Eventually(() => Box.Received("POST", "api/route-weather/forecast")));
        Assert.True(Eventually(() => Box.Received("POST", "api/routes/check")));
    }
    [Fact]
    public void Sharing_the_trip_live_starts_a_link_on_the_box()
    {
        UiLoop.InvokeAsync(() => ShareTripPage.ShowAsync(Application.Current!.Windows[0].Page!.Navigation, Get<IApiClient>(), "Havørnen", "da"))
            .GetAwaiter().GetResult();
        Assert.True(Eventually(() => Box.Received("GET", "api/live-share")));   // not shared yet
        Shows(Strings.Get("ShareTrip_Hours24"));
        Do("tap " + Strings.Get("ShareTrip_Hours24"));
        Shows("Delingen er startet");
        Assert.Contains("\"hours\":24", Box.Requests.First(l => l.StartsWith("POST /api/live-share")));
    }

    [Fact]
    public void Auto_route_to_a_marina_asks_the_box_and_needs_a_chart_pack_where_it_has_none()
    {
        var map = MapTab();
        var havn = Get<IApiClient>().GetMarinaAsync("DK-1001").GetAwaiter().GetResult()!;
        UiLoop.Invoke(() => map.StartAutoRouteToMarina(havn));   // as MainPage runs ChartFocusService's route request
        Assert.True(Eventually(() => Box.Received("GET", "api/charts")));   // the pack's name for the refusal
        Assert.True(Box.Received("GET", "api/routes/auto/status"));
        Assert.False(Box.Received("POST", "api/routes/auto/jobs"));
        try
        {
            Box.Serve("api/routes/auto/status", """{ "enabled": true, "country": "DK" }""");
            Box.Serve("api/routes/auto/jobs.POST", """{ "result": { "distanceNm": 3.1, "coverageComplete": true, "waypoints": [ { "latitude": 55.68, "longitude": 12.60 }, { "latitude": 55.69, "longitude": 12.61 } ] } }""");
            UiLoop.Invoke(() => map.StartAutoRouteToMarina(havn));
            Assert.True(Eventually(() => Box.Received("POST", "api/routes/auto/jobs?from=")));
            Shows("#RoutePlanPhoneSummary");                      // the computed route opens for editing on the chart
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
        UiLoop.Invoke(() => map.BackTargetChanged += (_, _) => skift++);
        var arkiv = UiLoop.InvokeAsync(() => Task.FromResult(map.MapSettingsItems()
            .First(i => i.Title == Strings.Get("MapMenu_Routes")).Children!()
            .First(i => i.Title == Strings.Get("MapPage_MenuRuteArkiv")))).Result;
        UiLoop.InvokeAsync(() => arkiv.Action!()).GetAwaiter().GetResult();
        Assert.Equal(Strings.Get("MapPage_MenuRuteArkiv"), UiLoop.InvokeAsync(() => Task.FromResult(map.BackTitle)).Result);

        UiLoop.Invoke(map.GoBack);
        Assert.Null(UiLoop.InvokeAsync(() => Task.FromResult(map.BackTitle)).Result);
        Assert.True(skift >= 2);
    }
    [Fact]
    public void Anchor_watch_from_the_map_menu_stores_the_fence_at_the_boat_and_needs_a_position()
    {
        var map = MapTab();
        var services = App.Value.Services;
        var store = services.GetRequiredService<LiveDataStore>();
        var live = Get<IApiClient>().GetLiveAsync(Get<ISettingsService>().GetOrCreateDeviceId()).GetAwaiter().GetResult();
        UiLoop.Invoke(() => store.ApplyLocalAlarmSettings(live!.Del<AlarmSettings>("alarmSettings")!));
        SideMenuItem Anker() => UiLoop.InvokeAsync(() => Task.FromResult(map.MapSettingsItems()
            .First(i => i.Title == Strings.Get("MapMenu_AnchorWatch")))).Result;

        var til = Anker();
        UiLoop.InvokeAsync(() => til.Action!()).GetAwaiter().GetResult();
        Assert.True(Eventually(() => Box.Received("PUT", "api/alarms/settings")));
        var gemt = Box.Requests.Last(l => l.StartsWith("PUT /api/alarms/settings"));
        Assert.Contains("55.6875", gemt);                              // the fence is centred on the boat
        var vagt = Anker();
        Assert.True(UiLoop.InvokeAsync(() => Task.FromResult(vagt.IsOn!())).Result);

        // Without a position the watch is not set (and the menu row is greyed).
        UiLoop.InvokeAsync(() => vagt.Action!()).GetAwaiter().GetResult();   // off again
        UiLoop.Invoke(() => store.Apply(null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, false));   // box lost: no position
        Box.ClearRequests();
        var uden = Anker();
        Assert.True(UiLoop.InvokeAsync(() => Task.FromResult(uden.Disabled!())).Result);
        UiLoop.InvokeAsync(() => uden.Action!()).GetAwaiter().GetResult();
        Assert.False(Box.Received("PUT", "api/alarms/settings"));
    }

}
