using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;

namespace Seltabex.Display.Tests;

/// <summary>The start: WinUI App → MauiProgram → App → window → AppShell → MainPage, against the box stand-in.</summary>
[Collection("app")]
public sealed class StartTests(AppFixture app)
{
    /// <summary>
    /// The first window's page is taken to be the Shell, so the cast throws if start-up ever puts
    /// another page there; CurrentPage is the page the shell is showing now.
    /// </summary>
    static Page Main => UiLoop.Invoke(() => ((Shell)Application.Current!.Windows[0].Page!).CurrentPage);

    static T Named<T>(string name) where T : Element => UiLoop.Invoke(() => Main.FindByName<T>(name));

    static bool Visible(string name) => UiLoop.Invoke(() => Named<VisualElement>(name).IsVisible);

    /// <summary>One poll of the box now, as the poller does (DataPollingService.RefreshNowAsync).</summary>
    void PollNow()
    {
        // The poller is looked up by type name in the app's own assembly; passing true makes
        // GetType throw when the name is not found, so a rename fails here and not as a null
        // service.
        dynamic polling = app.Services.GetService(Main.GetType().Assembly.GetType("Seltabex.Display.Services.DataPollingService", true)!)!;
        // The refresh runs on the UI loop and the test blocks until it finishes, so the next
        // assertion sees the result of this poll.
        UiLoop.InvokeAsync(() => (Task)polling.RefreshNowAsync()).GetAwaiter().GetResult();
        app.Screen();
    }

    /// <summary>Waits (settling the UI loop) until the condition holds, at most ~10 s.</summary>
    static bool Eventually(Func<bool> condition)
    {
        // 20 tries of 500 ms each gives about 10 s; the condition is checked once more after the
        // last settle, so a change made during that settle still counts.
        for (var i = 0; i < 20 && !condition(); i++) UiLoop.Settle(TimeSpan.FromMilliseconds(500));
        return condition();
    }

    [Fact]
    public void Start_shows_the_startup_notice_then_the_licence_gate_the_box_refuses()
    {
        Assert.Equal("Seltabex.Display.App", Application.Current!.GetType().FullName);
        Assert.Equal("Seltabex.Display.AppShell", Application.Current.Windows[0].Page!.GetType().FullName);
        // The page resolved from the services must be the very instance on screen, not a second
        // copy.
        Assert.Same(app.Services.GetService(Main.GetType()), Main);

        // First screen: the safety notice, above the gate.
        Assert.Contains("Jeg har forstået", app.Screen());
        Assert.True(Visible("StartupNotice"));
        // The notice has to be dismissed first, because it sits above the gate and would catch the
        // taps meant for the tab labels.
        Assert.Contains("clicked", app.Do("tap Jeg har forstået"));
        Assert.False(Visible("StartupNotice"));

        // The poller asked the stored box, which refuses the licence: the gate shows and covers tabs and menu.
        Assert.True(app.Box.Received("GET", "api/live"));
        // The poll answers asynchronously, so the gate may show only after a few settles.
        Assert.True(Eventually(() => Visible("LicenseGate")));
        Assert.Contains("covered", app.Do("tap MapTabLabel"));
        Assert.Contains("covered", app.Do("tap MapMenuTabLabel"));
    }

    [Fact]
    public void Licence_gate_holds_on_a_fresh_poll()
    {
        Assert.True(Eventually(() => Visible("LicenseGate")));
        // The request log is cleared so the GET checked below can only come from this new poll.
        app.Box.ClearRequests();
        PollNow();
        Assert.True(app.Box.Received("GET", "api/live"));
        Assert.True(Visible("LicenseGate"));
    }

    [Fact]
    public void Version_gate_downloads_the_update_from_the_box_address()
    {
        var gate = UiLoop.Invoke(() => new Seltabex.Display.Views.AppVersionGateOverlay());
        try
        {
            // The download URL is relative, so the launcher must be asked to open it under the
            // box's base address.
            app.Box.Serve("api/system/app-update", """{ "available": true, "version": "9.0.0", "minimumVersion": "9.0.0", "downloadUrl": "api/system/app-update/download" }""");
            app.Open(new ContentPage { Content = gate });
            UiLoop.InvokeAsync(() => gate.CheckAsync(app.Get<Seltabex.Display.Services.IApiClient>())).GetAwaiter().GetResult();
            var hent = Seltabex.Display.Core.Strings.Get("VersionGate_Download");
            Assert.Contains(hent, app.ScreenWith(hent));
            var printed = AppFixture.Printed(() => app.Do("tap " + hent));
            Assert.Contains($"[launcher] open {app.Box.BaseUrl}api/system/app-update/download", printed);
        }
        finally { app.Box.ServeSample("api/system/app-update"); app.CloseModals(); }
    }

