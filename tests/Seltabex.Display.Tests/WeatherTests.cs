using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;
using Microsoft.Maui.Storage;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Views;
using Seltabex.Shared;

namespace Seltabex.Display.Tests;

/// <summary>Weather tab and day detail, marinas (list, detail, webcams), AIS vessels — against the box stand-in,
/// the pages from the app's services, opened as MainPage opens them (its tabs lifted above the licence gate).</summary>
[Collection("app")]
public sealed class WeatherTests : IDisposable
{
    /// <summary>
    /// The collection shares one fixture, and box access, services and UI commands all go through
    /// it.
    /// </summary>
    readonly AppFixture _fx;
    BoxFixture Box => _fx.Box;
    T Get<T>() where T : notnull => _fx.Get<T>();
    // What the tests change on the box, put back after each.
    static readonly string[] Changed = { "api/weather/forecast", "api/settings/weather", "api/marinas/favorites", "api/marinas", "api/marinas/DK-1002", "api/ais/nearby", "api/ais/vessels" };
    /// <summary>
    /// Holds one entry per Changed path, in the same order. A null entry means the box had no
    /// stored file for that path when the test began.
    /// </summary>
    readonly string?[] _before;

    public WeatherTests(AppFixture fx)
    {
        _fx = fx;
        // The stored JSON is read only if the path plus ".json" exists under DataDir. For example,
        // api/marinas/DK-1002 is looked up as api/marinas/DK-1002.json.
        _before = Changed.Select(p => File.Exists(Path.Combine(Box.DataDir, p + ".json")) ? Box.Stored(p) : null).ToArray();
        // Clearing the log here means the Received and Requests checks in a test see only that
        // test's own traffic.
        Box.ClearRequests();
    }

    public void Dispose()
    {
        // Undoes, on the UI loop, the IsActiveTab flag that MarinasTab sets, before any modal
        // pages are closed.
        UiLoop.Invoke(() => Get<MarinasPage>().IsActiveTab = false);
        _fx.CloseModals();
        // Restores each path by index. A path that had a file is served its old JSON again. A path
        // that had none is removed, so a response that a test served only for itself does not
        // outlive that test.
        for (int i = 0; i < Changed.Length; i++)
            if (_before[i] is { } json) Box.Serve(Changed[i], json); else Box.Remove(Changed[i]);
    }

    string Open(Page page) => _fx.Open(page);

    // The sample's first marina (DK-1001) on its detail page, opened as the marina list opens it.
    MarinaDetailPage OpenMarinaDetail()
    {
        // The page comes from the services, and the marina comes from the box through the app's
        // own API client. The call blocks until the answer arrives, and the null-forgiving
        // operator assumes the sample holds DK-1001.
        var page = Get<MarinaDetailPage>();
        var marina = Get<IApiClient>().GetMarinaAsync("DK-1001").GetAwaiter().GetResult()!;
        // SetMarina runs on the UI loop before Open, so the page already holds the marina when it
        // appears.
        UiLoop.Invoke(() => page.SetMarina(marina));
        Open(page);
        return page;
    }

    string ScreenWith(string text) => _fx.ScreenWith(text);

    /// <summary>
    /// Turns the fixture's bool into an assertion, so a condition that never holds fails the test
    /// rather than passing silently.
    /// </summary>
    static void Eventually(Func<bool> condition) => Assert.True(AppFixture.Eventually(condition));

    string Do(string command) => _fx.Do(command);

    /// <summary>The weather tab as MainPage shows it; it fetches the forecast when it loads.</summary>
    string WeatherTab() => _fx.OpenTab(Get<WeatherPage>());

    /// <summary>The marinas tab as MainPage's SwitchTab(MainTab.Marina) makes it active.</summary>
    void MarinasTab()
    {
        // Mirrors SwitchTab. The page is shown first, then flagged active, and only then told it
        // was activated.
        var page = Get<MarinasPage>();
        _fx.OpenTab(page);
        UiLoop.Invoke(() => { page.IsActiveTab = true; page.OnTabActivated(); });
    }

