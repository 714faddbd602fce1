/*
 * Builds the destination part of the route info page: rows for a vertical route timeline, and four
 * collapsible groups listing harbours, fuel, groceries and sights around the route's final
 * waypoint. LoadDestinationAsync adds the empty groups first. It then reads cached marinas, keeps
 * those within five nautical miles and fetches full details for up to five of the nearest before
 * filling each group. It may also set _destinationMarina and call BuildTimeline when the nearest
 * marina is close enough. Gruppe carries each group's expanded state across reloads through
 * _groups, keyed by the group's label. The keyboard helpers hide the soft keyboard and unfocus the
 * speed and name entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Shapes = Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

public partial class RouteInfoPage : ContentPage
{
    private static View TimelineRow(Node node, string icon, Color farve, string titel, string under, Action? tryk, bool first, bool last, bool bold)
    {
        // Column 0 holds the timeline line and node, column 1 the title and subtitle, and column 2
        // the optional chevron.
        var raekke = new Grid { ColumnDefinitions = { new ColumnDefinition(44), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 10, MinimumHeightRequest = 66 };
        // The line is drawn in two halves: the top half is skipped on the first row and the bottom
        // half on the last. Stacked rows therefore join into one continuous line that stops
        // exactly at the route's ends.
        var tidslinje = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Star) } };
        if (!first) tidslinje.Add(new BoxView { Color = RouteColour, WidthRequest = 4, HorizontalOptions = LayoutOptions.Center }, 0, 0);
        if (!last) tidslinje.Add(new BoxView { Color = RouteColour, WidthRequest = 4, HorizontalOptions = LayoutOptions.Center }, 0, 1);
        // icon and farve are only used by the default node; start and end nodes are drawn in
        // RouteColour alone.
        var node2 = node switch
        {
            Node.Start => (View)new Ellipse { WidthRequest = 22, HeightRequest = 22, Fill = new SolidColorBrush(RouteColour), Stroke = new SolidColorBrush(Colors.White), StrokeThickness = 3 },
            Node.End => new Grid { WidthRequest = 30, HeightRequest = 30, Children = { new Ellipse { Fill = new SolidColorBrush(Colors.White), Stroke = new SolidColorBrush(RouteColour), StrokeThickness = 5 },
                new Ellipse { WidthRequest = 10, HeightRequest = 10, Fill = new SolidColorBrush(RouteColour), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center } } },
            _ => new Border { WidthRequest = 30, HeightRequest = 30, StrokeShape = new Shapes.RoundRectangle { CornerRadius = 15 }, StrokeThickness = 2, Stroke = Colors.White, BackgroundColor = farve,
                Content = Icon(icon, Colors.White, 16) }
        };
        node2.HorizontalOptions = LayoutOptions.Center; node2.VerticalOptions = LayoutOptions.Center;
        // Spanning both rows centres the node on the point where the upper and lower line halves
        // meet.
        tidslinje.Add(node2, 0, 0); Grid.SetRowSpan(node2, 2);
        raekke.Add(tidslinje, 0, 0);
        var titler = new Label { Text = titel, FontSize = 16, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, LineBreakMode = LineBreakMode.WordWrap };
        titler.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        var subtitel = new Label { Text = under, FontSize = 14 };
        subtitel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6880"), Color.FromArgb("#8A9AB8"));
        var titelBjaelke = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(0, 10), VerticalOptions = LayoutOptions.Center, Children = { titler, subtitel } };
        raekke.Add(titelBjaelke, 1, 0);
        // Every row except the first gets a divider along its top edge, spanning the text and
        // chevron columns.
        if (!first)
        {
            var streg = new BoxView { HeightRequest = 1, VerticalOptions = LayoutOptions.Start };
            streg.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#E6E9F0"), Color.FromArgb("#1A2240"));
            raekke.Add(streg, 1, 0);
            Grid.SetColumnSpan(streg, 2);
        }
        // A chevron and tap handler are added only when an action is given, and the tap covers the
        // whole row.
        if (tryk != null)
        {
            var pil = new Label { Text = "›", FontSize = 26, VerticalOptions = LayoutOptions.Center };
            pil.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#9AA6BC"), Color.FromArgb("#5A6880"));
            raekke.Add(pil, 2, 0);
            raekke.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(tryk) });
        }
        return raekke;
    }

    async Task LoadDestinationAsync()
    {
        // Clearing first keeps a reload from duplicating the groups. With no waypoints the list
        // stays empty.
        DestinationList.Children.Clear();
        if (_route.Waypoints.Count == 0) return;
        var maal = _route.Waypoints[^1];
        // The text "5" matches the 9260 m filter below (5 × 1852 m) and is passed into every
        // group's not-found message.
        var radius = 5.0.ToString("0", CultureInfo.CurrentCulture);
        var havne = Gruppe("F0 M11.1 7.4 H12.9 V21.4 H11.1 Z M12 2.2 A2.6 2.6 0 1 1 11.99 2.2 Z M12 4 A0.8 0.8 0 1 0 12.01 4 Z M7.6 8.4 H16.4 V10.1 H7.6 Z M3.2 13.2 H5 C5 17 8.1 20.1 11.9 20.1 V21.9 C7.1 21.9 3.2 18 3.2 13.2 Z M19 13.2 H20.8 C20.8 18 16.9 21.9 12.1 21.9 V20.1 C15.9 20.1 19 17 19 13.2 Z",
            Color.FromArgb("#D63384"), Strings.Get("RouteInfo_Havne"), standard: false);
        var braendstof = Gruppe(MarinaServiceCatalog.All["diesel"].IconData, Color.FromArgb("#E07B1A"), Strings.Get("RouteInfo_Braendstof"), standard: false);
        var dagligvarer = Gruppe("F1 M1.6 2.6 H5.4 L6.2 5.6 H21.4 L19.2 14.2 H8 L8.5 16.2 H19.4 V18.2 H7 L4 4.6 H1.6 Z M8.6 19 A1.6 1.6 0 1 1 8.59 19 Z M17.2 19 A1.6 1.6 0 1 1 17.19 19 Z", Color.FromArgb("#2E9E5B"), Strings.Get("RouteInfo_Dagligvarer"), standard: false);
        var sevaerdigheder = Gruppe("F1 M12 2 L14.9 8.6 L22 9.3 L16.6 14 L18.2 21 L12 17.3 L5.8 21 L7.4 14 L2 9.3 L9.1 8.6 Z", Color.FromArgb("#1E6FD9"), Strings.Get("RouteInfo_Sevaerdigheder"), standard: false);
        // The groups are added before any await, so their headers show while the data is still
        // loading.
        foreach (var g in new[] { havne, braendstof, dagligvarer, sevaerdigheder })
            DestinationList.Children.Add(g.View);

        var cache = _services.GetRequiredService<MarinaListCache>();
        // A null cache result becomes an empty list, so naer is empty and every group gets only
        // its not-found text.
        var havneListe = await cache.GetAsync() ?? new List<Marina>();
        // Example: marinas at 2000 m, 9500 m and 9000 m give [2000, 9000] in that order. At most
        // eight are kept.
        var naer = havneListe.Select(m => (m, afstand: GeoMath.HaversineMeters(maal.Latitude, maal.Longitude, m.Latitude, m.Longitude)))
            .Where(x => x.afstand <= 9260) // fem sømil
            .OrderBy(x => x.afstand).Take(8).ToList();
        // The name check means the timeline is rebuilt only when the nearest qualifying marina
        // changes, not on every load.
        if (naer.Count > 0 && naer[0].afstand <= DestinationMarinaMetres && _destinationMarina != naer[0].m.Name)
        {
            _destinationMarina = naer[0].m.Name;
            BuildTimeline();
        }
        var hele = new Dictionary<string, Marina>();
        // Details are fetched one at a time for at most five marinas, and null results are
        // skipped. They feed only the grocery and sight groups.
        foreach (var (m, _) in naer.Take(5))
        {
            var fuld = await _api.GetMarinaAsync(m.Id);
            if (fuld != null) hele[m.Id] = fuld;
        }

        // The subtitle is the distance in sea miles. The second distance is left null below 0.1
        // sm, so a marina at the destination itself shows no extra figure.
        havne.Fill(naer.Select(x => PlaceItem("F0 M11.1 7.4 H12.9 V21.4 H11.1 Z M12 2.2 A2.6 2.6 0 1 1 11.99 2.2 Z M12 4 A0.8 0.8 0 1 0 12.01 4 Z M7.6 8.4 H16.4 V10.1 H7.6 Z M3.2 13.2 H5 C5 17 8.1 20.1 11.9 20.1 V21.9 C7.1 21.9 3.2 18 3.2 13.2 Z M19 13.2 H20.8 C20.8 18 16.9 21.9 12.1 21.9 V20.1 C15.9 20.1 19 17 19 13.2 Z", Color.FromArgb("#D63384"),
            x.m.Name, SingleLine(GeoMath.DistanceSm(maal.Latitude, maal.Longitude, x.m.Latitude, x.m.Longitude)),
            GeoMath.DistanceSm(maal.Latitude, maal.Longitude, x.m.Latitude, x.m.Longitude) is < 0.1 ? null : ShortDistance(GeoMath.HaversineMeters(maal.Latitude, maal.Longitude, x.m.Latitude, x.m.Longitude)),
            () => Go(x.m))).ToList(), Strings.Format("RouteInfo_IntetFundet", radius));

        // A null Services array counts as no services. Either diesel or petrol qualifies, drawn
        // from the same eight or fewer marinas.
        var braende = naer
            .Select(x => (m: x.m, afstand: x.afstand, tjenester: x.m.Services ?? Array.Empty<string>()))
            .Where(x => x.tjenester.Contains("diesel") || x.tjenester.Contains("petrol")).ToList();
        braendstof.Fill(braende.Select(x => PlaceItem(MarinaServiceCatalog.All["diesel"].IconData, Color.FromArgb("#E07B1A"), x.m.Name,
            SingleLine(MarinaServiceCatalog.All["diesel"].Label), SingleLine(DistanceHelper.Short(x.afstand)),
            () => Go(x.m))).ToList(), Strings.Format("RouteInfo_IntetFundet", radius));

        // Nearby lists of neighbouring marinas can overlap. A place with the same name within 50 m
        // of one already taken is skipped, and the first occurrence wins.
        var steder = new List<(MarinaNearbyPlace sted, double afstand)>();
        foreach (var m in hele.Values)
            foreach (var sted in m.Nearby ?? Array.Empty<MarinaNearbyPlace>())
                if (!steder.Any(s => s.sted.Name == sted.Name && GeoMath.HaversineMeters(s.sted.Latitude, s.sted.Longitude, sted.Latitude, sted.Longitude) < 50))
                    steder.Add((sted, SafeDistance(sted.Latitude, sted.Longitude)));
        // The three closest groceries are shown, with the phone number as extra text and no tap
        // action.
        dagligvarer.Fill(steder.Where(s => s.sted.IsGrocery).OrderBy(s => s.afstand).Take(3)
            .Select(s => PlaceItem("F1 M1.6 2.6 H5.4 L6.2 5.6 H21.4 L19.2 14.2 H8 L8.5 16.2 H19.4 V18.2 H7 L4 4.6 H1.6 Z M8.6 19 A1.6 1.6 0 1 1 8.59 19 Z M17.2 19 A1.6 1.6 0 1 1 17.19 19 Z", Color.FromArgb("#2E9E5B"), s.sted.Name, Join(Distance(s.afstand), Hours(s.sted)),
                s.sted.Phone, null)).ToList(), Strings.Format("RouteInfo_IntetFundet", radius));

        // Only places whose Kind is exactly "sight" are used, and the five closest are shown.
        sevaerdigheder.Fill(steder.Where(s => s.sted.Kind == "sight").OrderBy(s => s.afstand).Take(5)
            .Select(s => PlaceItem("F1 M12 2 L14.9 8.6 L22 9.3 L16.6 14 L18.2 21 L12 17.3 L5.8 21 L7.4 14 L2 9.3 L9.1 8.6 Z", Color.FromArgb("#1E6FD9"), s.sted.Name, Join(Distance(s.afstand), SightKind(s.sted.Category)), null, null)).ToList(), Strings.Format("RouteInfo_IntetFundet", radius));
        // Called last, once all four groups hold their items, and not awaited.
        RestoreScrollAsync();
    }

    private async Task CloseSpeedKeyboardAsync()
    {
        // The speed entry is always closed; the name entry only while its edit row is visible.
        await CloseKeyboardAsync(SpeedEntry);
        if (NameEditRow.IsVisible) await CloseKeyboardAsync(NameEntry);
    }

    private static async Task CloseKeyboardAsync(Entry felt)
    {
        // Any exception from hiding the keyboard is ignored, so Unfocus still runs.
        try { await felt.HideSoftInputAsync(CancellationToken.None); }
        catch
        {
        }
        felt.Unfocus();
    }

    private static string? SightKind(string? category)
    {
        if (string.IsNullOrWhiteSpace(category)) return null;
        // Segments are checked from last to first, so the most specific known one wins. For
        // "a.b.c", if both "c" and "a" are in KendteSevaerdigheder, the method returns
        // Strings.Get("Sight_c").
        var segments = category.Split('.');
        for (var index = segments.Length - 1; index >= 0; index--)
            if (KendteSevaerdigheder.Contains(segments[index]))
                return Strings.Get("Sight_" + segments[index]);

        return null;
    }

    private static string? Hours(MarinaNearbyPlace sted)
    {
        // A non-empty AiOpeningHours array takes precedence, and only its first entry is used.
        // Otherwise OpeningHours is returned as is, which may be null.
        if (sted.AiOpeningHours is { Length: > 0 }) return sted.AiOpeningHours[0];
        return sted.OpeningHours;
    }

    private DestinationGroup Gruppe(string icon, Color farve, string ledetekst, bool standard)
    {
        // A state already stored under this label wins over Expanded's default, so a user's expand
        // or collapse survives reloads.
        var ekspanderet = _groups.TryGetValue(ledetekst, out var forrige) ? forrige.Expanded : Expanded(ledetekst, standard);
        var gruppe = Group(icon, farve, ledetekst, ekspanderet);
        // The new group replaces the old one, so the next reload reads this group's current
        // Expanded value.
        _groups[ledetekst] = gruppe;
        return gruppe;
    }
}
