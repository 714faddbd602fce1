/*
 * Builds parts of the route info page in code and handles its actions: small stat and divider
 * views, a row of round action buttons, a hazard summary line and the sharing of a trip plan. A
 * speed edit redraws the stats, timeline and legs at once and restarts a one-shot dispatcher
 * timer. The route is then saved through the API only after typing pauses for SpeedSaveDelay, and
 * only if the parsed speed differs from the stored one. Route warnings are fetched through the API
 * into _warnings before the timeline is rebuilt, and the hazard summary stays hidden until that
 * fetch has succeeded. Most buttons pass a request event to CloseAndAsync.
 */
using CommunityToolkit.Mvvm.Messaging;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Seltabex.Display.Core;
using Check = Microsoft.Maui.Controls.CheckBox;

namespace Seltabex.Display.Views;

public partial class RouteInfoPage : ContentPage
{
    /// <summary>
    /// Returns a small label above a large bold value, each with a light and a dark theme colour so
    /// the block follows theme changes without being rebuilt.
    /// </summary>
    private static View Stat(string label, string value)
    {
        var titel = new Label { Text = label, FontSize = 13 };
        titel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6880"), Color.FromArgb("#8A9AB8"));
        var vaerdi = new Label { Text = value, FontSize = 22, FontAttributes = FontAttributes.Bold };
        vaerdi.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        var stak = new VerticalStackLayout { Spacing = 2 };
        stak.Children.Add(titel);
        stak.Children.Add(vaerdi);
        return stak;
    }

    private static View Divider()
    {
        // A vertical rule one unit wide, with a margin of 6 at the top and bottom to inset it from
        // its row.
        var streg = new BoxView { WidthRequest = 1, Margin = new Thickness(0, 6) };
        streg.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#DCE0EA"), Color.FromArgb("#2A3350"));
        return streg;
    }

    private void OnSpeedChanged(object sender, TextChangedEventArgs e)
    {
        // While _fillingFields is true the change is ignored, so it starts no redraw and no save
        // timer.
        if (_fillingFields)
        {
            return;
        }

        // The views that depend on speed are refreshed on every keystroke, while the save below
        // waits.
        RenderStats();
        BuildTimeline();
        BuildLegs();
        ClearPinnedAlternatives();
        UpdateDepartureSummary();
        ScheduleForecast();

        // The timer is created once and reused. Stop followed by Start restarts its countdown, so
        // with IsRepeating false only one save runs, SpeedSaveDelay after the last keystroke;
        // three quick keystrokes give one save.
        if (_speedSaveTimer == null)
        {
            _speedSaveTimer = Dispatcher.CreateTimer();
            _speedSaveTimer.Interval = SpeedSaveDelay;
            _speedSaveTimer.IsRepeating = false;
            _speedSaveTimer.Tick += (_, _) => _ = SaveSpeedAsync();
        }
        _speedSaveTimer.Stop();
        _speedSaveTimer.Start();
    }

    private async Task SaveSpeedAsync()
    {
        // Stopping first means a tick that is still pending does not start a second save.
        _speedSaveTimer?.Stop();
        double? fart = MapPage.ParseSpeed(SpeedEntry.Text);
        // Both sides are nullable doubles and null equals null, so clearing an already unset speed
        // also skips the API call.
        if (fart == _route.SpeedKnots)
        {
            return;
        }

        // The name, waypoints and departure are sent unchanged; only the speed can differ.
        var gemt = await _api.UpdateRoutePlanAsync(_route.Id, _route.Name, _route.Waypoints, fart, default, _route.DepartureUtc);
        if (gemt == null)
        {
            // On failure _route keeps the old speed, so the next timed save compares against it
            // again and retries.
            ShowError(_api.LastError ?? Strings.Get("MapPage_RutenKunneIkkeGemmes"));
            return;
        }

        // The returned plan replaces _route so later comparisons use the saved speed, and
        // RouteSaved passes the update to listeners.
        _route = gemt;
        RouteSaved?.Invoke(this, gemt);
    }