    /// <summary>A five-day forecast from today, an hour every third hour.</summary>
    static string Forecast()
    {
        var today = DateTime.Today;
        // Day i gets min 8+i and max 14+i, so day 0 reads 14° / 8°. Weather code 61 goes to day 1
        // only, and precipitation is 10·i percent. Each day has eight hours at 3·h hours after
        // midnight, 00:00 through 21:00. Each hour's wind is 2·h m/s from 45·h degrees.
        var days = Enumerable.Range(0, 5).Select(i => new
        {
            dateLocal = today.AddDays(i).ToString("yyyy-MM-dd"), weatherCode = i == 1 ? 61 : 2, tempMinC = 8 + i, tempMaxC = 14 + i,
            precipitationProbabilityPercent = 10 * i, precipitationSumMm = 0.5 * i, windSpeedMaxMs = 6 + i, windDirectionDegDominant = 250,
            hours = Enumerable.Range(0, 8).Select(h => new
            {
                timeLocal = today.AddDays(i).AddHours(3 * h).ToString("s"), tempC = 10 + h, weatherCode = 2,
                precipitationProbabilityPercent = 5 * h, windSpeedMs = 2.0 * h, windDirectionDeg = 45 * h, pressureHpa = 1012,
            }),
        });
        // Default serializer options keep the anonymous property names as written. The forecast is
        // placed at 55.69, 12.6 and stamped with the current UTC time.
        return JsonSerializer.Serialize(new { latitude = 55.69, longitude = 12.6, fetchedAtUtc = DateTime.UtcNow, days });
    }

    [Fact]
    public void Weather_tab_shows_the_forecast_and_a_searched_place_becomes_the_fixed_location()
    {
        // Served before the tab opens, because the tab fetches the forecast when it loads.
        Box.Serve("api/weather/forecast", Forecast());
        WeatherTab();
        var screen = ScreenWith("Kuling i Kattegat");
        Assert.Contains("#TodayTempLabel \"14° / 8°\"", screen);
        Assert.Contains("#DateLabel \"I morgen\"", screen);
        Assert.Contains("Kuling i Kattegat", screen);          // the box's maritime warning

        // Typing lists search hits. Tapping one stores it as the fixed location on the box with a
        // PUT, then refetches the forecast at that latitude.
        Do("type SearchEntry Middelgrund");
        ScreenWith("Middelgrundsfort");
        Do("tap Middelgrundsfort");
        screen = ScreenWith("MIDDELGRUNDSFORT, DANMARK");
        Assert.True(Box.Received("PUT", "api/settings/weather"));
        // The stored settings are matched as text, with PascalCase names and a space after the
        // colon.
        Assert.Contains("\"FixedLatitude\": 55.72", Box.Stored("api/settings/weather"));
        Assert.Contains(Box.Requests, l => l.StartsWith("GET /api/weather/forecast?lat=55.72"));
        Assert.Contains("#LocationLabel \"MIDDELGRUNDSFORT, DANMARK\"", screen);

        // Resetting goes back to the boat position. The save is awaited by polling the stored
        // settings, not by waiting on the screen.
        Do("tap ResetLocationLabel");
        Eventually(() => Box.Stored("api/settings/weather").Contains("\"UseBoatPosition\": true"));
    }

    [Fact]
    public void Weather_tab_says_so_when_the_box_has_no_forecast()
    {
        // With no stored forecast the fetch fails, so the status label shows the failure text and
        // the today card stays out of the tree.
        Box.Remove("api/weather/forecast");
        WeatherTab();
        var screen = ScreenWith("#StatusLabel");
        Assert.Contains("#StatusLabel \"" + Strings.Get("Weather_FetchFailed"), screen);
        Assert.DoesNotContain("#TodayCard", screen);
    }