    [Fact]
    public void Live_data_from_the_box_reaches_MainPage_views()
    {
        // The boat's name from the box heads the top bar.
        Assert.True(Eventually(() => UiLoop.Invoke(() => Named<ContentView>("AppTopBar").FindByName<Label>("TitleLabel").Text) == "Havørnen"));
        // The active alarm from api/live shows in the alarm banner.
        Assert.True(Visible("AlarmBanner"));
        Assert.Contains("Startbatteri 11,9 V", UiLoop.Invoke(() => Named<Label>("AlarmBannerLabel").Text));
    }

    [Fact]
    public void Screensaver_goes_away_on_a_swipe_up()
    {
        // MainPage's own screensaver, lifted above the licence gate and shown as its idle timer shows it.
        var saver = UiLoop.Invoke(() => Named<Seltabex.Display.Views.ScreensaverOverlay>("Screensaver"));
        try
        {
            // Opened as a tab so the saver lies above the licence gate and receives the swipes.
            app.OpenTab(saver);
            UiLoop.Invoke(saver.Show);
            // The second line of the reply to a gesture starts with "!" when nothing handled the
            // swipe.
            Assert.StartsWith("!", app.Do("swipe ClockLabel down").Split('\n')[1]);   // only up takes it away
            Assert.True(UiLoop.Invoke(() => saver.IsVisible));
            app.Do("swipe ClockLabel up");
            Assert.False(UiLoop.Invoke(() => saver.IsVisible));
        }
        finally { UiLoop.Invoke(saver.Hide); app.CloseModals(); }
    }

    [Fact]
    public void Tabs_follow_what_the_box_reports()
    {
        try
        {
            // The media player goes: Media tab out.
            app.Box.Serve("api/media", "[]");
            // Serving a new answer changes nothing until a poll reads it.
            PollNow();
            Assert.True(Eventually(() => !Visible("MediaTabRoot")));
            // A media player appears and the Shelly devices go: Media tab in, Lights tab out.
            app.Box.ServeSample("api/media");
            app.Box.Serve("api/shelly/devices", "[]");
            PollNow();
            Assert.True(Eventually(() => Visible("MediaTabRoot")));
            Assert.False(Visible("LightsTabRoot"));
        }
        finally
        {
            // The samples go back and are polled in again before the final check, so later tests
            // start with every tab present.
            app.Box.ServeSample("api/media");
            app.Box.ServeSample("api/shelly/devices");
            PollNow();
        }
        // Runs after the restoring poll, so it checks that the Lights tab returns once Shelly
        // devices are reported again.
        Assert.True(Visible("LightsTabRoot"));
    }

    [Fact]
    public void A_ready_planned_trip_greets_once()
    {
        // The stored live document is edited in place; its first form is kept so that it can be
        // served again afterwards.
        var live = System.Text.Json.Nodes.JsonNode.Parse(app.Box.Stored("api/live"))!;
        var original = live.ToJsonString();
        try
        {
            live["tripQueue"] = System.Text.Json.Nodes.JsonNode.Parse("""
                { "routeId": "r-hven", "routeName": "København - Hven", "departureUtc": "2026-06-14T10:00:00Z",
                  "speedKnots": 7, "ready": true, "destinationName": "Kyrkbacken" }
                """);
            app.Box.Serve("api/live", live.ToJsonString());
            PollNow();
            // The ready-trip greeting opens as a modal, so a non-empty modal stack shows it
            // appeared.
            Assert.True(Eventually(() => UiLoop.Invoke(() => Application.Current!.Windows[0].Navigation.ModalStack.Count) > 0));
            Assert.Contains("TripReadyPage", app.Screen().Split('\n')[0]);
            Assert.True(app.Box.Received("POST", "api/route-weather/forecast"));
            app.CloseModals();
            // A second poll with the same ready trip must not open the greeting again.
            PollNow();
            Assert.Equal(0, UiLoop.Invoke(() => Application.Current!.Windows[0].Navigation.ModalStack.Count));
        }
        finally
        {
            app.Box.Serve("api/live", original);
            PollNow();
        }
    }
}