    private void BuildActions()
    {
        // Colours are read from the theme once at build time, not bound, so a theme change needs
        // another call to BuildActions.
        bool moerk = Application.Current?.RequestedTheme == AppTheme.Dark;
        var accent = moerk ? Color.FromArgb("#C8A96E") : Color.FromArgb("#D97706");
        var roed = Color.FromArgb("#D4374A");
        var knapper = new List<View>();
        bool remote = _remote.IsRemote;

        // On a remote display the navigation button is left out, giving five buttons instead of
        // six, and the label and trip test row below switch visibility.
        if (!remote)
        {
            // The button shows stop when the store's active navigation is this route and start
            // otherwise, and it is the only filled button.
            bool aktiv = _store.Navigation?.RouteId == _route.Id;
            knapper.Add(ActionButton("F1 M12 2 L19.5 21 L12 16.6 L4.5 21 Z",
                Strings.Get(aktiv ? "MapPage_StopKort" : "MapPage_StartKort"),
                Color.FromArgb(aktiv ? "#B3140F" : "#2E9E5B"), true,
                () => CloseAndAsync(NavigateRequested)));
        }
        knapper.Add(ActionButton("F1 M7 4 L20 12 L7 20 Z",
            Strings.Get("RouteInfo_Sejl"), accent, false,
            () => CloseAndAsync(SailRequested)));
        knapper.Add(ActionButton("F1 M3 17.2 V21 H6.8 L18 9.8 L14.2 6 Z M20.7 7.1 C21.1 6.7 21.1 6.1 20.7 5.7 L18.3 3.3 C17.9 2.9 17.3 2.9 16.9 3.3 L15.1 5.1 L18.9 8.9 Z",
            Strings.Get("RoutePlans_Redigér"), accent, false,
            () => CloseAndAsync(EditRequested)));
        knapper.Add(ActionButton("F1 M11 3.6 H13 V14.4 H11 Z M12 1.6 L17.2 6.8 L15.8 8.2 L12 4.4 L8.2 8.2 L6.8 6.8 Z M4 11 H6 V20 H18 V11 H20 V22 H4 Z",
            "GPX", accent, false,
            () => ExportAsync()));
        knapper.Add(ActionButton("F1 M12 2.5 A4 4 0 1 1 11.99 2.5 Z M4.5 17.5 C4.5 13.6 7.9 11.4 12 11.4 C16.1 11.4 19.5 13.6 19.5 17.5 Z M2 20 C4 18.6 6 18.6 8 20 C10 21.4 12 21.4 14 20 C16 18.6 18 18.6 20 20 L22 20 L22 21.8 L20 21.8 C18 20.4 16 20.4 14 21.8 C12 23.2 10 23.2 8 21.8 C6 20.4 4 20.4 2 21.8 Z",
            Strings.Get("RouteInfo_DelTur"), accent, false,
            () => _ = ShareTripAsync()));
        knapper.Add(ActionButton("F0 M9 2.6 H15 V4.4 H20.4 V6.6 H3.6 V4.4 H9 Z M5.4 7.6 H18.6 L17.4 22 H6.6 Z M9 10 H10.6 V19.4 H9 Z M13.4 10 H15 V19.4 H13.4 Z",
            Strings.Get("RouteInfo_Slet"), roed, false,
            () => CloseAndAsync(DeleteRequested)));

        // The grid is cleared and rebuilt with one equal star column per button, so repeated calls
        // never stack old buttons.
        ActionsGrid.Children.Clear();
        ActionsGrid.ColumnDefinitions.Clear();
        for (int i = 0; i < knapper.Count; i++)
        {
            ActionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            ActionsGrid.Add(knapper[i], i, 0);
        }

        RemoteNavigationLabel.IsVisible = remote;
        TripTestRow.IsVisible = !remote;
    }

    private async Task ShareTripAsync()
    {
        TripPlanInfo? plan = null;
        // An arrival is planned only when a speed is set and there are at least two waypoints;
        // otherwise the share page gets a null plan.
        if (Fart is { } fart && _route.Waypoints.Count >= 2)
        {
            // The summed leg metres divided by 1852 give nautical miles, and dividing by knots
            // gives hours: 37040 m is 20 nm, and at 5 knots the arrival is 4 hours after Afgang,
            // converted to UTC.
            double meter = MapPage.RouteLegs(_route).Sum(l => l.Item1);
            var slut = _route.Waypoints[^1];
            plan = new TripPlanInfo(DestinationName(), slut.Latitude, slut.Longitude,
                Afgang.AddHours(meter / 1852 / fart).ToUniversalTime());
        }

        await ShareTripPage.ShowAsync(Navigation, _api, _store.BoatName,
            _services.GetRequiredService<TranslationService>().CurrentLanguage, plan);
    }

