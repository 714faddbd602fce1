using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;

namespace Seltabex.Display.Tests;

/// <summary>The start: WinUI App → MauiProgram → App → window → AppShell → MainPage, against the box stand-in.</summary>
[Collection("app")]
public sealed class StartTests(AppFixture app)
{
    static Page Main => UiLoop.Invoke(() => ((Shell)Application.Current!.Windows[0].Page!).CurrentPage);

    static T Named<T>(string name) where T : Element => UiLoop.Invoke(() => Main.FindByName<T>(name));

    static bool Visible(string name) => UiLoop.Invoke(() => Named<VisualElement>(name).IsVisible);

    /// <summary>Waits (settling the UI loop) until the condition holds, at most ~10 s.</summary>
    static bool Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 20 && !condition(); i++) UiLoop.Settle(TimeSpan.FromMilliseconds(500));
        return condition();
    }

    [Fact]
    public void Start_opens_MainPage_from_the_services_and_shows_the_startup_notice_until_acknowledged()
    {
        Assert.Equal("Seltabex.Display.App", Application.Current!.GetType().FullName);
        Assert.Equal("Seltabex.Display.AppShell", Application.Current.Windows[0].Page!.GetType().FullName);
        Assert.Same(app.Services.GetService(Main.GetType()), Main);

        Assert.Contains("Jeg har forstået", app.Screen());
        Assert.True(Visible("StartupNotice"));
        var after = app.Do("tap Jeg har forstået");
        Assert.Contains("clicked", after);
        Assert.False(Visible("StartupNotice"));
    }

    [Fact]
    public void Licence_gate_shows_because_the_box_refuses_the_licence_and_holds()
    {
        Assert.True(Eventually(() => Visible("LicenseGate")));
        Assert.True(app.Box.Received("GET", "api/live"));

        // Behind the gate nothing can be reached: tabs and menu are covered (also once the notice is read).
        if (Visible("StartupNotice")) app.Do("tap Jeg har forstået");
        Assert.Contains("covered", app.Do("tap MapTabLabel"));
        Assert.Contains("covered", app.Do("tap MapMenuTabLabel"));

        // A fresh poll asks the box again; it still refuses, so the gate stays.
        app.Box.ClearRequests();
        var polling = app.Get<Seltabex.Display.Services.DataPollingService>();
        UiLoop.InvokeAsync(() => polling.RefreshNowAsync()).GetAwaiter().GetResult();
        app.Screen();
        Assert.True(app.Box.Received("GET", "api/live"));
        Assert.True(Visible("LicenseGate"));
    }

    [Fact]
    public void Live_data_from_the_box_reaches_MainPage_views()
    {
        // The boat's name from the box heads the top bar.
        Assert.True(Eventually(() => UiLoop.Invoke(() => Named<ContentView>("AppTopBar").FindByName<Label>("TitleLabel").Text) == "Havørnen"));
        // The active alarm from api/live shows in the alarm banner.
        Assert.True(Visible("AlarmBanner"));
        Assert.Contains("Startbatteri 11,9 V", UiLoop.Invoke(() => Named<Label>("AlarmBannerLabel").Text));
        // The Lights tab is offered because the box reports Shelly devices.
        Assert.True(Visible("LightsTabRoot"));
    }
}