    [Fact]
    public void A_day_opens_with_its_hours_and_a_tapped_hour_shows_its_wind()
    {
        Box.Serve("api/weather/forecast", Forecast());
        WeatherTab();
        // Waits for the day row to exist before tapping it.
        ScreenWith("I morgen");
        var screen = Do("tap I morgen");
        Assert.Contains("1 WeatherDayDetailPage", screen);
        Assert.Contains("#TitleLabel \"I morgen\"", screen);
        // 21:00 is hour h = 7, since 3·7 = 21, which makes it the last of the eight.
        Assert.Contains("Label \"21:00\"", screen);            // all eight hours of tomorrow
        Assert.Contains("#DetailTimeLabel \"00:00\"", screen);  // wide screen: the first hour is selected

        // 09:00 is h = 3, so its wind is 2.0·3 = 6 m/s from 45·3 = 135°. The page shows that as "6
        // m/s SØ".
        screen = Do("tap 09:00");
        Assert.Contains("#DetailTimeLabel \"09:00\"", screen);
        Assert.Contains("#DetailWindLabel \"6 m/s SØ\"", screen);
        Assert.Contains("#DetailBeaufortLabel \"4 Bft\"", screen); // 6 m/s: Beaufort 4 (5,5–7,9)
    }

    [Fact]
    public void Marinas_list_shows_nearby_marinas_and_a_star_marks_a_favourite_on_the_box()
    {
        // Activating the tab loads the nearby list from the box.
        MarinasTab();
        var screen = ScreenWith("Limhamns Småbåtshamn");
        Assert.Contains("Label \"Svanemøllehavnen\"", screen);
        Assert.Contains("Label \"Limhamns Småbåtshamn\"", screen);

        // Scans the screen lines from Svanemøllehavnen's row down to the first empty-star button,
        // then takes the first word of that trimmed line as the target for tap.
        var star = screen.Split('\n').SkipWhile(l => !l.Contains("\"Svanemøllehavnen\"")).First(l => l.Contains("Button \"☆\"")).Trim().Split(' ')[0];
        Assert.Contains($"{star} Button \"★\"", Do("tap " + star));  // at once; the box is told after
        // The favourite is posted to DK-1002, the id behind Svanemøllehavnen, with "favorite":true
        // in the body.
        Eventually(() => Box.Requests.Any(l => l.StartsWith("POST /api/marinas/DK-1002/favorite") && l.Contains("\"favorite\":true")));
        // Closing, clearing the log and reactivating forces a fresh read of the favourites. A star
        // that still shows must therefore come from the box.
        _fx.CloseModals(); Box.ClearRequests(); MarinasTab();   // the favourites read again from the box: the star stays
        Eventually(() => Box.Received("GET", "api/marinas/favorites"));
        // The first button line after Svanemøllehavnen's row must now be the filled star.
        Assert.Contains("Button \"★\"", ScreenWith("Limhamns Småbåtshamn").Split('\n').SkipWhile(l => !l.Contains("\"Svanemøllehavnen\"")).First(l => l.Contains("Button \"")));

        Do("tap Svanemøllehavnen");
        Assert.Contains("1 MarinaDetailPage", ScreenWith("1 MarinaDetailPage"));   // the row flashes 50 ms first
        Eventually(() => Box.Received("GET", "api/marinas/DK-1002"));
    }

    [Fact]
    public void Marinas_favourites_tab_says_so_when_the_box_cannot_answer()
    {
        Box.Remove("api/marinas/favorites");   // (put back by Dispose)
        try
        {
            MarinasTab();
            // Switches the marinas page to its favourites list, whose fetch fails because the path
            // was removed.
            Do("tap FAVORITTER");
            var screen = ScreenWith(Strings.Get("Marinas_FavoritesFailed"));
            Assert.Contains("Label \"" + Strings.Get("Marinas_FavoritesFailed") + "\"", screen);
        }
        finally { Do("tap I NÆRHEDEN"); }   // the tab is the app's own: leave it on its first list
    }