    /// <summary>
    /// A filled button gets a solid circle with a white icon, and any other button a ring 2 wide
    /// with the icon in its colour. A size of 56 with radius 28 makes a circle, and the tap is on
    /// the whole stack, so the label also responds.
    /// </summary>
    private static View ActionButton(string icon, string tekst, Color farve, bool filled, Action tryk)
    {
        var cirkel = new Border
        {
            WidthRequest = 56,
            HeightRequest = 56,
            StrokeShape = new RoundRectangle { CornerRadius = 28 },
            StrokeThickness = filled ? 0 : 2,
            Stroke = farve,
            BackgroundColor = filled ? farve : Colors.Transparent,
            HorizontalOptions = LayoutOptions.Center,
            Content = Icon(icon, filled ? Colors.White : farve, 24),
        };
        var label = new Label
        {
            Text = tekst,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = farve,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        var knap = new VerticalStackLayout { Spacing = 6 };
        knap.Children.Add(cirkel);
        knap.Children.Add(label);
        knap.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(tryk) });
        return knap;
    }

    private async Task LoadWarningsAsync()
    {
        // Fewer than two waypoints form no leg, so nothing is checked and the status label is left
        // alone.
        if (_route.Waypoints.Count < 2)
        {
            return;
        }

        TimelineStatusLabel.Text = Strings.Get("RouteInfo_Tjekker");
        TimelineStatusLabel.IsVisible = true;
        var advarsler = await _api.CheckRouteAsync(_route.Waypoints, _kontur, _dybgang, default);
        // On failure the label stays visible with the error, and _warnings keeps its previous
        // value.
        if (advarsler == null)
        {
            TimelineStatusLabel.Text = Strings.Format("RouteInfo_KunneIkkeTjekkes", _api.LastError ?? "-");
            return;
        }

        TimelineStatusLabel.IsVisible = false;
        _warnings = advarsler;
        BuildTimeline();
    }

    /// <summary>
    /// Takes the last waypoint's name, then _destinationMarina, then the text after the last " til
    /// " in the route name, or else the whole route name. For "A til B", i is 1 and i + 5 is 6,
    /// which is below the length of 7, so "B" is returned.
    /// </summary>
    private string DestinationName()
    {
        var slut = _route.Waypoints[^1];
        if (!string.IsNullOrWhiteSpace(slut.Name))
        {
            return slut.Name;
        }
        if (_destinationMarina is { } marina)
        {
            return marina;
        }

        int i = _route.Name.LastIndexOf(" til ", StringComparison.OrdinalIgnoreCase);
        // A match at the start has nothing before it, and a match at the end has nothing after it,
        // so either case uses the full name.
        if (i <= 0 || i + 5 >= _route.Name.Length)
        {
            return _route.Name;
        }
        return _route.Name[(i + 5)..].Trim();
    }

    private void RenderHazardSummary(int advarsler, int noter)
    {
        // The summary stays hidden until warnings have loaded, so "no warnings" never shows before
        // a check.
        if (_warnings == null)
        {
            HazardSummaryLabel.IsVisible = false;
            return;
        }

        bool moerk = Application.Current?.RequestedTheme == AppTheme.Dark;
        // Warnings outrank notes. The pair (2, 5) shows the warning count in red, (0, 3) shows
        // three notes in blue, and (0, 0) or negative counts fall to the green no-warnings text.
        var (tekst, farve) = advarsler switch
        {
            > 1 => (Strings.Format("RouteInfo_AdvarslerN", advarsler), Color.FromArgb(moerk ? "#FF7A7A" : "#C62828")),
            1 => (Strings.Get("RouteInfo_Advarsel1"), Color.FromArgb(moerk ? "#FF7A7A" : "#C62828")),
            0 when noter > 0 => (Strings.Format("RouteInfo_NoterN", noter), Color.FromArgb(moerk ? "#8FB4F0" : "#1E6FD9")),
            _ => (Strings.Get("RouteInfo_IngenAdvarsler"), Color.FromArgb(moerk ? "#5FD08A" : "#1E7E3C")),
        };
        HazardSummaryLabel.Text = tekst;
        HazardSummaryLabel.TextColor = farve;
        HazardSummaryLabel.IsVisible = true;
    }

    private async void OnHazardSummaryTapped(object sender, TappedEventArgs e)
    {
        // Scrolls with animation until the top of the timeline section is at the top of the view.
        await PageScroll.ScrollToAsync(TimelineSection, ScrollToPosition.Start, true);
    }
}
