/*
 * Shows a weather map for a requested position in a web view or, when live data is not allowed, a
 * list of cached places to pick from. Open stores the position and starts a connectivity check
 * without awaiting it. In remote mode or on Wi-Fi the map loads at once. Otherwise cached
 * locations up to 48 hours old are fetched from the API and shown as tappable cards, and tapping a
 * card loads that place's map instead. The map URL combines the API base URL, a fixed page path,
 * coordinate and label query parameters, and the bearer token value.
 */
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Networking;

namespace Seltabex.Display.Views;

public partial class WeatherMapPage : ContentPage
{
    private readonly IApiClient _api;
    private readonly RemoteConnectionState _remote;
    /// <summary>
    /// Set by Open and read only when the connectivity check loads the live map; offline cards
    /// carry their own coordinates.
    /// </summary>
    private double _requestedLat;
    private double _requestedLon;
    private string _requestedLabel = "";
    /// <summary>
    /// Upper age limit in hours handed to GetCachedWeatherLocationsAsync.
    /// </summary>
    private const int MaxCachedLocationAgeHours = 48;

    public WeatherMapPage(IApiClient api, RemoteConnectionState remote)
    {
        InitializeComponent();
        _api  = api;
        _remote = remote;
    }

    public void Open(double lat, double lon, string locationLabel)
    {
        _requestedLat   = lat;
        _requestedLon   = lon;
        _requestedLabel = locationLabel;
        // Not awaited, so Open returns before the check or any cached-location request completes.
        _ = CheckConnectivityAndLoadAsync();
    }

    private static bool IsOnWifi() =>
        Connectivity.Current.ConnectionProfiles.Contains(ConnectionProfile.WiFi);

    // ── Connectivity gate ──────────────────────────────────────────────────────

    private async Task CheckConnectivityAndLoadAsync()
    {
        // All three views start hidden so a repeated Open does not leave the previous map, list or
        // status on screen.
        Browser.IsVisible      = false;
        OfflinePanel.IsVisible = false;
        StatusLabel.IsVisible  = false;

        // Remote mode: always go through the boat's API (no internet needed here).
        // Local mode: only allow live weather data when on Wi-Fi.
        if (_remote.IsRemote || IsOnWifi())
        {
            LoadMap(_requestedLat, _requestedLon, _requestedLabel);
            return;
        }

        StatusLabel.Text      = Strings.Get("WeatherMap_LoadingSavedPlaces");
        StatusLabel.IsVisible = true;

        var locations = await _api.GetCachedWeatherLocationsAsync(MaxCachedLocationAgeHours);

        StatusLabel.IsVisible = false;
        BuildOfflineLocationsList(locations);
        OfflinePanel.IsVisible = true;
    }

    private void BuildOfflineLocationsList(List<CachedWeatherLocation>? locations)
    {
        OfflineLocationsHost.Children.Clear();

        // Covers both a null result and an empty list; either way the host stays empty and the
        // "none" label shows.
        if (locations is not { Count: > 0 })
        {
            NoOfflineLocationsLabel.IsVisible = true;
            return;
        }

        NoOfflineLocationsLabel.IsVisible = false;

        // Colours are picked once per build from the app's requested theme; a null Application
        // counts as not dark.
        var isDark      = Application.Current?.RequestedTheme == AppTheme.Dark;
        var cardBg      = isDark ? Color.FromArgb("#141C30") : Color.FromArgb("#FFFFFF");
        var cardBorder  = isDark ? Color.FromArgb("#1A2240") : Color.FromArgb("#D0D8E8");
        var labelColor  = isDark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#0F1A2E");
        var mutedColor  = isDark ? Color.FromArgb("#8B93A8") : Color.FromArgb("#5A6272");

        foreach (var location in locations)
        {
            // Measured against UtcNow because FetchedAtUtc is compared as UTC.
            var age = FormatAge(DateTime.UtcNow - location.FetchedAtUtc);

            var card = new Border
            {
                Padding        = new Thickness(14, 12),
                StrokeThickness = 1,
                StrokeShape    = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
                Stroke         = cardBorder,
                BackgroundColor = cardBg
            };

            var row = new HorizontalStackLayout { Spacing = 10 };
            row.Children.Add(new Label
            {
                Text      = location.LocationName,
                FontSize  = 14,
                TextColor = labelColor,
                VerticalOptions = LayoutOptions.Center
            });
            row.Children.Add(new Label
            {
                Text      = $"· opdateret {age}",
                FontSize  = 12,
                TextColor = mutedColor,
                VerticalOptions = LayoutOptions.Center
            });
            card.Content = row;

            var loc = location;
            card.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    OfflinePanel.IsVisible = false;
                    LoadMap(loc.Latitude, loc.Longitude, loc.LocationName);
                })
            });

            OfflineLocationsHost.Children.Add(card);
        }
    }

    /// <summary>
    /// Examples: 0.5 h gives the under-an-hour text, 1.5 h the one-hour text, 5.7 h the hours text
    /// with 5, and 30 h the days text with 1.
    /// </summary>
    private static string FormatAge(TimeSpan age) =>
        age.TotalHours switch
        {
            < 1  => Strings.Get("Age_UnderAnHour"),
            < 2  => Strings.Get("Age_OneHour"),
            < 24 => Strings.Format("Age_Hours", (int)age.TotalHours),
            _    => Strings.Format("Age_Days", (int)age.TotalDays)
        };

    // ── Map loading ────────────────────────────────────────────────────────────

    private void LoadMap(double lat, double lon, string label)
    {
        var baseUrl = _api.BaseUrl;
        // Without a base URL no map URL can be built, so only a status message shows and the
        // browser stays hidden.
        if (string.IsNullOrEmpty(baseUrl))
        {
            StatusLabel.Text      = Strings.Get("WeatherMap_NoBoatConnection");
            StatusLabel.IsVisible = true;
            return;
        }

        // Invariant culture keeps a dot decimal separator, e.g. 55.6761 rather than 55,6761 under
        // a Danish culture.
        var latStr  = lat.ToString(CultureInfo.InvariantCulture);
        var lonStr  = lon.ToString(CultureInfo.InvariantCulture);
        // Escaping keeps spaces and ampersands in the label from breaking the query, e.g. "Havn
        // A&B" becomes "Havn%20A%26B".
        var escaped = Uri.EscapeDataString(label);
        var extras  = $"lat={latStr}&lon={lonStr}&label={escaped}";

        Browser.Source = MapPageUrl.Build(
            baseUrl,
            "weather-map/index.html",
            extras,
            _api.BearerTokenValue);

        Browser.IsVisible = true;
    }

    private async void OnCloseClicked(object? sender, TappedEventArgs e) => await Navigation.PopModalAsync();

    /// <summary>
    /// Returning true suppresses the default back handling; the modal is popped instead without
    /// awaiting.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = Navigation.PopModalAsync();
        return true;
    }
}