    [Fact]
    public void Marina_detail_shows_the_marina_its_services_shops_and_pharmacy_hours_and_opens_its_webcam()
    {
        // Waits twice, once for the pharmacy and once for the gallery caption, because each can
        // appear on the screen at a different moment.
        var page = OpenMarinaDetail();
        var screen = ScreenWith("Østerbro Apotek");
        screen = ScreenWith("Broen ved solnedgang");
        Assert.Contains("Label \"Lynetten Lystbådehavn\"", screen);
        Assert.Contains("Label \"Strøm\"", screen);                     // service chip from the catalogue
        Assert.Contains("Label \"Netto Refshaleøen\"", screen);
        Assert.Contains("Label \"Lynetten Bådudstyr\"", screen);
        Assert.Contains("Label \"Østerbro Apotek\"", screen);
        Assert.Contains("09:00–", screen);                                 // raw "0900–1900" formatted
        Assert.Contains("#BookingButton \"Book via Dockspot\"", screen);
        Assert.Contains("Label \"Broen ved solnedgang\"", screen);       // gallery caption
        Assert.True(Box.Received("GET", "api/marinas/DK-1001/photo"));
        // A swipe shows the second photo; a tap opens it full screen there.
        Assert.Contains("CarouselView item 1/2", screen);
        // Swiping the caption left moves the carousel to item 2, and the caption label of item 1
        // leaves the screen.
        screen = Do("swipe Broen ved solnedgang left");
        Assert.Contains("CarouselView item 2/2", screen);
        Assert.DoesNotContain("Label \"Broen ved solnedgang\"", screen);
        // Takes the first Image line after the 2/2 marker. Splitting the tap result at the
        // overlay's name checks that the full-screen gallery also stands on item 2.
        var photo = screen.Split('\n').SkipWhile(l => !l.Contains("CarouselView item 2/2")).First(l => l.Contains(" Image")).Trim().Split(' ')[0];
        Assert.Contains("CarouselView item 2/2", Do("tap " + photo).Split("#GalleryFullOverlay")[1]);
        // Closes the full-screen gallery before the webcam steps.
        Do("tap ✕");

        screen = Do("tap WebcamWallLink");
        Assert.Contains("1 MarinaWebcamsPage", screen);
        Assert.Contains("Label \"Havneindløbet\"", screen);
        Do("back");

        Do("tap Havneindløbet");
        Assert.Contains("1 InAppBrowserPage", ScreenWith("1 InAppBrowserPage"));
        Do("back");

        // The chart and "route here" hand the marina to MainPage, which closes the pages and shows it on the map tab.
        Marina? onChart = null, routeTo = null;
        Get<ChartFocusService>().MarinaRequested += (_, m) => onChart = m;
        Get<ChartFocusService>().RouteRequested += (_, m) => routeTo = m;
        try
        {
            // The line right after ChartPlaceholder is its first child. The first word of that
            // line is what gets tapped.
            var chartTap = ScreenWith("#ChartPlaceholder").Split('\n').SkipWhile(l => !l.Contains("#ChartPlaceholder")).Skip(1).First().Trim().Split(' ')[0];
            Do("tap " + chartTap);
            Assert.Equal("DK-1001", onChart?.Id);
            // MainPage answers the marina request by emptying the modal stack and showing the map
            // host.
            Assert.True(AppFixture.Eventually(() => UiLoop.Invoke(() => Application.Current!.Windows[0].Navigation.ModalStack.Count) == 0));
            Assert.True(UiLoop.Invoke(() => _fx.Main.FindByName<VisualElement>("MapHost").IsVisible));
            // Reopened, because the chart tap closed the detail page.
            Open(page);
            Do("tap RouteHereButton");
            Assert.Equal("DK-1001", routeTo?.Id);
        }
        finally { _fx.SwitchTab("Boat"); }
        // The uplink status was fetched from the box during this test, and it decides whether
        // webcams may open.
        Assert.True(Box.Received("GET", "api/system/wifi/uplink"));
    }

    [Fact]
    public void Marina_photo_from_the_library_is_sent_to_the_marina_with_its_caption()
    {
        OpenMarinaDetail();
        try
        {
            // Queues sail.png in the media picker's library, and the finally block clears it
            // again.
            Do("photo sail.png");
            Do("tap AddPhotoButton");
            // Picks the library option in the action sheet, which leads to the caption prompt.
            Do("answer " + Strings.Get("MarinaDetailPage_VaelgBillede"));
            Assert.Contains(Strings.Get("MarinaDetailPage_Billedtekst"), ScreenWith("[dialog prompt]"));
            Do("answer Broen ved solnedgang");
            // The photo goes to DK-1001 as a multipart POST.
            Assert.True(AppFixture.Eventually(() => Box.Requests.Any(l => l.StartsWith("POST /api/marinas/DK-1001/photos [multipart/form-data"))));
            Assert.Contains(Strings.Get("MarinaDetailPage_TakTitel"), ScreenWith(Strings.Get("MarinaDetailPage_TakTitel")));
            // Dismisses the thank-you alert.
            Do("answer OK");
        }
        finally { Microsoft.Maui.Media.MediaPicker.ClearLibrary(); }
    }

