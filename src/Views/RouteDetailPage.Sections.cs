/*
 * Builds the lower sections of the route detail page (weather, engine, ships and events) from the
 * loaded trip summary, rebuilding each container's children on every call so repeated population
 * doesn't duplicate rows. Each Populate method reads `_summary` with null-conditional access and
 * toggles its section's visibility from what data exists. Ship and event rows with a position get
 * tap handlers that route through FocusAt, which moves the scrub slider to the nearest recorded
 * point and asks the embedded map script to centre there. The map-navigation handler completes a
 * route load that was deferred until the browser page finished loading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

public partial class RouteDetailPage : ContentPage
{
    private void PopulateWeather()
    {
        // Row definitions are cleared along with the children; otherwise each call would append
        // more auto rows to the grid.
        WeatherGrid.Children.Clear();
        WeatherGrid.RowDefinitions.Clear();

        var f = _summary?.Forecast;
        var m = _summary?.Marine;
        var avgWind = _summary?.AvgWindMs;
        var maxWind = _summary?.MaxWindMs;
        var rows = new List<(string Label, string Forecast, string Measured)>();

        // The current text uses the marine value and appends a compass direction only when a
        // direction-to value exists; with no current it shows a dash.
        string forecastCurrent = m?.CurrentKn is double current
            ? Strings.Format("Trip_CurrentValue", current.ToString("0.0"), (m.CurrentDirTo is double dirTo ? Compass(dirTo) : ""))
            : "–";
        // Forecast wind prefers the weather forecast (direction, speed, optional gust) and falls
        // back to the marine wind only when there is no forecast at all.
        string forecastWind = (f != null
            ? $"{Compass(f.WindFromDeg)} {f.WindMs:0} m/s{(f.GustMs == null ? "" : ", " + Strings.Format("Trip_Gust", f.GustMs.Value.ToString("0")))}"
            : ((m?.WindMs is double forecastMarineWind) ? $"{(m.WindDirFrom is double dirFrom ? Compass(dirFrom) + " " : "")}{forecastMarineWind:0} m/s" : "–"));
        // Measured wind shows the average and maximum, and the maximum falls back to the average;
        // e.g. avg 4.23 with no max formats both values as "4.2".
        string measuredWind = avgWind is double wind
            ? Strings.Format("Trip_MeasuredWind", wind.ToString("0.0"), (maxWind ?? wind).ToString("0.0"))
            : "–";
        rows.Add((Strings.Get("Trip_Wind"), forecastWind, measuredWind));
        rows.Add((Strings.Get("Trip_Waves"),
            m?.WaveM is double waveM ? $"{waveM:0.0} m" : "–",
            "–"));
        rows.Add((Strings.Get("Trip_Current"), forecastCurrent, "–"));
        // The sky row needs the forecast's weather code and temperature, so it is left out rather
        // than shown as a dash when there is no forecast.
        if (f != null)
            rows.Add((Strings.Get("Trip_Sky"), $"{WeatherCodeMapper.Describe(f.WeatherCode).Description}, {f.TempC:0}°", "–"));
        // The section stays hidden only when forecast, marine data and measured wind are all
        // absent; the grid is still built either way.
        WeatherSection.IsVisible = f != null || m != null || avgWind != null;

        // Row 0 is the header row with captions in columns 1 and 2 and column 0 left empty, so
        // data row i goes to grid row i + 1.
        WeatherGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        WeatherGrid.Add(new Label
        {
            Text = Strings.Get("Trip_ForecastAtDeparture"),
            Style = S("TripMuted")
        }, 1, 0);
        WeatherGrid.Add(new Label { Text = Strings.Get("Trip_Measured"), Style = S("TripMuted") }, 2, 0);
        for (var i = 0; i < rows.Count; i++)
        {
            WeatherGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            WeatherGrid.Add(new Label { Text = rows[i].Label, Style = S("TripMuted"), FontSize = 14 }, 0, i + 1);
            WeatherGrid.Add(new Label { Text = rows[i].Forecast, Style = S("TripNumber") }, 1, i + 1);
            WeatherGrid.Add(new Label { Text = rows[i].Measured, Style = S("TripNumber") }, 2, i + 1);
        }
    }

    private void PopulateEngine()
    {
        EngineRows.Children.Clear();
        var engines = _summary?.Engines ?? [];
        // A per-engine heading is added only when there is more than one engine, so a single
        // engine shows its figures without a name.
        var multiple = engines.Count > 1;
        foreach (var engine in engines)
        {
            var name = _store.FindSensorName("engine", engine.Instance.ToString());
            if (multiple)
            {
                EngineRows.Children.Add(new Label
                {
                    Text = string.IsNullOrWhiteSpace(name) ? Strings.Format("Trip_EngineN", engine.Instance + 1) : name,
                    Style = S("TripBody"),
                    FontAttributes = FontAttributes.Bold
                });
            }
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.Add(
                Figure(FormatDuration(TimeSpan.FromSeconds(engine.RunSeconds)),
                    Strings.Get("Trip_EngineTime")), 0, 0);
            grid.Add(Figure($"{engine.AvgRpm:0}", Strings.Get("Trip_AvgRpm")), 1, 0);
            grid.Add(Figure($"{engine.MaxRpm:0}", Strings.Get("Trip_MaxRpm")), 2, 0);
            EngineRows.Children.Add(grid);
        }

        var lines = new List<string>();
        // Fuel and battery lines each require both a start and an end value; a lone start or end
        // reading is not shown.
        if (_summary?.FuelStartPct is { } fs && _summary.FuelEndPct is { } fe)
            lines.Add(Strings.Format("Trip_Fuel", fs.ToString("0"), fe.ToString("0")));
        if (_summary?.BatteryStartV is { } bs && _summary.BatteryEndV is { } be)
            lines.Add(Strings.Format("Trip_Battery", bs.ToString("0.0"), be.ToString("0.0")));
        ConsumptionLabel.Text = string.Join(" · ", lines);
        ConsumptionLabel.IsVisible = lines.Count > 0;
        // The comparison with true treats a null line series as hidden, and the chart shows only
        // if at least one sample is non-null.
        RpmChart.IsVisible = _rpmChart.Line?.Any(v => v != null) == true;
        // The engine section depends on engine rows or consumption lines; chart data alone does
        // not make the section visible.
        EngineSection.IsVisible = engines.Count > 0 || lines.Count > 0;
    }

    private View Figure(string value, string label)
    {
        var stack = new VerticalStackLayout { Spacing = 2 };
        stack.Children.Add(new Label { Text = value, Style = S("TripNumber"), FontSize = 20 });
        stack.Children.Add(new Label { Text = label, Style = S("TripMuted") });
        return stack;
    }

    private void PopulateShips()
    {
        ShipRows.Children.Clear();
        var ais = _summary?.Ais ?? [];
        // The title always shows the count, including zero.
        ShipsTitle.Text = Strings.Format("Trip_Ships", ais.Count);
        // Visibility depends on the trip having a summary rather than on the ship count, so a trip
        // with no ships still shows the section with its no-ships message.
        ShipsSection.IsVisible = _trip?.Summary != null;
        if (ais.Count == 0)
        {
            ShipRows.Children.Add(new Label
            {
                Text = Strings.Get("Trip_NoShips"),
                Style = S("TripMuted"),
                FontSize = 13
            });
            return;
        }
        foreach (var ship in ais)
        {
            var row = new Grid
            {
                ColumnSpacing = 12,
                MinimumHeightRequest = 48,
                Padding = new Thickness(0, 6)
            };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.Add(new Polygon
            {
                Points = [new Point(6, 0), new Point(12, 12), new Point(0, 12)],
                Fill = new SolidColorBrush(Color.FromArgb("#F08C2E")),
                WidthRequest = 12,
                HeightRequest = 12,
                VerticalOptions = LayoutOptions.Center
            }, 0, 0);
            row.Add(new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label
                    {
                        // Ships without a usable name fall back to their MMSI number.
                        Text = string.IsNullOrWhiteSpace(ship.Name) ? "MMSI " + ship.Mmsi : ship.Name,
                        Style = S("TripBody"),
                        FontSize = 15
                    },
                    new Label
                    {
                        Text = ShipTypeText(ship.ShipType),
                        Style = S("TripMuted"),
                        IsVisible = !string.IsNullOrWhiteSpace(ShipTypeText(ship.ShipType))
                    }
                }
            }, 1, 0);
            row.Add(new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label
                    {
                        Text = $"{ship.ClosestNm:0.0} sm",
                        Style = S("TripNumber"),
                        FontSize = 13,
                        HorizontalTextAlignment = TextAlignment.End
                    },
                    new Label
                    {
                        Text = Local(ship.Utc).ToString("HH:mm"),
                        Style = S("TripNumber"),
                        FontSize = 13,
                        TextColor = Muted,
                        HorizontalTextAlignment = TextAlignment.End
                    }
                }
            }, 2, 0);
            // The tap handler captures this local copy of the current ship.
            var ash = ship;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => FocusAt(ash.Utc, ash.Lat, ash.Lon);
            row.GestureRecognizers.Add(tap);
            // A divider goes before every row, including the first.
            ShipRows.Children.Add(new BoxView { HeightRequest = 1, Color = Divider });
            ShipRows.Children.Add(row);
        }
    }

    /// <summary>
    /// Maps a numeric AIS ship type to a localized category; non-numeric input is returned as given
    /// (null becomes empty). Numbers outside the listed ones, such as 35, give an empty string,
    /// which hides the type label.
    /// </summary>
    private static string ShipTypeText(string? type)
    {
        if (!int.TryParse(type, out var t))
            return type ?? "";
        // Only 30, 36, 37 and the 60–89 decade ranges are mapped; e.g. "65" selects the passenger
        // text and "72" the cargo text.
        var key = t is 30 ? "Trip_ShipFishing"
            : t is >= 60 and <= 69 ? "Trip_ShipPassenger"
            : t is >= 70 and <= 79 ? "Trip_ShipCargo"
            : t is >= 80 and <= 89 ? "Trip_ShipTanker"
            : t is 36 ? "Trip_ShipSailing"
            : t is 37 ? "Trip_ShipPleasure"
            : null;
        return key != null ? Strings.Get(key) : "";
    }

    private void PopulateEvents()
    {
        EventRows.Children.Clear();
        var events = _summary?.Events ?? [];
        EventsSection.IsVisible = events.Count > 0;
        foreach (var e in events)
        {
            var row = new Grid
            {
                ColumnSpacing = 12,
                Padding = new Thickness(0, 8)
            };
            // The fixed 46-unit first column keeps the time labels aligned across rows.
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(46)));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.Add(new Label
            {
                Text = Local(e.Utc).ToString("HH:mm"),
                Style = S("TripNumber"),
                FontSize = 13,
                TextColor = Muted
            }, 0, 0);
            row.Add(new Ellipse
            {
                WidthRequest = 10,
                HeightRequest = 10,
                Fill = new SolidColorBrush(EventColor(e.Kind)),
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 4, 0, 0)
            }, 1, 0);
            row.Add(new Label { Text = EventText(e), Style = S("TripBody") }, 2, 0);
            // A row becomes tappable only when the event carries both latitude and longitude.
            if (e.Lat is { } lat && e.Lon is { } lon)
            {
                var tap = new TapGestureRecognizer();
                var utc = e.Utc;
                tap.Tapped += (_, _) => FocusAt(utc, lat, lon);
                row.GestureRecognizers.Add(tap);
            }
            EventRows.Children.Add(row);
        }
    }

    /// <summary>
    /// Unlisted kinds, including engine start and stop, use the default colour.
    /// </summary>
    private static Color EventColor(string kind) => kind switch
    {
        "depart" or "arrive" => Color.FromArgb("#E8EDF5"),
        "aisClosest" => Color.FromArgb("#F08C2E"),
        "alarm" or "minDepth" => Color.FromArgb("#F2C230"),
        "maxSpeed" => Color.FromArgb("#C8A96E"),
        _ => Color.FromArgb("#5BA8D6")
    };

    /// <summary>
    /// Builds the localized line for an event; unknown kinds show the raw kind string. Missing
    /// numeric values format as "0.0".
    /// </summary>
    private string EventText(TripEventData e) => e.Kind switch
    {
        "depart" => _summary?.StartPlace is { } f
            ? Strings.Format("Ev_Depart", f)
            : Strings.Get("Ev_DepartNoPlace"),
        "arrive" => _summary?.EndPlace is { } t
            ? Strings.Format("Ev_Arrive", t)
            : Strings.Get("Ev_ArriveNoPlace"),
        "engineStart" => Strings.Get("Ev_EngineStart"),
        "engineStop" => Strings.Get("Ev_EngineStop"),
        "maxSpeed" => Strings.Format("Ev_MaxSpeed", e.Value.GetValueOrDefault().ToString("0.0")),
        "minDepth" => Strings.Format("Ev_MinDepth", e.Value.GetValueOrDefault().ToString("0.0")),
        "aisClosest" => Strings.Format("Ev_AisClosest", e.Text ?? "", e.Value.GetValueOrDefault().ToString("0.0")),
        "alarm" => Strings.Format("Ev_Alarm", e.Text?.Split('|').LastOrDefault() ?? ""),
        _ => e.Kind
    };

    private void FocusAt(DateTime utc, double lat, double lon)
    {
        // Playback is stopped first so it doesn't move the slider again after the jump.
        StopPlayback();
        if (_points.Count > 0)
        {
            // Picks the recorded point whose timestamp is closest in absolute seconds to the
            // requested time; on a tie MinBy keeps the earlier index.
            var best = _points.Select((p, i) => (Index: i, Delta: Math.Abs((p.Ts - utc).TotalSeconds)))
                .MinBy(x => x.Delta).Index;
            ScrubSlider.Value = best;
        }
        // Invariant culture guarantees a '.' decimal separator, so the coordinates stay valid
        // JavaScript numbers under any locale.
        var latText = lat.ToString(CultureInfo.InvariantCulture);
        var lonText = lon.ToString(CultureInfo.InvariantCulture);
        // The script checks that the route object and its focus function exist before calling, and
        // it passes longitude before latitude; the returned task is discarded, so the call does
        // not wait for a result.
        _ = Browser.EvaluateJavaScriptAsync($"window.SeltabexRoute && window.SeltabexRoute.focusPoint && window.SeltabexRoute.focusPoint({lonText},{latText});");
    }

    /// <summary>
    /// Marks the map as loaded and, if a route load was requested before navigation finished,
    /// performs it now.
    /// </summary>
    private async void OnBrowserNavigated(object? sender, WebNavigatedEventArgs e)
    {
        _routeLoadedInBrowser = true;
        MapLoadingIndicator.IsRunning = false;
        if (_pendingRouteLoad)
            await LoadRouteIntoBrowserAsync();
    }
}
