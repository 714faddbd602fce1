/*
 * Tests the settings overlay and the pages it opens against the app's shared box. The constructor
 * resolves SettingsPage by reflection from the app's services and drives it through dynamic,
 * hosting it in a grid beside an UpdateFlowOverlay. Tests tap rows by their text, using Num to
 * find element numbers inside the overlay's part of the rendering. They then check what the
 * auto-save stored on the box (Stored) or the box's request log. The constructor snapshots the
 * stored JSON of the auto-saved paths, and Dispose closes the overlay and serves the snapshots
 * back.
 */
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;
using Seltabex.Display.Services;

namespace Seltabex.Display.Tests;

/// <summary>Settings: the overlay MainPage hosts (boat, mode, alarms, screen, weather place, connection, access code,
/// licence, reboot) and the pages it opens (alarms, SMS, radar modules, Wi-Fi), and the assistant, against the box
/// stand-in. What the auto-save rewrites on the box is put back after each test (the box is shared by the run).</summary>
[Collection("app")]
public class SettingsTests : IDisposable
{
    readonly AppFixture _app;
    // Seltabex.Display.Pages.SettingsPage (dynamic: the overlay may still be work in progress).
    readonly dynamic _page;
    // What the settings' auto-save rewrites on the box, put back after each test.
    static readonly string[] Saved = { "api/settings/boat", "api/alarms/settings", "api/settings/weather", "api/sensor-names" };
    /// <summary>
    /// Holds the JSON of each Saved path, taken before the test; it shares indexes with Saved.
    /// </summary>
    readonly string[] _before;

    public SettingsTests(AppFixture app)
    {
        _app = app;
        _app.Box.ClearRequests();
        // The snapshot is taken before the overlay opens, so nothing it saves is included.
        _before = Saved.Select(_app.Box.Stored).ToArray();
        // Behind the licence gate: the overlay from the app's services (as MainPage gets it), hosted on a page of its own.
        var type = typeof(Seltabex.Display.Core.Strings).Assembly.GetType("Seltabex.Display.Pages.SettingsPage", true)!;
        _page = UiLoop.Invoke(() => (View)_app.Services.GetService(type)!);
        // MainPage hosts the update flow above the overlay and hands it over.
        var flow = UiLoop.Invoke(() => new Views.UpdateFlowOverlay(_app.Get<IApiClient>()));
        // UpdateFlow is set before Show so the overlay can hand update work to the flow hosted
        // beside it.
        UiLoop.Invoke(() => { _page.UpdateFlow = flow; });
        // Both views share one grid, so the update flow is drawn over the settings.
        _app.Open(new ContentPage { Content = new Grid { Children = { (View)_page, flow } } });
        UiLoop.Invoke(() => { _page.Show(); });
        _app.Screen();
        Assert.True((bool)_page.IsShown);
    }

    public void Dispose()
    {
        // The overlay is closed before the snapshots are served back, so anything it writes on
        // closing is overwritten by the saved state.
        UiLoop.InvokeAsync(() => (Task)_page.CloseAsync()).GetAwaiter().GetResult();
        _app.CloseModals();
        _app.Screen();
        for (int i = 0; i < Saved.Length; i++) _app.Box.Serve(Saved[i], _before[i]);
    }

    /// <summary>The screen number of the first element in the settings overlay whose line shows the text
    /// ("text", #name or what the line starts with: "Switch off"), not the section heading.</summary>
    string Num(string text)
    {
        var lines = _app.Screen().Split('\n');
        // Finds the SettingsPage line (its second token is the type). Only lines indented deeper
        // than it, which form its subtree, are searched, so matches in other pages are ignored.
        int start = Array.FindIndex(lines, l => l.TrimStart().Split(' ').ElementAtOrDefault(1) == "SettingsPage");
        int indent = lines[start].Length - lines[start].TrimStart().Length;
        // A line matches on the quoted text, on #name, or when its type part starts with the text.
        // For example, "Switch off" matches a line "17 Switch off …", and the number 17 is
        // returned. Section headings are skipped so a tap lands on the row.
        foreach (var l in lines.Skip(start + 1).TakeWhile(l => l.Length - l.TrimStart().Length > indent))
            if (!l.Contains("#SectionHeading") && (l.Contains($"\"{text}\"") || l.Contains("#" + text) || l.TrimStart().Split(' ', 2)[1].StartsWith(text)))
                return l.Trim().Split(' ')[0];
        throw new Xunit.Sdk.XunitException($"'{text}' is not in the settings overlay:\n{string.Join('\n', lines)}");
    }