    [Fact]
    public void Marina_webcams_stay_shut_on_mobile_data()
    {
        // Reports a metered cellular uplink. Invalidate follows each change so the app reads the
        // new answer.
        Box.Serve("api/system/wifi/uplink", """{"channel":"cellular","metered":true}""");
        Get<UplinkStatus>().Invalidate();
        try
        {
            OpenMarinaDetail();
            Do("tap Havneindløbet");
            var screen = ScreenWith("#WebcamWifiNote");
            // The webcam tap keeps the detail page and shows the wifi note instead of opening the
            // browser.
            Assert.Contains("1 MarinaDetailPage", screen);
            Assert.Contains("#WebcamWifiNote", screen);
        }
        finally
        {
            // Put back by hand, because the uplink path is not in Changed.
            Box.Serve("api/system/wifi/uplink", """{"channel":"wifi","metered":false}""");
            Get<UplinkStatus>().Invalidate();
        }
    }

    [Fact]
    public void Marina_detail_hides_empty_sections()
    {
        var page = Get<MarinaDetailPage>();
        // Only id, name and position are set, so every optional section has nothing to show.
        UiLoop.Invoke(() => page.SetMarina(new Marina { Id = "X-1", Name = "Nødhavn", Latitude = 55, Longitude = 12 }));
        var screen = Open(page);
        foreach (var card in new[] { "ContactCard", "ServicesCard", "PricingCard", "OpeningHoursCard", "GroceryCard", "WebcamCard", "BookingCard", "PhotoBannerHost" })
            Assert.DoesNotContain("#" + card, screen);
        Assert.Contains("#GalleryEmptyLabel", screen);
    }

    [Fact]
    public void In_app_browser_shows_the_marina_website_and_closes_on_back_or_on_its_done_address()
    {
        OpenMarinaDetail();
        // Tapping the website text opens the browser, and the URL label shows just the host.
        var screen = Do("tap https://lynetten.example");
        Assert.Contains("1 InAppBrowserPage", screen);
        Assert.Contains("#UrlLabel \"lynetten.example\"", screen);
        Assert.Contains("1 MarinaDetailPage", Do("back"));

        var browser = Get<InAppBrowserPage>();
        bool? completed = null;
        browser.Closed += (_, ok) => completed = ok;
        // Opens the browser with the renewal scheme as its done address.
        UiLoop.Invoke(() => browser.Open("https://pay.example/renew", "Forny", InAppBrowserPage.RenewalDoneScheme));
        Open(browser);
        // The browser refuses navigation to the done address, returning false, and raises Closed
        // with true.
        UiLoop.Invoke(() => Assert.False(browser.FindByName<WebView>("Browser").SendNavigation("seltabex-renewed://done")));
        // Waits 600 ms for the close before reading the result.
        Do("wait 600");
        Assert.True(completed);
        Assert.Equal("seltabex-renewed://done", browser.CompletedUrl);
    }

