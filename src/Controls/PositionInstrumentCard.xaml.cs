/*
 * Shows the current position as hemisphere-labelled latitude and longitude, or a status message
 * while there is no fix, plus a one-line source badge. When the card is laid out at least 440 by
 * 170, it builds an embedded map card once and shows it. Refresh saves the latest store so a map
 * built later by OnSizeAllocated can be filled right away. Refresh updates the map only while it
 * is visible.
 */
namespace Seltabex.Display.Controls;

/// <summary>
/// Instrument card for GPS position and coordinates. Shows navigation map on bigger cards.
/// </summary>
public partial class PositionInstrumentCard : IInstrumentCard
{
    private const double MapMinWidth = 440;
    private const double MapMinHeight = 170;

    /// <summary>
    /// Created at most once. It is only hidden, never dropped, when the card shrinks.
    /// </summary>
    private MapInstrumentCard? _map;
    private Services.LiveDataStore? _lastStore;

    public PositionInstrumentCard()
    {
        InitializeComponent();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        // Both dimensions must reach the minimum. If no IApiClient can be resolved, no map is
        // built and the next size change tries again.
        var showMap = width >= MapMinWidth && height >= MapMinHeight;
        if (showMap && _map == null)
        {
            var apiClient = IPlatformApplication.Current?.Services.GetService<Services.IApiClient>();
            if (apiClient != null)
            {
                _map = new MapInstrumentCard(apiClient, embedded: true);
                MapHost.Content = _map;
                if (_lastStore != null)
                    _map.Refresh(_lastStore);
            }
        }
        // Keeps the host hidden whenever the map could not be built, even on a large card.
        MapHost.IsVisible = showMap && _map != null;
    }

    public void Refresh(Services.LiveDataStore store)
    {
        _lastStore = store;

        if (MapHost.IsVisible)
            _map?.Refresh(store);

        var pos = store.Position;

        if (pos != null)
        {
            // Zero counts as N or E. For example, -33.9 gets "S".
            LatitudeLabel.Text = Core.GeoMath.FormatCoordinate(pos.LatitudeDegrees, pos.LatitudeDegrees >= 0 ? "N" : "S");
            LongitudeLabel.Text = Core.GeoMath.FormatCoordinate(pos.LongitudeDegrees, pos.LongitudeDegrees >= 0 ? "E" : "W");
            StatusLabel.IsVisible = false;
            CoordinateStack.IsVisible = true;
        }
        else
        {
            CoordinateStack.IsVisible = false;
            StatusLabel.IsVisible = true;
            StatusLabel.Text = BuildSearchingText(store.Gnss);
        }

        // Source line: provider + satellite count when available
        SourceBadgeLabel.Text = BuildBadge(pos, store.Gnss);

        // Only accent the badge with a status color when compass navigation is active
        if (pos?.IsCompassNavigation == true)
            SourceBadgeLabel.TextColor = Color.FromArgb("#F59E0B");
        else
            SourceBadgeLabel.ClearValue(Label.TextColorProperty); // restore style-driven color
    }

    private static string BuildSearchingText(Models.GnssInfo? gnss)
    {
        // Checks run from least to most progress: no port, then not receiving, then a known
        // satellite count, then the generic searching text.
        if (gnss?.Port == null) return Core.Strings.Get("PositionCard_NoGpsSource");
        if (!gnss.Receiving) return Core.Strings.Get("PositionCard_GpsStarting");
        if (gnss.Satellites is { } n) return Core.Strings.Format("PositionCard_SearchingSatellites", n);
        return Core.Strings.Get("PositionCard_Searching");
    }

    /// <summary>
    /// Top-left info line. Shows the best known source (GPS / SELTABEX) and,
    /// when available, the current satellite count.
    /// </summary>
    private static string BuildBadge(Models.PositionInfo? pos, Models.GnssInfo? gnss)
    {
        // Without a fix, the badge says SELTABEX whenever a GNSS port exists.
        if (pos == null)
            return gnss?.Port != null ? "SELTABEX" : "GPS";

        if (pos.IsCompassNavigation)
            return Core.Strings.Get("PositionCard_CompassNav");

        var provider = pos.IsFromOnboardGnss ? "SELTABEX" : "GPS";
        // For example, onboard GNSS with 7 satellites gives "SELTABEX · 7".
        if (pos.SatelliteCount is { } n)
            return $"{provider} · {n}";
        return provider;
    }
}
