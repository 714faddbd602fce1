/*
 * Shows the marinas nearest the current position as tappable rows, using data fetched through the
 * API client and cached between calls. Refresh reads the position from the live data store. It
 * starts a background load only when no fetch has succeeded yet, when the boat has moved more than
 * 2 km from the last fetch point, or when that fetch is at least ten minutes old, and never while
 * a load is already running. LoadAsync records where and when it fetched, then hands the list to
 * Show on the main thread, which rebuilds one row per marina through BuildRow. The wide flag from
 * the constructor sets the row layout and how many marinas are requested and shown. Tapping a row
 * raises MarinaSelected with that marina.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Instrumentkort: de nærmeste havne med afstand (sm) og kontaktinfo — op til tre,
/// i bredformat op til fem. Tryk på en havn rejser <see cref="MarinaSelected"/>.
/// </summary>
public sealed class MarinaInstrumentCard : ContentView, IInstrumentCard
{
    /// <summary>Antal havne kortet viser: 3 portræt, 5 bredformat landskab.</summary>
    private int Count => _wide ? 5 : 3;

    /// <summary>Havnenavnets farve (lys/mørk).</summary>
    private static readonly Color NavnLys = Color.FromArgb("#0F1A2E");
    private static readonly Color NavnMoerk = Color.FromArgb("#E8EDF5");

    /// <summary>Sekundær blå — kontaktlinje og status.</summary>
    private static readonly Color DetaljeLys = Color.FromArgb("#5A6480");
    private static readonly Color DetaljeMoerk = Color.FromArgb("#8A9AB8");
    /// <summary>Havnens adresse.</summary>
    private static readonly Color AdresseLys = Color.FromArgb("#78829A");
    private static readonly Color AdresseMoerk = Color.FromArgb("#6E7B95");
    /// <summary>
    /// Distance text colours for light and dark theme; SetPressed reuses them as the border colour
    /// of a pressed row.
    /// </summary>
    private static readonly Color AfstandLys = Color.FromArgb("#B47A0A");
    private static readonly Color AfstandMoerk = Color.FromArgb("#C8A96E");

    private readonly IApiClient _api;
    private readonly bool _wide;
    /// <summary>
    /// Holds one row per marina; Show clears and refills it on every successful load.
    /// </summary>
    private readonly VerticalStackLayout _rows = new() { Spacing = 6 };
    /// <summary>
    /// Shares one grid cell with the rows and is centred over them. It keeps the searching text
    /// until a load succeeds and comes back only when a load returns an empty list.
    /// </summary>
    private readonly Label _status;

    /// <summary>
    /// Position of the last successful fetch. It stays null until one completes, so the first
    /// Refresh with a position always loads.
    /// </summary>
    private double? _fetchedAtLat, _fetchedAtLon;
    /// <summary>
    /// Time of the last successful fetch. Together with MaxAge it forces a refetch after ten
    /// minutes even when the boat is not moving.
    /// </summary>
    private DateTime _fetchedUtc = DateTime.MinValue;
    /// <summary>
    /// Stops overlapping Refresh calls from starting a second request. LoadAsync clears it in its
    /// finally block, whether the fetch returns data, returns null or throws.
    /// </summary>
    private bool _fetching;
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Given in kilometres, while HaversineMeters returns metres, which is why Refresh multiplies
    /// this by 1000.
    /// </summary>
    private const double RefetchDistanceKm = 2;
    private const double SearchRadiusKm = 50;

    public event EventHandler<Marina>? MarinaSelected;

    public MarinaInstrumentCard(IApiClient api, bool wide = false)
    {
        _api = api;
        _wide = wide;
        _status = new Label
        {
            Text = "Søger efter havne…", FontSize = 13,
            VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center,
        };
        _status.SetAppThemeColor(Label.TextColorProperty, DetaljeLys, DetaljeMoerk);

        // The header row takes its content height and the list gets the remaining space.
        var outer = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }, RowSpacing = 8 };
        outer.Children.Add(new Label { Text = "NÆRMESTE HAVNE", Style = Application.Current?.Resources["SectionLabel"] as Style });
        outer.Children.Add(new Grid { Children = { _status, _rows } });
        // Moves the inner grid holding status and rows into the second row; the cast is needed
        // because Children holds IView.
        Grid.SetRow((BindableObject)outer.Children[1], 1);
        Content = new Border { Style = Application.Current?.Resources["InstrumentCardBorder"] as Style, Content = outer };
    }

    public void Refresh(LiveDataStore store)
    {
        var pos = store.Position;
        if (pos == null) return;
        // If the last fetch point is 3 km from the new position, then 3000 > 2000 and movedFar is
        // true, so the age check is skipped.
        bool movedFar = _fetchedAtLat == null || _fetchedAtLon == null ||
            GeoMath.HaversineMeters(_fetchedAtLat.Value, _fetchedAtLon.Value, pos.LatitudeDegrees, pos.LongitudeDegrees) > RefetchDistanceKm * 1000;
        // A boat that has not moved far still reloads once the last fetch is ten minutes old or
        // older.
        if (!movedFar && DateTime.UtcNow - _fetchedUtc < MaxAge) return;
        if (_fetching) return;
        _fetching = true;
        // The task is discarded. Completion and the reset of the flag are handled inside
        // LoadAsync.
        _ = LoadAsync(pos.LatitudeDegrees, pos.LongitudeDegrees);
    }

    private async Task LoadAsync(double lat, double lon)
    {
        try
        {
            var marinas = await _api.GetNearbyMarinasAsync(lat, lon, SearchRadiusKm, Count);
            // The fetch point and time stay unchanged here, so the next Refresh tries again at
            // once, and the rows on screen are kept.
            if (marinas == null) return;   // netfejl — behold sidste resultat
            _fetchedAtLat = lat; _fetchedAtLon = lon; _fetchedUtc = DateTime.UtcNow;
            // Show changes UI elements, so it runs on the main thread, while the cache fields
            // above were already set on the continuation.
            MainThread.BeginInvokeOnMainThread(() => Show(marinas));
        }
        finally { _fetching = false; }
    }

    private void Show(List<Marina> marinas)
    {
        // Old rows are dropped before rebuilding, so an empty result leaves only the status text.
        _rows.Children.Clear();
        if (marinas.Count == 0)
        {
            _status.Text = "Ingen havne i nærheden";
            _status.IsVisible = true;
        }
        else
        {
            _status.IsVisible = false;
            // Take limits the list to Count even if the API returns more marinas than requested.
            foreach (var marina in System.Linq.Enumerable.Take(marinas, Count))
                _rows.Children.Add(BuildRow(marina));
        }
    }

    private View BuildRow(Marina marina)
    {
        // Converts kilometres to nautical miles: 10 km gives 5.39957, shown as "5.4 sm". With no
        // distance the label is empty.
        string dist = marina.DistanceKm is { } km ? $"{km * 0.539957:0.#} sm" : "";
        // Kontakt: telefon foretrækkes over by, ellers landekode.
        string contact = !string.IsNullOrWhiteSpace(marina.Phone) ? marina.Phone! :
                         !string.IsNullOrWhiteSpace(marina.City) ? marina.City! : marina.CountryCode;
        // Adresse under havnens navn; mangler den, vises byen, ellers skjules linjen.
        string addressText = !string.IsNullOrWhiteSpace(marina.Address) ? marina.Address! :
                             !string.IsNullOrWhiteSpace(marina.City) ? marina.City! : "";

        // Er der webcam(s) hos havnen → kamera-ikon efter havnenavnet.
        var name = new Label
        {
            Text = marina.Webcams is { Length: > 0 } ? $"{marina.Name}  📷" : marina.Name,
            FontFamily = "Outfit", FontSize = 14,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1,
        };
        name.SetAppThemeColor(Label.TextColorProperty, NavnLys, NavnMoerk);

        var detail = new Label { Text = contact, FontFamily = "Outfit", FontSize = _wide ? 12 : 11, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
        detail.SetAppThemeColor(Label.TextColorProperty, DetaljeLys, DetaljeMoerk);

        var distance = new Label { Text = dist, FontFamily = "DMMonoLight", FontSize = 15, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.End };
        distance.SetAppThemeColor(Label.TextColorProperty, AfstandLys, AfstandMoerk);

        var address = new Label
        {
            Text = addressText, IsVisible = addressText.Length > 0,
            FontFamily = "Outfit", FontSize = _wide ? 12 : 11,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1,
        };
        address.SetAppThemeColor(Label.TextColorProperty, AdresseLys, AdresseMoerk);

        // Only the arrangement of the four labels differs between layouts; the tap handling and
        // border below are shared.
        View content = _wide ? BuildWideRow(name, address, detail, distance)
                             : BuildCompactRow(name, address, detail, distance);
        var frame = new Border
        {
            Padding = new Thickness(6, 4), StrokeThickness = 2,
            Stroke = Colors.Transparent, BackgroundColor = Colors.Transparent,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Content = content,
        };
        // APP-371: nedtrykningen vises straks med rand og baggrund.
        PressFeedback.Attach(frame,
            () => { SetPressed(true); TouchFeedback.Tick(); },
            () => SetPressed(false),
            () =>
            {
                // Tryk → meld havnen videre; markeringen slukkes efter et sekund.
                MarinaSelected?.Invoke(this, marina);
                // Clears the highlight one second after the tap. The release callback may already
                // have cleared it.
                Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(1), () => SetPressed(false));
            });
        // Reads the theme at press time instead of binding app-theme colours, because frame
        // colours are set directly here.
        void SetPressed(bool on)
        {
            bool moerk = Application.Current?.RequestedTheme == AppTheme.Dark;
            frame.Stroke = on ? (moerk ? AfstandMoerk : AfstandLys) : Colors.Transparent;
            frame.BackgroundColor = on
                ? (moerk ? Color.FromArgb("#243146") : Color.FromArgb("#F6E7C4"))
                : Colors.Transparent;
        }
        return frame;
    }

    /// <summary>Portræt: navn, adresse og kontakt stablet i én kolonne; afstanden til højre,
    /// lodret centreret. Én række pr. havn (op til 3).</summary>
    private static Grid BuildCompactRow(Label name, Label address, Label detail, Label distance)
    {
        // The address label is hidden when its text is empty, so the stack then shows only the
        // name and contact lines.
        var text = new VerticalStackLayout { Spacing = 1 };
        text.Children.Add(name); text.Children.Add(address); text.Children.Add(detail);
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        row.Children.Add(text);
        row.Children.Add(distance);
        // The distance goes in the auto-width right column and the text stack fills the rest.
        Grid.SetColumn(distance, 1);
        return row;
    }

    /// <summary>Landskab: fire kolonner på én række — Havn | Adresse | Kontakt | Afstand.
    /// Én havn pr. række (op til 5).</summary>
    private static Grid BuildWideRow(Label name, Label address, Label detail, Label distance)
    {
        // Each row is its own Grid, so this fixed width keeps the distance column lined up from
        // row to row.
        distance.WidthRequest = 64;
        // Centres all four labels vertically, so single-line cells of different font sizes line up
        // within the row.
        foreach (var l in new[] { name, address, detail, distance }) l.VerticalOptions = LayoutOptions.Center;
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),     // Havn
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),     // Adresse
                new ColumnDefinition(new GridLength(1.4, GridUnitType.Star)),   // Kontakt
                new ColumnDefinition(GridLength.Auto),                           // Afstand
            },
            ColumnSpacing = 12,
        };
        row.Children.Add(name);
        row.Children.Add(address);
        row.Children.Add(detail);
        row.Children.Add(distance);
        // The name stays in column 0 by default, and the other three labels follow the column
        // order defined above.
        Grid.SetColumn(address, 1); Grid.SetColumn(detail, 2); Grid.SetColumn(distance, 3);
        return row;
    }
}