    [Fact]
    public void Pharmacy_hours_follow_the_week_a_dated_exception_and_say_null_when_unknown()
    {
        // Mixes an en dash and a hyphen between times, and both come out as HH:mm with an en dash.
        // A Tuesday is missing from the weekly data.
        var weekly = new Dictionary<string, string[]> { ["monday"] = ["0900–1330", "1400-1800"], ["saturday"] = ["1000–1400"] };
        // An empty list on a dated key means closed that day. Here it falls on the Monday one week
        // after the one below and overrides the weekly Monday hours.
        var dated = new Dictionary<string, string[]> { ["2026-12-14"] = [] };   // a Monday, closed
        var monday = new DateOnly(2026, 12, 7);
        Assert.Equal(["09:00–13:30", "14:00–18:00"], PharmacyHours.For(weekly, null, monday)!);
        // A weekday missing from the weekly data gives an empty list, not null. Null comes only
        // when there is no weekly data at all.
        Assert.Empty(PharmacyHours.For(weekly, null, monday.AddDays(1))!);   // Tuesday: not in the week → closed
        Assert.Empty(PharmacyHours.For(weekly, dated, monday.AddDays(7))!);
        Assert.Null(PharmacyHours.For(null, null, monday));

        // 10:00 lies in 09:00–13:30 and 13:45 falls in the gap before 14:00. The dated closure
        // beats the weekly hours, and with no data OpenAt returns null.
        Assert.True(PharmacyHours.OpenAt(weekly, null, new DateTime(2026, 12, 7, 10, 0, 0)));
        Assert.False(PharmacyHours.OpenAt(weekly, null, new DateTime(2026, 12, 7, 13, 45, 0)));
        Assert.False(PharmacyHours.OpenAt(weekly, dated, new DateTime(2026, 12, 14, 10, 0, 0)));
        Assert.Null(PharmacyHours.OpenAt(null, null, new DateTime(2026, 12, 7, 10, 0, 0)));
    }

    [Fact]
    public void Ais_list_shows_recent_vessels_and_opens_a_vessel_and_its_passage()
    {
        // Timestamped now in round-trip form, so OSLOBÅDEN counts as recent while GAMMEL does not.
        var now = DateTime.UtcNow.ToString("O");
        Box.Serve("api/ais/nearby", $$"""
            [{"mmsi":219004321,"shipName":"OSLOBÅDEN","shipType":"Passenger","latitude":55.70,"longitude":12.61,"speedOverGroundKnots":11.2,
              "courseOverGroundDegrees":190,"positionTimestampUtc":"{{now}}","lastUpdatedUtc":"{{now}}"},
             {"mmsi":265123456,"shipName":"GAMMEL","latitude":55.6,"longitude":12.6,"positionTimestampUtc":"2020-01-01T00:00:00Z","lastUpdatedUtc":"2020-01-01T00:00:00Z"}]
            """);
        Open(Get<AisVesselsPage>());
        var screen = ScreenWith("OSLOBÅDEN");
        Assert.Contains("Label \"OSLOBÅDEN\"", screen);
        Assert.DoesNotContain("GAMMEL", screen);                   // older than 30 minutes
        Box.ClearRequests();
        Assert.Contains("pulled", Do("refresh ListRefresh"));     // pulled down: the list is fetched again
        Eventually(() => Box.Received("GET", "api/ais/nearby"));

        Do("tap OSLOBÅDEN");
        screen = ScreenWith("#PassagesHost");
        Assert.Contains("1 AisVesselDetailPage", screen);
        Assert.True(Box.Received("GET", "api/ais/vessels/219004321/passages"));
        // The line after PassagesHost is the first passage row, and its first word is the tap
        // target.
        var passage = screen.Split('\n').SkipWhile(l => !l.Contains("#PassagesHost")).Skip(1).First().Trim().Split(' ')[0];

        Do("tap " + passage);
        // The distance comes from the box's stored passage data, shown with a decimal comma.
        screen = ScreenWith("255,4 sm");
        Assert.Contains("1 AisPassageDetailPage", screen);
        Assert.Contains("Label \"255,4 sm\"", screen);
        Assert.True(Box.Received("GET", "api/ais/vessels/219004321/track"));
    }

    [Fact]
    public void Ais_search_without_hits_says_so()
    {
        // An empty result both online and locally, with a total of 0.
        Box.Serve("api/ais/vessels", """{"items":[],"localItems":[],"total":0}""");
        Open(Get<AisVesselsPage>());
        Do("type SearchEntry Flyvefisken");
        var screen = ScreenWith(Strings.Format("AisList_IngenTraef", "Flyvefisken"));
        // The search term is sent to the box as the search query parameter.
        Assert.Contains(Box.Requests, l => l.StartsWith("GET /api/ais/vessels?search=Flyvefisken"));
        Assert.Contains("#StatusLabel \"" + Strings.Format("AisList_IngenTraef", "Flyvefisken") + "\"", screen);
    }
}
