using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;
using Microsoft.Maui.Storage;
using Seltabex.Display.Pages;
using Seltabex.Display.Services;

namespace Seltabex.Display.Tests;

/// <summary>Settings: the overlay MainPage opens (boat, mode, alarms, screen, access code, licence, reboot) and the
/// alarms list behind it, against the box stand-in.</summary>
[Collection("app")]
public class SettingsTests : IDisposable
{
    readonly AppFixture _app;
    readonly SettingsPage _page;

    public SettingsTests(AppFixture app)
    {
        _app = app;
        _app.Box.ClearRequests();
        // As the side menu does: MainPage.OnSettingsRequested (access guard, then Show on its hosted overlay).
        var main = UiLoop.Invoke(() => Descendants(Application.Current!.Windows[0].Page!).OfType<Page>()
            .First(p => p.GetType().GetMethod("OnSettingsRequested", BindingFlags.Instance | BindingFlags.NonPublic) != null));
        UiLoop.Invoke(() => main.GetType().GetMethod("OnSettingsRequested", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(main, new object?[] { null, EventArgs.Empty }));
        _app.Screen();
        _page = UiLoop.Invoke(() => Descendants(main).OfType<SettingsPage>().First());
        Assert.True(_page.IsShown);
    }

    public void Dispose()
    {
        _app.CloseModals();
        UiLoop.InvokeAsync(() => _page.CloseAsync()).GetAwaiter().GetResult();
        _app.Screen();
    }

    static IEnumerable<Element> Descendants(Element e) =>
        new[] { e }.Concat(e.ChildElements().SelectMany(Descendants))
            .Concat(e is Shell s && s.CurrentPage is { } cp ? Descendants(cp) : Array.Empty<Element>());

    /// <summary>The screen number of the first element in the settings overlay whose line shows the text
    /// ("text", #name or what the line starts with: "Switch off"), not the section heading.</summary>
    string Num(string text)
    {
        var lines = _app.Screen().Split('\n');
        int start = Array.FindIndex(lines, l => l.TrimStart().Split(' ').ElementAtOrDefault(1) == "SettingsPage");
        int indent = lines[start].Length - lines[start].TrimStart().Length;
        foreach (var l in lines.Skip(start + 1).TakeWhile(l => l.Length - l.TrimStart().Length > indent))
            if (!l.Contains("#SectionHeading") && (l.Contains($"\"{text}\"") || l.Contains("#" + text) || l.TrimStart().Split(' ', 2)[1].StartsWith(text)))
                return l.Trim().Split(' ')[0];
        throw new Xunit.Sdk.XunitException($"'{text}' is not in the settings overlay:\n{string.Join('\n', lines)}");
    }

    // A settings row answers its tap after a short flash.
    string Tap(string text) { var s = _app.Do("tap " + Num(text)); Thread.Sleep(300); return _app.Screen(); }

    /// <summary>A value of what the box stored on path (property names in either case).</summary>
    string? Stored(string path, params string[] names)
    {
        JsonNode? n = JsonNode.Parse(_app.Box.Stored(path));
        foreach (var name in names)
            n = n?.AsObject().FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        return n?.ToString();
    }

    static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 50 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    [Fact]
    public void Boat_info_comes_from_the_box_and_an_edited_name_is_saved()
    {
        Tap("Båd");
        _app.Do($"type {Num("Havørnen")} Søløven");
        WaitFor(() => Stored("api/settings/boat", "boatName") == "Søløven");
        Assert.True(_app.Box.Received("PUT", "api/alarms/settings"));
    }

    [Fact]
    public void A_boat_mode_row_sends_the_mode_and_moves_the_check()
    {
        Tap("Båd");
        Tap("Ude");
        WaitFor(() => Stored("api/alarms/settings", "mode") == "1");
        Assert.True(UiLoop.Invoke(() => _page.FindByName<Controls.SettingsRow>("ModeAwayRow").IsChecked));
        Tap("Hjemme");
        WaitFor(() => Stored("api/alarms/settings", "mode") == "0");
    }

    [Fact]
    public void An_alarm_row_opens_its_sub_section_whose_switch_is_saved()
    {
        Tap("Alarmer");
        var screen = Tap("Geofence");
        Assert.Contains("#GeofenceSub", screen);
        Assert.Contains("\"55,68750, 12,60120\"", screen);
        _app.Do("toggle " + Num("Switch off"));
        WaitFor(() => Stored("api/alarms/settings", "geofence", "enabled") == "true");
        UiLoop.InvokeAsync(() => _page.BackAsync()).GetAwaiter().GetResult();
        Assert.Contains("#AlarmsSection", _app.Screen());
    }

    [Fact]
    public void Screen_settings_are_kept_on_the_tablet()
    {
        Tap("Skærm");
        _app.Do($"pick {Num("BorderlessPicker")} 2");
        Assert.Equal(300, _app.Get<ISettingsService>().GetScreensaverTimeoutSeconds());
        var keep = _app.Get<ISettingsService>().GetKeepScreenOn();
        _app.Do("toggle " + Num(keep ? "Switch on" : "Switch off"));
        Assert.Equal(!keep, _app.Get<ISettingsService>().GetKeepScreenOn());
    }

    [Fact]
    public void The_access_code_refuses_a_short_code_then_closes_the_settings_with_a_good_one()
    {
        Tap("Adgang");
        Tap("Lås med kode");
        _app.Do("type CodeEntry 12");
        Assert.Contains("\"Koden er for kort.\"", _app.Screen());
        Assert.False(_app.Box.Received("POST", "api/access"));

        Tap("Lås med kode");
        _app.Do("type CodeEntry 1234");
        _app.Do("type CodeEntry 1234");
        WaitFor(() => _app.Box.Received("POST", "api/access"));
        Assert.Equal("true", Stored("api/access", "closed"));
        Assert.Contains("\"Låst\"", _app.Screen());
        // Open again for the other tests.
        Tap("Lås op");
        _app.Do("type CodeEntry 1234");
        WaitFor(() => _app.Screen().Contains("\"Åben\""));
    }

    [Fact]
    public void Licence_reset_stays_refused_by_the_box_and_offers_the_app_alone()
    {
        Tap("Licens");
        Assert.Contains("#ResetLicenseButton \"Nulstil\" [disabled]", _app.Screen());
        _app.Do("toggle ResetLicenseCheckBox");
        _app.Do("tap ResetLicenseButton");
        _app.Do("answer Nulstil");
        WaitFor(() => _app.Box.Received("POST", "api/license/reset"));
        WaitFor(() => _app.Screen().Contains("\"Kun appen\""));
        _app.Do("answer Annullér");
    }

    [Fact]
    public void Reboot_asks_first_then_asks_the_box()
    {
        Tap("Software");
        Tap("Genstart Seltabex");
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
        _app.Do("tap Luk alarmen");
        Thread.Sleep(300);
        _app.Do("answer Luk alarmen");
        WaitFor(() => _app.Box.Received("POST", "api/alarms/dismiss"));
    }

    [Fact]
    public void Without_a_history_on_the_box_the_alarms_list_falls_back_to_the_active_alarms()
    {
        var history = _app.Box.Stored("api/alarms/history");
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
}