    /// <summary>The screen number of the first line starting with the type after the line showing label.</summary>
    string After(string label, string type)
    {
        // Skips past the line showing the quoted label and returns the first later line whose type
        // part starts with type. Unlike Num, this search is not limited to the overlay.
        var lines = _app.Screen().Split('\n').SkipWhile(l => !l.Contains($"\"{label}\"")).Skip(1);
        return lines.First(l => l.TrimStart().Split(' ', 2)[1].StartsWith(type)).Trim().Split(' ')[0];
    }

    // A settings row answers its tap after a short flash.
    string Tap(string text) { _app.Do("tap " + Num(text)); Thread.Sleep(300); return _app.Screen(); }

    /// <summary>A value of what the box stored on path (property names in either case).</summary>
    string? Stored(string path, params string[] names)
    {
        // Walks the stored JSON one property at a time, ignoring case, and gives null as soon as
        // one is missing. ToString yields the bare value, such as "true", "1" or an unquoted
        // string.
        JsonNode? n = JsonNode.Parse(_app.Box.Stored(path));
        foreach (var name in names)
            n = n?.AsObject().FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        return n?.ToString();
    }

    static void WaitFor(Func<bool> condition)
    {
        // Checks for up to five seconds (50 × 100 ms), then asserts once more so a timeout fails
        // the test.
        for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    [Fact]
    public void Boat_info_comes_from_the_box_and_an_edited_name_is_saved()
    {
        Tap("Båd");
        // The name entry is the first borderless entry after the "Navn" label.
        var name = After("Navn", "BorderlessEntry");
        Assert.Contains("\"Havørnen\"", _app.Screen().Split('\n').First(l => l.TrimStart().StartsWith(name + " ")));
        _app.Do($"type {name} Søløven");
        // There is no save button; typing alone triggers the auto-save of the boat settings.
        WaitFor(() => Stored("api/settings/boat", "boatName") == "Søløven");
        // The same edit also writes the alarm settings.
        Assert.True(_app.Box.Received("PUT", "api/alarms/settings"));
        // A sensor renamed here is the name on its Boat tab card after the next poll.
        _app.Do($"type {_app.Screen().Split('\n').First(l => l.Contains("Entry \"Husbatteri\"")).Trim().Split(' ')[0]} Forbrug");
        WaitFor(() => _app.Box.Stored("api/sensor-names").Contains("Forbrug"));
        _app.CloseModals();
        // Walks the whole element tree under MainPage to find the battery cards' name labels.
        IEnumerable<Element> All(Element e) => e.ChildElements().Where(c => c != null).SelectMany(All).Prepend(e);
        List<string> Cards() => UiLoop.Invoke(() => All(_app.Main).OfType<Label>().Where(l => l.StyleId == "bat-name").Select(l => l.Text).ToList());
        WaitFor(() => { _app.PollNow(); return Cards().Contains("Forbrug"); });   // the battery card redraws every 4th poll
        Assert.Contains("Forbrug", Cards());
    }

    [Fact]
    public void A_boat_mode_row_sends_the_mode_and_moves_the_check()
    {
        // "Ude" stores mode 1 and "Hjemme" mode 0, and the check mark moves to the row that was
        // tapped.
        Tap("Båd");
        Tap("Ude");
        WaitFor(() => Stored("api/alarms/settings", "mode") == "1");
        Assert.True(UiLoop.Invoke(() => ((Element)_page).FindByName<Controls.SettingsRow>("ModeAwayRow").IsChecked));
        Tap("Hjemme");
        WaitFor(() => Stored("api/alarms/settings", "mode") == "0");
    }

    [Fact]
    public void Closing_the_settings_keeps_the_box_alarm_settings()
    {
        // MainPage's own overlay: its view model was built with MainPage, before the first poll.
        dynamic page = UiLoop.Invoke(() => ((Element)_app.Main).FindByName<ContentView>("SettingsHost").Content);
        _app.OpenTab((View)page);
        UiLoop.Invoke(() => { page.Show(); });
        Tap("Båd");
        Tap("Ude");
        UiLoop.InvokeAsync(() => (Task)page.CloseAsync()).GetAwaiter().GetResult();
        // Closing writes the new mode but keeps the other alarm settings the box already held,
        // including the existing low-battery rule, geofence centre and emergency contact.
        Assert.Equal("1", Stored("api/alarms/settings", "mode"));
        Assert.Contains("11.8", Stored("api/alarms/settings", "lowBatteryRules"));
        Assert.Contains("lb-0", Stored("api/alarms/settings", "lowBatteryRules"));   // the same rule, not a new one
        Assert.Equal("55.6875", Stored("api/alarms/settings", "geofence", "centerLatitude"));
        Assert.Equal("Mette Sørensen", Stored("api/alarms/settings", "emergencyContact", "name"));
    }

    [Fact]
    public void An_alarm_row_opens_its_sub_section_whose_switch_is_saved()
    {
        Tap("Alarmer");
        var screen = Tap("Geofence");
        Assert.Contains("#GeofenceSub", screen);
        Assert.Contains("\"55,68750, 12,60120\"", screen);
        // The geofence switch is the first switch in the overlay that is off.
        _app.Do("toggle " + Num("Switch off"));
        WaitFor(() => Stored("api/alarms/settings", "geofence", "enabled") == "true");
        // screen was captured before the slide, so it shows the starting radius and the slider's
        // range.
        Assert.Contains("Slider value=150 (25..2000)", screen);
        _app.Do($"slide {Num("Slider")} 600");
        WaitFor(() => Stored("api/alarms/settings", "geofence", "radiusMeters") == "600");
        // BackAsync leaves the sub-section for its parent alarms section.
        UiLoop.InvokeAsync(() => (Task)_page.BackAsync()).GetAwaiter().GetResult();
        Assert.Contains("#AlarmsSection", _app.Screen());

        // Reopened after the next poll: the radius the box keeps.
        UiLoop.InvokeAsync(() => (Task)_page.CloseAsync()).GetAwaiter().GetResult();
        _app.PollNow();
        UiLoop.Invoke(() => { _page.Show(); });
        Tap("Alarmer");
        Assert.Contains("Slider value=600 (25..2000)", Tap("Geofence"));
    }

    [Fact]
    public void Screen_settings_are_kept_on_the_tablet()
    {
        Tap("Skærm");
        // Picker index 2 is the 300-second screensaver timeout, stored on the tablet rather than
        // the box.
        _app.Do($"pick {Num("BorderlessPicker")} 2");
        Assert.Equal(300, _app.Get<ISettingsService>().GetScreensaverTimeoutSeconds());
        var keep = _app.Get<ISettingsService>().GetKeepScreenOn();
        // Toggles whichever state the switch is in and checks the stored value flipped. Both
        // settings are then put back because the app's settings are shared across tests.
        _app.Do("toggle " + Num(keep ? "Switch on" : "Switch off"));
        Assert.Equal(!keep, _app.Get<ISettingsService>().GetKeepScreenOn());
        _app.Get<ISettingsService>().SetScreensaverTimeoutSeconds(null);
        _app.Get<ISettingsService>().SetKeepScreenOn(keep);
    }

    [Fact]
    public void The_access_code_refuses_a_short_code_then_closes_the_settings_with_a_good_one()
    {
        Tap("Adgang");
        Tap("Lås med kode");
        // A two-digit code is refused with a message and nothing is sent to the box.
        _app.Do("type CodeEntry 12");
        Assert.Contains("\"Koden er for kort.\"", _app.Screen());
        Assert.False(_app.Box.Received("POST", "api/access"));

        Tap("Lås med kode");
        // The code is typed twice, as entry and confirmation, before the lock request is sent.
        _app.Do("type CodeEntry 1234");
        _app.Do("type CodeEntry 1234");
        WaitFor(() => _app.Box.Received("POST", "api/access"));
        Assert.Equal("true", Stored("api/access", "closed"));
        Assert.Equal("1234", Stored("api/access", "code"));
        // The box reports the lock closed: it stays locked over polls and asks for the code before the settings reopen.
        _app.PollNow(); _app.PollNow();
        Assert.Contains("\"Låst\"", _app.Screen());
        // EnsureEditUnlockedAsync prompts for the code; the test types it and confirms, and the
        // task then completes with true.
        var asked = UiLoop.Invoke(() => _app.Get<AccessCodeService>().EnsureEditUnlockedAsync(true));
        _app.ScreenWith("#CodeEntry");
        _app.Do("type CodeEntry 1234");
        _app.Do("tap ConfirmButton");
        Assert.True(asked.Wait(6000) && asked.Result);
        // Open it for the others.
        UiLoop.InvokeAsync(() => _app.Get<AccessCodeService>().OpenAsync("1234")).GetAwaiter().GetResult();
    }

    [Fact]
    public void Licence_reset_stays_refused_by_the_box_and_offers_the_app_alone()
    {
        Tap("Licens");
        // The reset button stays disabled until its checkbox is ticked.
        Assert.Contains("#ResetLicenseButton \"Nulstil\" [disabled]", _app.Screen());
        _app.Do("toggle ResetLicenseCheckBox");
        _app.Do("tap ResetLicenseButton");
        _app.Do("answer Nulstil");
        WaitFor(() => _app.Box.Received("POST", "api/license/reset"));
        // After the box refuses the reset, the app offers to reset only itself, which the test
        // cancels.
        WaitFor(() => _app.Screen().Contains(Core.Strings.Get("Settings_FactoryResetAppOnly")));
        _app.Do("answer Annullér");
    }

    [Fact]
    public void Reboot_asks_first_then_asks_the_box()
    {
        Tap("Software");
        Tap("Genstart Seltabex");
        // Cancelling the confirmation sends nothing; only a confirmed reboot reaches the box.
        _app.Do("answer Annullér");
        Assert.False(_app.Box.Received("POST", "api/system/reboot"));
        Tap("Genstart Seltabex");
        _app.Do("answer Genstart Seltabex");
        WaitFor(() => _app.Box.Received("POST", "api/system/reboot"));
    }

    [Fact]
    public void The_alarms_list_shows_active_alarms_and_dismisses_one()
    {
        Tap("Alarmer");
        Tap("Alarmer og historik");
        var screen = _app.Screen();
        Assert.Contains("1 AlarmsPage", screen);
        Assert.Contains("\"LowBattery\"", screen);
        // Dismissing asks for confirmation first; the pause lets that prompt appear before it is
        // answered.
        _app.Do("tap Luk alarmen");
        Thread.Sleep(300);
        _app.Do("answer Luk alarmen");
        WaitFor(() => _app.Box.Received("POST", "api/alarms/dismiss"));
    }

    [Fact]
    public void Without_a_history_on_the_box_the_alarms_list_falls_back_to_the_active_alarms()
    {
        var history = _app.Box.Stored("api/alarms/history");
        // With the history endpoint removed, the list is built from the active alarms. The history
        // is served back in finally.
        _app.Box.Remove("api/alarms/history");
        try
        {
            Tap("Alarmer");
            Tap("Alarmer og historik");
            var screen = _app.Screen();
            Assert.Contains("\"Startbatteri 11,9 V", screen);
            Assert.True(_app.Box.Received("GET", "api/alarms/active"));
        }
        finally { _app.Box.Serve("api/alarms/history", history); }
    }

    [Fact]
    public void The_sms_row_shows_the_usage_and_opens_the_credits_page()
    {
        Tap("Alarmer");
        // The usage text comes from the box, so the test waits for it before tapping the row.
        WaitFor(() => _app.Screen().Contains("\"2 af 10 gratis brugt\""));
        Tap("2 af 10 gratis brugt");
        var screen = _app.Screen();
        Assert.Contains("1 SmsCreditsPage", screen);
        Assert.Contains("\"8 af 10\"", screen);
        Assert.Contains("\"50 SMS'er\"", screen);
    }

    [Fact]
    public void The_assistant_asks_the_box_and_shows_its_answer()
    {
        _app.Open(_app.Get<Views.AssistantPage>());
        _app.Do("type QuestionEditor Hvor kan jeg tanke diesel?");
        _app.Do("tap SendBtn");
        WaitFor(() => _app.Screen().Contains("Svanemøllehavnen"));
        Assert.True(_app.Box.Received("POST", "api/assistant/ask"));
    }

    [Fact]
    public void A_radar_module_from_the_box_opens_and_is_renamed()
    {
        Tap("Forbindelse");
        Tap("Radarmoduler");
        // The module line joins the box's fields for the module with "·".
        WaitFor(() => _app.Screen().Contains("\"Radar: Garmin GMR Fantom 18x · 192.168.0.42 · transmit · aktiv\""));
        _app.Do("tap Radarmodul RM-10042");
        WaitFor(() => _app.Screen().Contains("1 RadarModuleDetailPage"));
        // The name entry is found by its current value, the module's default name.
        var entry = _app.Screen().Split('\n').First(l => l.Contains("Entry \"Radarmodul RM-10042\"")).Trim().Split(' ')[0];
        _app.Do($"type {entry} Radar agter");
        _app.Do("tap Gem navn");
        WaitFor(() => _app.Box.Requests.Any(l => l.StartsWith("PUT /api/radar/modules/RM-10042/config") && l.Contains("\"name\":\"Radar agter\"")));
    }

    [Fact]
    public void Pairing_a_radar_module_nearby_says_so_after_the_list_is_refreshed()
    {
        try
        {
            // Adds one nearby module to the served list, and the "pair.POST" key serves the answer
            // to the pair request. finally restores the sample list and removes that answer.
            _app.Box.Serve("api/radar/modules", _app.Box.Stored("api/radar/modules").Replace("\"nearby\": []",
                """ "nearby": [ { "address": "AA:BB:CC:00:20:77", "name": "SELTABEX-RM-2077", "rssi": -60 } ]"""));
            _app.Box.Serve("api/radar/modules/pair.POST", """{ "serial": "RM-2077" }""");
            UiLoop.InvokeAsync(() => Views.RadarModulesPage.ShowAsync(Application.Current!.Windows[0].Page!.Navigation, _app.Get<IApiClient>())).GetAwaiter().GetResult();
            WaitFor(() => _app.Screen().Contains("SELTABEX-RM-2077"));
            _app.Do("tap " + Core.Strings.Get("RadarModules_Pair"));
            Assert.True(_app.Box.Received("POST", "api/radar/modules/pair"));
            Assert.Contains(Core.Strings.Format("RadarModules_Paired", "SELTABEX-RM-2077"), _app.Screen());
        }
        finally { _app.Box.ServeSample("api/radar/modules"); _app.Box.Remove("api/radar/modules/pair.POST"); }
    }

    [Fact]
    public void Ring_112_in_the_mayday_card_calls_112()
    {
        _app.Open(_app.Get<Views.SafetyPage>());
        // Printed captures the app's console output during the tap; the launcher line shows the
        // tel: link it opened.
        var printed = AppFixture.Printed(() => _app.Do("tap " + Core.Strings.Get("Safety_Call112")));
        Assert.Contains("[launcher] open tel:112", printed);
    }

    [Fact]
    public void Switch_wifi_lists_the_box_networks_and_sends_the_chosen_one()
    {
        Tap("Forbindelse");
        Tap("Skift Wi-Fi");
        WaitFor(() => _app.Screen().Contains("\"🔒 Lynetten-Gaest\""));
        _app.Do("tap 🔒 Lynetten-Gaest");
        // The password entry is the empty entry that appears after choosing a network.
        var entry = _app.Screen().Split('\n').First(l => l.Contains("Entry \"\"")).Trim().Split(' ')[0];
        _app.Do($"type {entry} hemmelig1");
        _app.Do("tap Forbind");
        WaitFor(() => _app.Box.Requests.Any(l => l.StartsWith("POST /api/system/wifi/switch") && l.Contains("\"password\":\"hemmelig1\"")));
    }

    [Fact]
    public void A_fixed_weather_place_is_searched_on_the_box_and_saved()
    {
        Tap("Vejr");
        // The position switch is toggled only when the fixed-place form is not already shown.
        if (!_app.Screen().Contains("\"Fast sted\"")) _app.Do("toggle " + After("Brug bådens position", "Switch"));
        _app.Do($"type {After("Søg sted", "BorderlessEntry")} Hels");
        Tap("Søg");
        WaitFor(() => _app.Screen().Contains("Button \"Helsingør\""));
        _app.Do("tap Helsingør");
        WaitFor(() => Stored("api/settings/weather", "fixedLocationName") == "Helsingør, Hovedstaden");
        // A place the box holds that the open settings did not set (as after a restart): reopening reads it, closing keeps it.
        UiLoop.InvokeAsync(() => (Task)_page.CloseAsync()).GetAwaiter().GetResult();
        // The box is given a different place behind the overlay's back. After a poll and a reopen,
        // closing must keep that place rather than write back the earlier one.
        _app.Box.Serve("api/settings/weather", "{\"enabled\":true,\"useBoatPosition\":false,\"fixedLocationName\":\"Skagen\"}");
        _app.PollNow();
        UiLoop.Invoke(() => { _page.Show(); });
        UiLoop.InvokeAsync(() => (Task)_page.CloseAsync()).GetAwaiter().GetResult();
        Assert.Equal("Skagen", Stored("api/settings/weather", "fixedLocationName"));
    }

    [Fact]
    public void Connect_without_an_address_says_so_and_with_the_box_address_connects()
    {
        Tap("Forbindelse");
        var entry = After("Adresse", "BorderlessEntry");
        // "type" with no text clears the entry.
        _app.Do($"type {entry}");
        // Connecting with an empty address is refused with a message.
        Assert.Contains("\"Angiv en adresse.\"", Tap("Forbind"));
        _app.Do($"type {entry} {_app.Box.BaseUrl}");
        Tap("Forbind");
        WaitFor(() => _app.Screen().Contains("\"Forbundet til http://127.0.0.1"));
    }

    [Fact]
    public void A_diagnostics_report_goes_to_the_box_with_the_app_log()
    {
        Tap("Data");
        Tap("Send fejlrapport");
        WaitFor(() => _app.Screen().Contains("\"Diagnosen er sendt til Seltabex.\""));
        Assert.Contains(_app.Box.Requests, l => l.StartsWith("POST /api/diagnostics/send-report") && l.Contains("SELTABEX fejls"));
    }

    [Fact]
    public void A_device_update_the_box_does_not_confirm_ends_as_failed()
    {
        Tap("Software");
        Tap("Opdater til nyeste");
        // The update step shows the installed and offered versions; the box then does not confirm
        // the install, so the update ends as failed.
        Assert.Contains("\"3.14.2 → 3.15.0\"", _app.Screen());
        _app.Do("tap Start opdatering");
        WaitFor(() => _app.Screen().Contains("\"Installationen mislykkedes.\""));
        Assert.True(_app.Box.Received("POST", "api/system/pull-update"));
    }

    [Fact]
    public void Data_section_syncs_boat_data_checks_map_data_and_starts_a_recording()
    {
        Tap("Data");
        Tap("Synkronisér nu");
        WaitFor(() => _app.Box.Received("POST", "api/boatdata/upload-now"));
        Tap("Tjek kortdata");
        WaitFor(() => _app.Screen().Contains("\"Kortdata er opdateret.\""));
        // Picker index 0 is the duration sent as durationSeconds=3600 with the recording request.
        _app.Do($"pick {After("Varighed", "BorderlessPicker")} 0");
        Tap("Start optagelse");
        WaitFor(() => _app.Box.Received("POST", "api/diagnostics/recordings?durationSeconds=3600"));
        WaitFor(() => _app.Screen().Contains("\"Optagelsen er startet.\""));
    }
}
