using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;
using Seltabex.Box;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Views;

namespace Seltabex.Display.Tests;

/// <summary>The Boat tab: the instruments page MainPage hosts (the app's singleton), driven through its cards'
/// touch targets, sheets and buttons; the battery and bus pages opened from the app's services.</summary>
[Collection("app")]
public sealed class BoatTests : IDisposable
{
    readonly AppFixture _fx;

    public BoatTests(AppFixture fx)
    {
        _fx = fx;
        // Reset runs before the request log is cleared, so the save requests it triggers are not
        // counted by the test.
        Reset();
        fx.Box.ClearRequests();
    }

    public void Dispose()
    {
        // Modals close first, so tabs lent by OpenTab are back in MainPage before Reset searches
        // Page for the done label and the cross.
        _fx.CloseModals();
        Reset();
    }

    // Out of edit mode (which saves the layout) and fullscreen, then back to the sample layout on the box and in the app.
    void Reset()
    {
        // The done label is only shown in edit mode; tapping it saves the layout, so the box's
        // save count is taken before the tap and compared after it.
        if (Find<Label>(l => l.Text == "Færdig" && IsShown(l), Page) is { } done)
        {
            int Saves() => _fx.Box.Requests.Count(l => l.StartsWith("PUT /api/settings/boat") || l.StartsWith("POST /api/settings/boat"));
            var before = Saves();
            TapUp(done);
            // Waits at most 1 s for a logged save, then 100 ms more because the log line can
            // appear before the file is written; if no save shows up, Reset goes on anyway.
            if (Eventually(() => Saves() > before, 1)) Thread.Sleep(100);   // the box stores what it logged
        }
        if (Find<View>(v => v.GetType().Name.EndsWith("FullscreenView") && IsShown(v)) is not null) TapUp(Find<Label>(l => l.Text == "✕" && IsShown(l), Page)!);
        _fx.Box.ServeSample("api/settings/boat");
        // The app's local layout is dropped and a poll follows, so the app takes the sample layout
        // just served instead of keeping its own.
        _fx.Get<LiveDataStore>().ForgetLocalInstrumentLayout();
        Poll();
    }

    // ---- the page and its tree ----------------------------------------------------------------------

    View Page => (View)_fx.Services.GetService(typeof(Strings).Assembly.GetType("Seltabex.Display.Views.InstrumentsPage", true)!)!;

    /// <summary>
    /// Depth-first, pre-order: the element comes first, then each child's subtree in order, with
    /// null children skipped.
    /// </summary>
    static IEnumerable<Element> All(Element e) => new[] { e }.Concat(e.ChildElements().Where(c => c != null).SelectMany(All));

    // In root, else in the pages open above MainPage (top first) and MainPage.
    T? Find<T>(Func<T, bool> match, Element? root = null) where T : Element => UiLoop.Invoke(() =>
        (root is null ? Application.Current!.Windows[0].Page!.Navigation.ModalStack.Reverse<Element>().Append(Application.Current!.Windows[0].Page!) : [root!])
            .SelectMany(All).OfType<T>().FirstOrDefault(match));

    /// <summary>
    /// A hidden ancestor hides the element too, so the walk returns false at the first
    /// VisualElement up the parent chain with IsVisible false; elements that are not VisualElements
    /// never make it false.
    /// </summary>
    static bool IsShown(Element e)
    {
        for (var x = e; x != null; x = x.Parent) if (x is VisualElement { IsVisible: false }) return false;
        return true;
    }

    /// <summary>
    /// Matches the exact runtime type name, searched only under Page and only among shown views; if
    /// none is found, the failure is raised as a test failure naming the type.
    /// </summary>
    View Card(string type) => Find<View>(v => v.GetType().Name == type && IsShown(v), Page) ?? throw new Xunit.Sdk.XunitException(type + " not shown");

    static bool Eventually(Func<bool> ok, double seconds = 6) => AppFixture.Eventually(ok, seconds);

    string ScreenWith(string text, double seconds = 6) => _fx.ScreenWith(text, seconds);

    void Poll() => _fx.PollNow();

    // ---- touch ----------------------------------------------------------------------------------------

