/*
 * WeatherCodeMapper turns WMO weather codes and wind degrees into icons and localised text through
 * Strings.Get. WeatherForecastCache fetches a forecast for the boat's position, for a fixed
 * location from settings, or for the tablet's last known location as a fallback. It stores the
 * result in Forecast and LocationLabel and raises Updated. A refresh starts on construction, every
 * 20 minutes from the timer, and on every store update until a boat position has been found. A
 * failed or empty fetch keeps the previous forecast.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui.Devices.Sensors;
using Timer = System.Timers.Timer;

namespace Seltabex.Display.Services;

/// <summary>Oversætter WMO-vejrkoder og vindretning i grader til ikoner og tekster.</summary>
public static class WeatherCodeMapper
{
    public const string FogEmoji = "🌫️";
    /// <summary>
    /// Any code that is not listed, such as 4 or 90, falls to the unknown entry.
    /// </summary>
    public static (string Icon, string Description) Describe(int wmoCode) => wmoCode switch
    {
        0 => ("☀️", Strings.Get("WeatherCode_Clear")),
        1 => ("🌤️", Strings.Get("WeatherCode_MostlyClear")),
        2 => ("⛅", Strings.Get("WeatherCode_PartlyCloudy")),
        3 => ("☁️", Strings.Get("WeatherCode_Overcast")),
        45 or 48 => (FogEmoji, Strings.Get("WeatherCode_Fog")),
        51 or 53 or 55 => ("🌦️", Strings.Get("WeatherCode_Drizzle")),
        56 or 57 => ("🌧️", Strings.Get("WeatherCode_FreezingDrizzle")),
        61 or 63 or 65 => ("🌧️", Strings.Get("WeatherCode_Rain")),
        66 or 67 => ("🌧️", Strings.Get("WeatherCode_FreezingRain")),
        71 or 73 or 75 or 77 => ("🌨️", Strings.Get("WeatherCode_Snow")),
        80 or 81 or 82 => ("🌦️", Strings.Get("WeatherCode_RainShowers")),
        85 or 86 => ("🌨️", Strings.Get("WeatherCode_SnowShowers")),
        95 => ("⛈️", Strings.Get("WeatherCode_Thunderstorm")),
        96 or 99 => ("⛈️", Strings.Get("WeatherCode_ThunderstormHail")),
        _ => ("❓", Strings.Get("WeatherCode_Unknown"))
    };

    private static readonly string[] CompassKeys =
        ["Dir_N", "Dir_NE", "Dir_E", "Dir_SE", "Dir_S", "Dir_SW", "Dir_W", "Dir_NW"];

    /// <summary>Vindretning i grader → kompasretning (N/NØ/Ø/SØ/S/SV/V/NV)</summary>
    public static string CompassAbbreviation(double degrees)
    {
        // Each sector is 45 degrees wide; Math.Round rounds halves to even, so 22.5° gives 0 (N)
        // and 67.5° gives 2 (E). A result of 8 wraps to 0, and for negative degrees -90 gives -2
        // and then 6 (W).
        var sektor = (int)Math.Round(degrees / 45.0) % 8;
        if (sektor < 0) sektor += 8;
        return Strings.Get(CompassKeys[sektor]);
    }
}

/// <summary>
/// Delt vejrudsigts-state for hele visningen: henter/opbareter forecast for bådens position og fortæller
/// sidekortene/widgeten hvornår de skal opdatere.
/// </summary>
public sealed class WeatherForecastCache
{
    /// <summary>
    /// This also sets how long a forecast from the tablet's position is reused before it is fetched
    /// again.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(20);

    private readonly LiveDataStore _store;
    private readonly IApiClient _api;
    private readonly Timer _refreshTimer;
    /// <summary>
    /// This stays false until a boat position has been used, and the store handler keeps triggering
    /// refreshes until then.
    /// </summary>
    private bool _locationResolved;
    /// <summary>
    /// Calls that arrive while a refresh is running are dropped, not queued.
    /// </summary>
    private bool _refreshing;
    private DateTime _tabletFallbackUtc = DateTime.MinValue;

    public WeatherForecast? Forecast { get; private set; }
    public string? LocationLabel { get; private set; }
    public event EventHandler? Updated;

    public WeatherForecastCache(LiveDataStore store, IApiClient api)
    {
        _store = store;
        _api = api;
        // The refresh is not awaited, and any exception inside it stays on the discarded task.
        _store.Updated += (_, _) =>
        {
            // Stedet er ikke fundet endnu — prøv igen, når der kommer nye data
            if (!_locationResolved) RefreshAsync();
        };
        // Elapsed fires repeatedly on a thread-pool thread, so Updated can be raised off the UI
        // thread; the ConfigureAwait(false) calls have the same effect.
        _refreshTimer = new Timer(RefreshInterval.TotalMilliseconds) { AutoReset = true };
        _refreshTimer.Elapsed += (_, _) => RefreshAsync();
        _refreshTimer.Start();
        RefreshAsync();
    }

    private static async Task<(double Lat, double Lon)?> TabletPositionAsync()
    {
        try
        {
            // The permission is only checked and never requested, so without a grant there is no
            // fallback position.
            if (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>().ConfigureAwait(false) != PermissionStatus.Granted)
                return null;
            var loc = await Geolocation.Default.GetLastKnownLocationAsync().ConfigureAwait(false);
            return loc is null ? null : (loc.Latitude, loc.Longitude);
        }
        catch
        {
            return null;
        }
    }

    public async Task RefreshAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            var settings = _store.WeatherSettings;
            // The && binds tighter than ||, so this stops when there are no settings, or when boat
            // position is off and no fixed latitude is set.
            if (settings is null || !settings.UseBoatPosition && settings.FixedLatitude is null) return;

            double lat, lon;
            string locationLabel;
            if (settings.UseBoatPosition)
            {
                if (_store.Position is { } position)
                {
                    lat = position.LatitudeDegrees;
                    lon = position.LongitudeDegrees;
                }
                else if (Forecast is not null
                         && DateTime.UtcNow - _tabletFallbackUtc < RefreshInterval)
                {
                    return;
                }
                else if (await TabletPositionAsync().ConfigureAwait(false) is (double tabletLat, double tabletLon))
                {
                    lat = tabletLat;
                    lon = tabletLon;
                    var tabletNavn = await _api.GetWeatherLocationNameAsync(lat, lon).ConfigureAwait(false);
                    string label = "";
                    if(tabletNavn != null && tabletNavn.Length > 0)
                      label = tabletNavn.ToUpperInvariant();

                    // The label falls back to formatted coordinates when no place name comes back.
                    if(string.IsNullOrWhiteSpace(label))
                      label = GeoMath.FormatCoordinate(lat, lat >= 0 ? "N" : "S")
                        + " " + GeoMath.FormatCoordinate(lon, lon >= 0 ? "E" : "W");

                    var tabletForecast = await _api.GetWeatherForecastAsync(lat, lon, label).ConfigureAwait(false);
                    // An empty result leaves _tabletFallbackUtc unchanged, so the next call tries
                    // again.
                    if (tabletForecast is null || tabletForecast.Days.Count == 0)
                        return;
                    Forecast = tabletForecast;
                    // _locationResolved is not set here, so store updates keep looking for a boat
                    // position.
                    _tabletFallbackUtc = DateTime.UtcNow;
                    LocationLabel = label;
                    Updated?.Invoke(this, EventArgs.Empty);
                    return;
                }
                else { 
                    // There is no position from either the boat or the tablet, so nothing is
                    // fetched.
                    _locationResolved = false;
                    return;
                }
                // Once this is set, store updates stop triggering refreshes; the timer still
                // triggers them.
                _locationResolved = true;
                var forend = await _api.GetWeatherLocationNameAsync(lat, lon).ConfigureAwait(false);
                if(!string.IsNullOrWhiteSpace(forend))
                    locationLabel = forend.ToUpperInvariant();
                else  
                    locationLabel = GeoMath.FormatCoordinate(lat, lat >= 0 ? "N" : "S")
                    + " " + GeoMath.FormatCoordinate(lon, lon >= 0 ? "E" : "W");
                
            }
            else
            {
                // When boat position is off, the guard above ensures that FixedLatitude has a
                // value.
                lat = settings.FixedLatitude!.Value;
                lon = settings.FixedLongitude!.Value;
                locationLabel = settings.FixedLocationName?.ToUpperInvariant() ?? "VALGT STED";
            }

            var forecast = await _api.GetWeatherForecastAsync(lat, lon, locationLabel).ConfigureAwait(false);
            // An empty or missing forecast keeps the previous Forecast and LocationLabel.
            if (forecast is null || forecast.Days.Count == 0) return;

            Forecast = forecast;
            LocationLabel = locationLabel;
            Updated?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // Clearing the flag in finally lets early returns and exceptions also allow the next
            // refresh.
            _refreshing = false;
        }
    }
}
