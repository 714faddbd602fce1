/*
 * Drives the Lights tab, the automations pages, the Victron solar page and the Media tab through
 * touch commands against the shared test box, then checks the requests the box recorded and the
 * text of the rendered screen. The constructor and Dispose both call Reset, which serves the
 * sample data again, clears the pending queue and the stored light settings, and then polls, so
 * each test starts from the same live data. Tabs are built fresh from the app's services for each
 * test. Box answers and polls arrive off the UI loop, so checks wait on the screen or on the
 * request log rather than reading either once.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;
using Microsoft.Maui.Storage;
using Seltabex.Box;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Views;

namespace Seltabex.Display.Tests;

/// <summary>The Lights tab (lights, dimmers, groups, scenes, switch panels), the automations hub and its editors,
/// the Victron solar page and the Media tab — each opened from the app's own services as MainPage opens it,
/// driven through the host's touch commands against the box stand-in.</summary>
[Collection("app")]
public sealed class LightsTests : IDisposable
{
    /// <summary>
    /// The fixture shared by every test in the "app" collection, so whatever a test changes on the
    /// box or in the preferences lasts until Reset runs.
    /// </summary>
    readonly AppFixture _fx;

    public LightsTests(AppFixture fx)
    {
        _fx = fx;
        Reset();
        // Cleared after Reset, so the GET requests from its poll cannot satisfy a later Sent
        // check.
        fx.Box.ClearRequests();
    }

    public void Dispose()
    {
        // Modals are closed before Reset, so a dialog left open cannot swallow the next test's
        // taps.
        _fx.CloseModals();
        Reset();
    }

    // What the tests change on the shared box and in the settings, back to the sample.
    void Reset()
    {
        // Each path a test may overwrite or remove is served from the sample again. A test that
        // changes any other path has to restore it itself.
        foreach (var path in new[] { "api/live", "api/shelly/devices", "api/automations", "api/victron/solar", "api/switches/buttons", "api/media", "api/shorepower" })
            _fx.Box.ServeSample(path);
        _fx.Box.Remove("api/shelly/pending");
        // Without these removals a rename, group move or function saved by one test would still
        // show in the next.
        Preferences.Default.Remove("LightConfigs");
        Preferences.Default.Remove("lights_group_names");
        Poll();
    }

    /// <summary>
    /// Yields the element and then all its descendants, depth first, skipping null children.
    /// </summary>
    static IEnumerable<Element> All(Element e) => new[] { e }.Concat(e.ChildElements().Where(c => c != null).SelectMany(All));

    void Poll() => _fx.PollNow();

    static bool Eventually(Func<bool> ok) => AppFixture.Eventually(ok);

    string ScreenWith(string text) => _fx.ScreenWith(text);

    /// <summary>
    /// Matches by ordinal prefix, so a line that ends partway through a JSON body, as at the
    /// "on":false checks, passes whatever fields follow. It waits until a matching request appears,
    /// so it is true even when the request arrives after the tap returns.
    /// </summary>
    bool Sent(string line) => Eventually(() => _fx.Box.Requests.Any(l => l.StartsWith(line, StringComparison.Ordinal)));

    // A tab view built from the app's services as the container builds MainPage's (a fresh one per test: the tab keeps
    // its lights' states and arranging between uses), opened above the licence gate as MainPage's pages are.
    View Tab(string name)
    {
        // The throw flag makes a misspelled view name fail the test here instead of handing null
        // to CreateInstance.
        var type = typeof(Strings).Assembly.GetType("Seltabex.Display.Views." + name, true)!;
        // ActivatorUtilities fills the view's constructor parameters from the app's service
        // provider, and it runs on the UI loop because MAUI views must be created there.
        var view = UiLoop.Invoke(() => (View)ActivatorUtilities.CreateInstance(_fx.Services, type));
        _fx.Open(new ContentPage { Content = view });
        return view;
    }

    /// <summary>
    /// Blocks the test thread until the page is shown, so the screen read that follows already
    /// includes it.
    /// </summary>
    void OpenFlows() => UiLoop.InvokeAsync(() => AutomationsPage.ShowAsync(Application.Current!.Windows[0].Page!.Navigation,
        _fx.Get<IApiClient>(), _fx.Get<LiveDataStore>(), false)).GetAwaiter().GetResult();

    // ---- Lights tab -------------------------------------------------------------------------------------

    [Fact]
    public void Lights_turn_off_all_and_a_tap_switches_a_light()
    {
        Tab("LightsPage");
        // The sample data has two lights on at the start.
        Assert.Contains("#ActiveCountLabel \"2\"", ScreenWith("Cockpitlys"));
        _fx.Do("tap SLUK ALLE");
        Assert.True(Sent("POST /api/shelly/devices/shellypro2-salon/switch/0/off"));
        Assert.True(Sent("POST /api/shelly/devices/shellyplusrgbw-cockpit/light/0 {\"on\":false"));
        // The count drops to 0 straight after the tap, before any poll reports what the box
        // switched.
        Assert.Contains("#ActiveCountLabel \"0\"", _fx.Screen());
        _fx.Do("tap Ankerlys");
        Assert.True(Sent("POST /api/shelly/devices/shellypro2-salon/switch/1/on"));
        Assert.Contains("#ActiveCountLabel \"1\"", _fx.Screen());
        Thread.Sleep(4500);                                  // past the tap's hold: the box reports what it switched
        // Two polls make sure at least one complete poll ran after the hold ended, rather than one
        // that was already in flight.
        Poll(); Poll();
        Assert.Contains("#ActiveCountLabel \"1\"", _fx.Screen());
    }

    [Fact]
    public void Lights_pulled_down_fetch_the_boat_again()
    {
        var polling = _fx.Get<DataPollingService>();
        var lights = Tab("LightsPage");
        ScreenWith("Cockpitlys");
        polling.Stop();                                      // only the pull asks the box now
        try
        {
            // Waits for a poll still in flight to finish before the log is cleared, so a GET
            // /api/live found after the clear can only come from the pull.
            Thread.Sleep(500);
            _fx.Box.ClearRequests();
            Assert.Contains("pulled", _fx.Do("refresh LightsRefresh"));
            Assert.True(Sent("GET /api/live"));
            // The spinner must be off once the pull has finished.
            Assert.False(UiLoop.Invoke(() => lights.FindByName<RefreshView>("LightsRefresh").IsRefreshing));
        }
        finally { polling.Start(); }
    }

    [Fact]
    public void Lights_dimmer_dialog_sets_the_brightness()
    {
        Tab("LightsPage");
        ScreenWith("Cockpitlys");
        Assert.Contains("DimmerDialog", _fx.Do("tap Cockpitlys"));
        _fx.Do("tap 25 %");
        // The "on":null field means the dialog changes the brightness only and leaves the on state
        // alone.
        Assert.True(Sent("POST /api/shelly/devices/shellyplusrgbw-cockpit/light/0 {\"on\":null,\"brightnessPercent\":25}"));
        _fx.Do("tap Luk");
        Assert.Contains("value=25", _fx.Screen());
        // The card's own slider, dragged.
        Assert.Contains("slid", _fx.Do("slide BrightnessSlider 40"));
        Assert.True(Sent("POST /api/shelly/devices/shellyplusrgbw-cockpit/light/0 {\"on\":null,\"brightnessPercent\":40}"));
    }

    [Fact]
    public void Lights_editor_renames_sets_function_and_auto_off()
    {
        Tab("LightsPage");
        ScreenWith("Loftlys");
        _fx.Do("tap ✎");
        Assert.Contains("#NameEntry \"Loftlys\"", ScreenWith("NameEntry"));
        _fx.Do("type NameEntry Salonlys");
        _fx.Do("tap Lanterner");
        _fx.Do("toggle AutoOffCheck");
        _fx.Do("tap 2 timer");
        // Polls that land while the save waits for the box bring back the box's old name; the saved one is sent.
        using var stop = new CancellationTokenSource();
        // Polls run back to back on a worker thread while GEM saves, which is the race described
        // above.
        var polls = Task.Run(async () => { while (!stop.IsCancellationRequested) await _fx.Get<DataPollingService>().RefreshNowAsync(); });
        _fx.Do("tap GEM");
        // The loop is stopped and awaited before the checks, so no poll from this test runs into
        // the next one.
        stop.Cancel(); polls.Wait();
        Assert.True(Sent("PUT /api/shelly/devices/shellypro2-salon/components/0/displayname {\"name\":\"Salonlys\"}"));
        Assert.True(Sent("PUT /api/shelly/devices/shellypro2-salon/switch/0/auto-off {\"hours\":2}"));
        // Light settings are keyed by device and component index, here component 0 of
        // shellypro2-salon.
        var cfg = _fx.Get<ISettingsService>().GetLightConfigs()["shellypro2-salon:0"];
        Assert.Equal("Salonlys", cfg.Name);
        // Choosing Lanterner in the editor is stored as LightFunction.Navigation.
        Assert.Equal(LightFunction.Navigation, cfg.Function);
    }

    [Fact]
    public void Lights_arranging_renames_a_group_and_cancel_keeps_the_name()
    {
        Tab("LightsPage");
        ScreenWith("Loftlys");
        _fx.Do("tap REDIGÉR");
        Assert.Contains("Kontaktknapper", ScreenWith("Navigation  ✎"));
        _fx.Do("tap Navigation  ✎");
        _fx.Do("answer Forlanterner");
        Assert.Contains("Forlanterner  ✎", _fx.Screen());
        _fx.Do("tap Forlanterner  ✎");
        // Cancelling the second rename prompt leaves the group named Forlanterner, as checked
        // after FÆRDIG.
        _fx.Do("answer Annullér");
        // A light dragged onto another group lands there, and its config says so.
        Assert.DoesNotContain("!", _fx.Do("drag Cockpitlys to Udvendigt  ✎").Split('\n')[1]);
        // The config stores group index 2 for the group headed Udvendigt.
        Assert.Equal(2, _fx.Get<ISettingsService>().GetLightConfigs()["shellyplusrgbw-cockpit:0"].Group);
        _fx.Do("tap FÆRDIG");
        // Group names reach the preferences only after FÆRDIG ends arranging.
        Assert.Contains("Forlanterner", Preferences.Default.Get("lights_group_names", ""));
        var screen = _fx.Screen();
        // Searching only the text from the "Udvendigt" heading onward shows the light is now
        // listed under that group.
        Assert.Contains("Cockpitlys", screen[screen.IndexOf("\"Udvendigt\"")..]);
    }

    [Fact]
    public void Lights_scene_chip_runs_the_scene()
    {
        Tab("LightsPage");
        Assert.Contains("SCENER", ScreenWith("SceneChips"));
        // The scene chip: the last "Ankerlys" on the screen (the light of that name comes first).
        var chip = _fx.Screen().Split('\n').Last(l => l.EndsWith("\"Ankerlys\"")).Trim().Split(' ')[0];
        _fx.Do("tap " + chip);
        Assert.True(Sent("POST /api/automations/scenes/anker/run"));
    }

    [Fact]
    public void Lights_shore_power_relay_asks_before_switching_off()
    {
        // Made the shore-power relay in its editor: the box's shore-power settings name it, and it stays so over polls.
        Tab("LightsPage");
        ScreenWith("Loftlys");
        _fx.Do("tap ✎");
        _fx.Do("tap Landstrøm");
        _fx.Do("tap GEM");
        // The prefix stops after ShellySource, so the other shore-power fields in the body are not
        // checked.
        Assert.True(Sent("PUT /api/shorepower/settings {\"BreakerAmps\":16,\"ShellySource\":\"shellypro2-salon:switch:0\""));
        Poll();
        Poll();
        Assert.Contains("[dialog]", _fx.Do("tap Loftlys"));
        _fx.Do("answer Annullér");
        // A request that must not appear cannot be waited for, so the test gives a late one half a
        // second to show up before checking it is absent.
        Thread.Sleep(500);
        Assert.DoesNotContain(_fx.Box.Requests, l => l.Contains("switch/0/off"));
        _fx.Do("tap Loftlys");
        _fx.Do("answer " + Strings.Get("ShoreRelay_OffConfirm"));
        Assert.True(Sent("POST /api/shelly/devices/shellypro2-salon/switch/0/off"));
    }

    [Fact]
    public void Lights_away_from_the_boat_queue_the_command_and_show_it_waiting()
    {
        // One queued command for the device is served, which is what the banner's count of 1
        // reflects.
        _fx.Box.Serve("api/shelly/pending", "{\"nextPollUtc\":null,\"commands\":[{\"id\":1,\"deviceName\":\"shellypro2-salon\"}]}");
        var remote = _fx.Get<RemoteConnectionState>();
        // Remote mode sends commands to the queue instead of calling the devices directly, and the
        // finally block switches it back off, because the state is a shared service.
        UiLoop.Invoke(() => remote.SetRemote(true));
        try
        {
            Tab("LightsPage");
            ScreenWith("Loftlys");
            _fx.Do("tap Loftlys");
            Assert.True(Sent("POST /api/shelly/command {\"deviceName\":\"shellypro2-salon\",\"componentId\":0,\"kind\":\"switch\",\"on\":false"));
            Assert.Contains("1 ordre venter på båden", ScreenWith("PendingBannerLabel"));
            _fx.Do("tap SLUK ALLE");                                // all off is queued too, light by light
            Assert.True(Sent("POST /api/shelly/command {\"deviceName\":\"shellyplusrgbw-cockpit\",\"componentId\":0,\"kind\":\"light\",\"on\":false"));
            // Neither the direct switch path nor the direct light path was called while remote.
            Assert.DoesNotContain(_fx.Box.Requests, l => l.Contains("switch/0/off") || l.Contains("/light/0 "));
        }
        finally { UiLoop.Invoke(() => remote.SetRemote(false)); }
    }

    [Fact]
    public void Switch_panel_is_renamed_from_the_lights_tab_and_an_empty_name_is_refused()
    {
        Tab("LightsPage");
        ScreenWith("Loftlys");
        _fx.Do("tap REDIGÉR");
        _fx.Do("tap Kontaktknapper");
        Assert.Contains("Dæksprojektør", ScreenWith("SwitchButtonsPage"));
        _fx.Do("tap Redigér");
        _fx.Do("type Dæksprojektør Dækslys");
        _fx.Do("tap Gem");
        Assert.True(Sent("PUT /api/switches/buttons [{\"Id\":\"dk-1\",\"Name\":\"D\\u00E6kslys\""));
        _fx.Do("tap Ny knap");
        // A new button saved with no name shows this message.
        Assert.Contains("Giv knappen et navn.", _fx.Do("tap Gem"));
    }

    // ---- Automations ------------------------------------------------------------------------------------

    [Fact]
    public void Flows_run_a_scene_and_switch_a_flow_off()
    {
        OpenFlows();
        ScreenWith("Cockpitlys ved solnedgang");
        // The scene tile's run button: the last border before the scene's name.
        var lines = _fx.Screen().Split('\n').TakeWhile(l => !l.Contains("\"Ankerlys\"")).ToList();
        // The first token of a screen line is the handle the tap command uses, and the same
        // parsing is repeated elsewhere in these tests.
        var run = lines.Last(l => l.Trim().EndsWith(" Border")).Trim().Split(' ')[0];
        _fx.Do("tap " + run);
        Assert.True(Sent("POST /api/automations/scenes/anker/run"));
        _fx.Do("toggle on");
        Assert.True(Sent("POST /api/automations/save"));
        // Reads the automations as stored on the box after the save, not as the page shows them.
        Assert.False((bool?)JsonNode.Parse(_fx.Box.Stored("api/automations"))!["Flows"]![0]!["Enabled"]);

        // With the box offline the save fails once: one alert, and the switch goes back without saving again.
        _fx.WhileBoxOffline(() =>
        {
            Assert.Contains("[dialog] \"Kunne ikke gemme\"", _fx.Do("toggle off"));
            var screen = _fx.Do("answer OK");
            // A second dialog would mean the switch's rollback tried to save again.
            Assert.DoesNotContain("[dialog]", screen);
            Assert.Contains("Switch off", screen);
        });
    }

    [Fact]
    public void Flows_editor_saves_a_changed_trigger_and_a_new_condition()
    {
        OpenFlows();
        ScreenWith("Cockpitlys ved solnedgang");
        _fx.Do("tap Cockpitlys ved solnedgang");
        // Picks the first Entry after the Forskydning label, which is the offset field of the
        // trigger.
        var offset = ScreenWith("Forskydning").Split('\n').SkipWhile(l => !l.Contains("Forskydning")).First(l => l.Contains("Entry")).Trim().Split(' ')[0];
        _fx.Do($"type {offset} -15");
        _fx.Do("tap Tilføj betingelse");
        _fx.Do("tap Gem");
        Assert.True(Sent("POST /api/automations/save"));
        var flow = JsonNode.Parse(_fx.Box.Stored("api/automations"))!["Flows"]![0]!;
        // The -15 typed in the offset field is stored as OffsetMinutes on the trigger.
        Assert.Equal(-15, (int?)flow["Trigger"]!["OffsetMinutes"]);
        // The condition added with default settings has the type "sun".
        Assert.Equal("sun", (string?)flow["Conditions"]![0]!["Type"]);
        Assert.Contains("AutomationsPage", _fx.Screen());
    }

    [Fact]
    public void Flows_editor_saves_a_time_trigger_as_hours_and_minutes()
    {
        OpenFlows();
        ScreenWith("Cockpitlys ved solnedgang");
        _fx.Do("tap Cockpitlys ved solnedgang");
        var type = ScreenWith("Forskydning").Split('\n').First(l => l.Contains($" Picker \"{Strings.Get("Flows_T_sun")}\"")).Trim().Split(' ')[0];
        _fx.Do($"pick {type} {Strings.Get("Flows_T_time")}");
        var time = ScreenWith(" TimePicker ").Split('\n').First(l => l.Contains(" TimePicker ")).Trim().Split(' ')[0];
        // The time picker shows 22:00 in HH:mm format, the same format the trigger is stored in.
        Assert.Contains($"TimePicker \"{DateTime.Today.AddHours(22):HH:mm}\"", _fx.Do($"type {time} 22:00"));
        _fx.Do("tap Gem");
        Assert.True(Sent("POST /api/automations/save"));
        var trigger = JsonNode.Parse(_fx.Box.Stored("api/automations"))!["Flows"]![0]!["Trigger"]!;
        Assert.Equal("time", (string?)trigger["Type"]);
        Assert.Equal("22:00", (string?)trigger["Time"]);
    }

    [Fact]
    public void Flows_new_scene_gets_a_default_name_a_flow_runs_now_and_is_deleted_after_confirming()
    {
        OpenFlows();
        ScreenWith("Cockpitlys ved solnedgang");
        _fx.Do("tap Ny scene");
        _fx.Do("tap Gem");
        Assert.True(Sent("POST /api/automations/save"));
        Assert.Contains(Strings.Get("Flows_DefaultSceneName"), _fx.Box.Stored("api/automations"));
        _fx.Do("tap Cockpitlys ved solnedgang");
        _fx.Do("tap Kør nu");
        Assert.True(Sent("POST /api/automations/flows/solnedgang/run"));
        _fx.Do("tap Slet");
        _fx.Do("answer Slet");
        // Deletion is saved off the UI loop, so the test waits until the stored automations no
        // longer contain the flow's id.
        Assert.True(Eventually(() => !_fx.Box.Stored("api/automations").Contains("solnedgang")));
    }

    [Fact]
    public void Flows_page_says_so_when_the_box_has_no_automations()
    {
        _fx.Box.Remove("api/automations");
        OpenFlows();
        // Only the text before the first colon is matched, so the error detail the page appends
        // does not matter.
        var failed = Strings.Format("Flows_LoadFailed", "").Split(':')[0];
        Assert.Contains(failed, ScreenWith(failed));
        // Without loaded automations the page offers no new scene.
        Assert.DoesNotContain("Ny scene", _fx.Screen());
    }

    // ---- Victron solar ----------------------------------------------------------------------------------

    [Fact]
    public void Victron_lists_chargers_adds_one_and_removes_one()
    {
        UiLoop.InvokeAsync(() => VictronSolarPage.ShowAsync(Application.Current!.Windows[0].Page!.Navigation, _fx.Get<IApiClient>())).GetAwaiter().GetResult();
        Assert.Contains("Bimini-sol", ScreenWith("Bimini-sol"));
        _fx.Do("tap Fjern");
        _fx.Do("answer Fjern");
        Assert.True(Sent("DELETE /api/victron/chargers/c0:3b:98:12:34:56"));
        // The entries are read in screen order: the MAC, the key and the name of a new charger.
        var entries = _fx.Screen().Split('\n').Where(l => l.Contains(" Entry ")).Select(l => l.Trim().Split(' ')[0]).ToList();
        _fx.Do($"type {entries[0]} c0:3b:98:aa:bb:cc");
        _fx.Do($"type {entries[1]} 0123456789abcdef0123456789abcdef");
        _fx.Do($"type {entries[2]} Agter");
        _fx.Do("tap Gem");
        // The body is checked in the order mac, name, key, which differs from the order the fields
        // were typed in.
        Assert.True(Sent("POST /api/victron/chargers {\"mac\":\"c0:3b:98:aa:bb:cc\",\"name\":\"Agter\",\"key\":\"0123456789abcdef0123456789abcdef\"}"));
    }

    // ---- Media tab ----------------------------------------------------------------------------------------

    [Fact]
    public void Media_shows_the_player_and_sends_its_commands()
    {
        var media = Tab("MediaView");
        // The property is set through reflection because Tab returns a plain View. It is set back
        // to false at the end of the test.
        UiLoop.Invoke(() => media.GetType().GetProperty("IsActiveTab")!.SetValue(media, true));
        var screen = ScreenWith("Sejlervise");
        Assert.Contains("\"Kaptajnen\"", screen);
        Assert.Contains("#TrackLabel \"Nr. 2 af 11\"", screen);
        Assert.Contains("Slider value=12", screen);
        _fx.Do("tap PlayButton");
        Assert.True(Sent("POST /api/media/0/command {\"action\":\"pause\""));
        _fx.Do("tap FM");
        Assert.True(Sent("POST /api/media/0/command {\"action\":\"source\",\"value\":0"));
        // The volume slider is the first line on the screen showing a slider value.
        _fx.Do("slide " + _fx.Screen().Split('\n').First(l => l.Contains(" Slider value=")).Trim().Split(' ')[0] + " 15");
        Assert.True(Sent("POST /api/media/0/command {\"action\":\"volume\",\"value\":15,\"zone\":0}"));
        // After the poll that follows, the status must still read SLUKKET, so the poll does not
        // undo the power-off.
        _fx.Do("tap PowerButton");                   // off, and still off when the box is polled
        Assert.True(Sent("POST /api/media/0/command {\"action\":\"power-off\""));
        Poll();
        Assert.Contains("#StatusLabel \"SLUKKET\"", _fx.Screen());
        UiLoop.Invoke(() => media.GetType().GetProperty("IsActiveTab")!.SetValue(media, false));
    }

    [Fact]
    public void Media_without_a_player_says_so()
    {
        var media = Tab("MediaView");
        // The media data is removed after the view is built but before it is made active.
        _fx.Box.Remove("api/media");
        UiLoop.Invoke(() => media.GetType().GetProperty("IsActiveTab")!.SetValue(media, true));
        Assert.Contains("Ingen afspiller fundet", ScreenWith("NoPlayerLabel"));
        UiLoop.Invoke(() => media.GetType().GetProperty("IsActiveTab")!.SetValue(media, false));
    }
}