    // The first element up from e that reacts to a tap, tapped as the screen does.
    void TapUp(Element e)
    {
        // Runs on the UI loop; the nearest element up the chain that has a TapGestureRecognizer
        // wins, and only its first recognizer is fired.
        UiLoop.Invoke(() =>
        {
            for (var x = e; x != null; x = x.Parent)
                if (x is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap) { tap.SendTapped(v); return; }
            throw new InvalidOperationException("nothing to tap");
        });
        // The settle lets the tap's follow-up work run before the test inspects the tree.
        UiLoop.Settle(TimeSpan.FromSeconds(2));
    }

    // A page switch ends with a short pause (Task.Delay, which the UI loop's settle does not see) before the cards fade back in;
    // until then the page takes no other switch.
    void PageSwitched()
    {
        var switching = Page.GetType().GetField("_switchingPage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        // The private flag is read on the UI loop until it clears (at most 6 s), then a 1 s settle
        // lets the cards fade back in.
        Assert.True(Eventually(() => !UiLoop.Invoke(() => (bool)switching.GetValue(Page)!)));
        UiLoop.Settle(TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// With no root given, Find searches the modal pages top first and then MainPage, so a label in
    /// an open sheet wins over one with the same text below it.
    /// </summary>
    void Tap(string text) => TapUp(Find<Label>(l => l.Text == text && IsShown(l)) ?? throw new Xunit.Sdk.XunitException($"no '{text}'"));

    // The card's touch target (the transparent catcher over it in its host).
    View Catcher(string type) => UiLoop.Invoke(() => ((Layout)Card(type).Parent!).Children.OfType<BoxView>().First());

    /// <summary>
    /// TapUp starts at the catcher BoxView itself, so its own recognizer fires rather than one
    /// inside the card.
    /// </summary>
    void TapCard(string type) => TapUp(Catcher(type));

    // Held from the screen (the tab on a page above the licence gate).
    void Hold(string type)
    {
        // OpenTab returns the screen with Page lifted above the licence gate, Target finds the
        // card's touch target in it, and the hold lasts 800; the second line of the host's reply
        // must not contain "!".
        Assert.DoesNotContain("!", _fx.Do($"hold {Target(type, _fx.OpenTab(Page))} 800").Split('\n')[1]);
    }

    // The card's touch target on the screen: the BoxView after the card, at its depth.
    string Target(string type, string? screen = null)
    {
        // Reads the given screen text, or the current one after a settle.
        var lines = (screen ?? _fx.Screen()).Split('\n');
        // The card's line is the first one naming the type as a whole word; its depth is the count
        // of leading spaces.
        int at = Array.FindIndex(lines, l => l.Contains(" " + type + " ") || l.EndsWith(" " + type)), depth = lines[at].Length - lines[at].TrimStart().Length;
        // Deeper lines (the card's children) are skipped, and the first later line at exactly the
        // same depth is taken. For example, with the card at 4 spaces, the next line indented 4 is
        // its sibling; its first word is returned.
        var target = lines.Skip(at + 1).First(l => l.Length - l.TrimStart().Length == depth).Trim().Split(' ');
        // The sibling's second word must be BoxView, the catcher that sits after the card in its
        // host.
        Assert.Equal("BoxView", target[1]);
        return target[0];
    }

    List<InstrumentCardSetting> Stored()
    {
        // Attempts 0 to 9 swallow a JsonException and retry after 100 ms; on attempt 10 the filter
        // is false and the exception reaches the test.
        for (var i = 0; ; i++)
            try { return JsonSerializer.Deserialize<BoatSettings>(_fx.Box.Stored("api/settings/boat"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!.InstrumentLayout; }
            catch (JsonException) when (i < 10) { Thread.Sleep(100); }   // the box is writing it
    }

    // ---- jobs ---------------------------------------------------------------------------------------------

    [Fact]
    public void Cards_show_the_boxs_live_values()
    {
        // The rendered screen text of the Boat tab as it stands after the constructor's poll; the
        // patterns below accept either decimal separator.
        var screen = _fx.Screen();
        Assert.Matches(@"draws ""0"" ""5"" ""10"" ""15"" ""20"" ""6[,.]2""", screen);   // the speed gauge
        Assert.Matches(@"DepthValueLabel ""7[,.]4""", screen);
        Assert.Matches(@"#bat-name ""Husbatteri""", screen);
        Assert.Matches(@"SpeedValueLabel ""12[,.]4""", screen);
        Assert.Contains("\"Tilsluttet\"", screen);
    }

    [Fact]
    public void Tapping_a_card_opens_its_fullscreen_view_and_the_cross_closes_it()
    {
        // Each pair is a card type and the fullscreen view its catcher must open; the cross closes
        // each one before the next card is tapped, so every tap starts from the card grid.
        foreach (var (card, view) in new[] { ("SpeedInstrumentCard", "SpeedFullscreenView"), ("DepthInstrumentCard", "DepthFullscreenView"),
                     ("WindInstrumentCard", "WindFullscreenView"), ("BatteryInstrumentCard", "BatteryFullscreenView"),
                     ("EngineRpmInstrumentCard", "EngineRpmFullscreenView"), ("FuelInstrumentCard", "FuelFullscreenView"),
                     ("PositionInstrumentCard", "PositionFullscreenView"), ("ShorePowerInstrumentCard", "ShorePowerFullscreenView") })
        {
            TapCard(card);
            Assert.True(Find<View>(v => v.GetType().Name == view && IsShown(v)) is not null, card);
            TapUp(Find<Label>(l => l.Text == "✕" && IsShown(l), Page)!);
            Assert.Null(Find<View>(v => v.GetType().Name == view && IsShown(v)));
        }
        // At least one of the fullscreen views opened above fetched the hourly battery history
        // from the box.
        Assert.True(_fx.Box.Received("GET", "api/battery-history/hourly"));
    }

    [Fact]
    public void Autopilot_fullscreen_sends_engage_and_adjust_to_the_box()
    {
        TapCard("AutopilotInstrumentCard");
        var view = Find<AutopilotFullscreenView>(IsShown)!;
        // Matches the logged POST line by its prefix and by a fragment of the JSON body it
        // carries.
        bool Sent(string body) => _fx.Box.Requests.Any(l => l.StartsWith("POST /api/nmea2000/autopilot/command") && l.Contains(body));
        UiLoop.Invoke(() => All(view).OfType<Button>().First(b => b.Text == "Auto").SendClicked());
        Assert.True(Eventually(() => Sent("\"engage\":true")));
        UiLoop.Settle(TimeSpan.FromSeconds(1));
        UiLoop.Invoke(() => All(view).OfType<Button>().First(b => b.Text == "10 ▶▶").SendClicked());
        Assert.True(Eventually(() => Sent("\"adjust\":10")));
    }

    [Fact]
    public void Hold_opens_edit_mode_where_the_remove_badge_saves_the_layout_and_the_box_keeps_it()
    {
        Hold("DepthInstrumentCard");
        // The card's parent layout is where its edit badges live, so the cross is searched only
        // there and without the shown check.
        var host = UiLoop.Invoke(() => (Layout)Card("DepthInstrumentCard").Parent!);
        TapUp(Find<Label>(l => l.Text == "✕", host)!);
        Assert.True(Eventually(() => !Stored().Single(c => c.Type == "Depth").Enabled));
        Tap("Færdig");
        // Forgetting the local layout and polling makes the app rebuild from the box, so the
        // card's absence proves the box kept the removal.
        _fx.Get<LiveDataStore>().ForgetLocalInstrumentLayout();
        Poll();
        Assert.Null(Find<View>(v => v.GetType().Name == "DepthInstrumentCard" && IsShown(v), Page));
    }

    [Fact]
    public void Dragging_a_card_in_edit_mode_moves_it_past_its_neighbour()
    {
        Hold("SpeedInstrumentCard");
        Assert.DoesNotContain("!", _fx.Do($"pan {Target("SpeedInstrumentCard")} 600 0").Split('\n')[1]);
        // The drag counts as done once Depth comes before Speed in the stored layout; both lookups
        // reread the file on each check.
        Assert.True(Eventually(() => Stored().FindIndex(c => c.Type == "Depth") < Stored().FindIndex(c => c.Type == "Speed")));
    }

    [Fact]
    public void Card_picker_adds_a_card_and_the_size_sheet_resizes_it()
    {
        Hold("SpeedInstrumentCard");
        Tap("+ Tilføj kort");
        Tap("Tid · stor (3×2)");
        // The picker entry adds a Clock card stored with size L.
        Assert.True(Eventually(() => Stored().Single(c => c.Type == "Clock").Size == "L"));

        var host = UiLoop.Invoke(() => (Layout)Card("SpeedInstrumentCard").Parent!);
        // The size badge reads "L" inside the Speed card's host; tapping it opens the size sheet.
        TapUp(Find<Label>(l => l.Text == "L" && IsShown(l), host)!);
        Tap(Strings.Get("SizeChoice_Small"));
        Assert.True(Eventually(() => Stored().Single(c => c.Type == "Speed").Size == "S"));
        // A card made small is shown as a compact tile on Page.
        Assert.NotNull(Find<CompactInstrumentTile>(IsShown, Page));
    }

    [Fact]
    public void Layout_template_replaces_the_cards_with_those_seen()
    {
        Hold("SpeedInstrumentCard");
        Tap(Strings.Get("Layouts_Button"));
        Tap(Strings.Get("Layout_Engine"));
        Tap(Strings.Get("Layouts_Apply"));
        // Applying the engine template turns Wind off; the stored layout then holds the template's
        // cards that have had data.
        Assert.True(Eventually(() => !Stored().Single(c => c.Type == "Wind").Enabled));
        var shown = Stored().Where(c => c.Enabled).Select(c => c.Type).ToList();
        Assert.Contains("EngineRpm", shown);
        Assert.Contains("Fuel", shown);
        Assert.DoesNotContain("Drive", shown);   // never seen on this boat
    }

    [Fact]
    public void A_new_page_gets_a_tab_and_its_dots_switch_between_pages()
    {
        Hold("SpeedInstrumentCard");
        Tap(Strings.Get("Pages_Add"));
        Tap(Strings.Get("Pages_Save"));
        // Saving without a name stores no page entry, and the sheet stays open for the Entry used
        // next.
        Assert.DoesNotContain(Stored(), InstrumentPages.IsPageEntry);   // no name: the sheet stays, nothing saved

        var entry = Find<Entry>(IsShown)!;
        UiLoop.Invoke(() => entry.Text = "Ankerplads");
        Tap(Strings.Get("Pages_Save"));
        Assert.True(Eventually(() => Stored().SingleOrDefault(InstrumentPages.IsPageEntry)?.Name == "Ankerplads"));
        Tap("Færdig");
        // After leaving edit mode the app shows the new page, which holds no cards.
        Assert.Null(Find<View>(v => v.GetType().Name == "SpeedInstrumentCard" && IsShown(v), Page));   // the new, empty page

        // The page dots are the shown grids whose only child is an Ellipse; dots[0] goes back to
        // the first page.
        var dots = UiLoop.Invoke(() => All(Page).OfType<Grid>().Where(g => g.Children.Count == 1 && g.Children[0] is Microsoft.Maui.Controls.Shapes.Ellipse && IsShown(g)).ToList());
        TapUp(dots[0]);
        PageSwitched();
        Assert.NotNull(Card("SpeedInstrumentCard"));
        // A left swipe on the Speed card's target moves to the next page, the empty one, and
        // PageSwitched waits for that switch to end.
        Assert.DoesNotContain("!", _fx.Do($"swipe {Target("SpeedInstrumentCard")} left").Split('\n')[1]);
        PageSwitched();
        Assert.Null(Find<View>(v => v.GetType().Name == "SpeedInstrumentCard" && IsShown(v), Page));
    }

    [Fact]
    public void Bus_data_cards_show_what_the_bus_reports()
    {
        // The live answer is kept as text so the finally block can serve it back unchanged.
        var live = JsonNode.Parse(_fx.Box.Stored("api/live"))!.AsObject();
        var saved = live.ToJsonString();
        // Preview bus data from the app's store, serialized with web defaults (camelCase) into the
        // live answer's busData field.
        var bus = CardPreviewData.Build(_fx.Get<LiveDataStore>()).BusData!;
        bus.Transmissions.Clear(); bus.TripFuel.Clear(); bus.TrimTabs = null;   // the drive card stays without data (see below)
        live["busData"] = JsonSerializer.SerializeToNode(bus, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        _fx.Box.Serve("api/live", live.ToJsonString());
        try
        {
            // One poll picks up the replaced answer; each Card call fails the test if that card is
            // not shown.
            Poll();
            foreach (var card in new[] { "ChargerInstrumentCard", "SwitchesInstrumentCard", "WindlassInstrumentCard", "DistanceLogInstrumentCard",
                         "MotionInstrumentCard", "ClimateInstrumentCard", "TemperaturesInstrumentCard" })
                Card(card);
            Assert.Matches(@"""12[.,]?840""", _fx.Screen());   // the log's total
        }
        finally { _fx.Box.Serve("api/live", saved); Poll(); }
    }

    [Fact]
    public void Battery_stats_page_shows_history_for_the_chosen_battery()
    {
        // Open pushes the page modally and returns its screen after loading; the first battery is
        // chosen at first.
        var text = _fx.Open(_fx.Get<BatteryStatsPage>());
        Assert.Contains("#BatteryPicker \"Husbatteri\"", text);
        Assert.Contains("#HealthPercentLabel \"91%\"", text);
        Assert.Contains(_fx.Box.Requests, l => l.Contains("battery-history/hourly?key=n2k%3A0"));
        // Picking index 1 makes the page ask for the second battery's hourly history.
        _fx.Do("pick BatteryPicker 1");
        Assert.Contains(_fx.Box.Requests, l => l.Contains("battery-history/hourly?key=n2k%3A1"));
        Assert.Matches(@"ChartView draws .*""1[23][,.]\d+V""", _fx.Screen());
    }

    [Fact]
    public void Bus_devices_page_lists_the_devices_and_says_when_the_box_has_none()
    {
        // The page is shown on the UI loop with the window's navigation, and its first load is
        // waited for through the screen text.
        UiLoop.InvokeAsync(() => BusDevicesPage.ShowAsync(Application.Current!.Windows[0].Page!.Navigation, _fx.Get<IApiClient>())).GetAwaiter().GetResult();
        Assert.Contains("Victron Smart Battery Monitor", ScreenWith("Victron"));
        var saved = _fx.Box.Stored("api/nmea2000/devices");
        // With the devices file gone, the box no longer serves the devices list, so the next
        // refresh shows the load-failed text.
        _fx.Box.Remove("api/nmea2000/devices");
        try
        {
            // The page refreshes every five seconds.
            Assert.Contains(Strings.Get("BusDevices_LoadFailed"), ScreenWith(Strings.Get("BusDevices_LoadFailed"), 10));
        }
        finally { _fx.Box.Serve("api/nmea2000/devices", saved); }
    }

    // ---- rules ------------------------------------------------------------------------------------------------

    [Fact]
    public void Card_types_that_never_had_data_stay_off_the_page()
    {
        // The store puts every known card type in the layout; the drive card has no bus data on this boat.
        Assert.Contains(_fx.Get<LiveDataStore>().BoatSettings!.InstrumentLayout, c => c.Type == "Drive" && c.Enabled);
        // Enabled in the layout yet absent from Page's tree altogether, not merely hidden, since
        // no shown check is applied.
        Assert.Null(Find<View>(v => v.GetType().Name == "DriveInstrumentCard", Page));
        // These two types are not in the store's layout at all.
        Assert.DoesNotContain(_fx.Get<LiveDataStore>().BoatSettings!.InstrumentLayout, c => c.Type is "Media" or "ClockWide");
    }

    [Fact]
    public void Wind_reading_is_true_wind_off_the_bow_only_when_chosen_and_known()
    {
        // A fresh store, not the app's, so the applied values stay local to this test.
        var store = new LiveDataStore();
        var wind = new WindStatus { SpeedKnots = 12, AngleDegrees = 40, TrueSpeedKnots = 9, TrueDirectionDegrees = 10 };
        // True direction 10 with heading 350 gives 10 − 350 = −340, wrapped to 20° off the bow,
        // the angle expected below.
        store.Apply(null, null, null, null, new CourseInfo { HeadingDegrees = 350 }, null, null, wind, null, null, null, null, null, null, null, reachable: true);
        try
        {
            // PreferTrue is static, so the finally block sets it back to false for the other
            // tests.
            WindReading.PreferTrue = true;
            Assert.Equal(((double?)9, (double?)20, true), WindReading.Get(store));
            WindReading.PreferTrue = false;
            Assert.Equal(((double?)12, (double?)40, false), WindReading.Get(store));
            // Apparent values only and no heading, so true wind is unknown and the reading falls
            // back to apparent even when true is preferred.
            store.Apply(null, null, null, null, null, null, null, new WindStatus { SpeedKnots = 12, AngleDegrees = 40 }, null, null, null, null, null, null, null, reachable: true);
            WindReading.PreferTrue = true;
            Assert.False(WindReading.TrueAvailable(store));
            Assert.Equal(((double?)12, (double?)40, false), WindReading.Get(store));
        }
        finally { WindReading.PreferTrue = false; }
    }
}
