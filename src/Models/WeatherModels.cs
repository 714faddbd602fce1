/*
 * Weather data in a nested structure: a forecast holds days, and each day holds hours. Dates and
 * times are local to the forecast location, while the fetch stamps are UTC. It also covers
 * location search results, a cached location record and display settings.
 */
namespace Seltabex.Display.Models;

public sealed class WeatherForecast
{
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public DateTime? FetchedAtUtc { get; init; }
    public string Summary { get; init; } = "";
    public List<WeatherDay> Days { get; init; } = new();
}

public sealed class WeatherDay
{
    /// <summary>
    /// This is a DateOnly, so a day has no time or zone. Sunrise and sunset are nullable and can be
    /// absent.
    /// </summary>
    public DateOnly DateLocal { get; init; }
    public int WeatherCode { get; init; }
    public double TempMinC { get; init; }
    public double TempMaxC { get; init; }
    public int PrecipitationProbabilityPercent { get; init; }
    public double PrecipitationSumMm { get; init; }
    public double WindSpeedMaxMs { get; init; }
    public double WindDirectionDegDominant { get; init; }
    public DateTime? SunriseLocal { get; init; }
    public DateTime? SunsetLocal { get; init; }
    public string Summary { get; init; } = "";
    public List<WeatherHour> Hours { get; init; } = new();
}

public sealed class WeatherHour
{
    public DateTime TimeLocal { get; init; }
    public double TempC { get; init; }
    public int WeatherCode { get; init; }
    public int PrecipitationProbabilityPercent { get; init; }
    public double WindSpeedMs { get; init; }
    public double WindDirectionDeg { get; init; }
    /// <summary>
    /// Gusts, pressure, humidity, cloud cover and visibility are nullable, while temperature, wind
    /// and the precipitation chance are always present.
    /// </summary>
    public double? WindGustsMs { get; init; }
    public double? PressureHpa { get; init; }
    public double? HumidityPercent { get; init; }
    public double? CloudCoverPercent { get; init; }
    public double? VisibilityM { get; init; }
}

public sealed class WeatherLocationSearchResult
{
    public string Name { get; init; } = "";
    public string? Admin1 { get; init; }
    public string? Country { get; init; }
    public double Latitude { get; init; }
    public double Longitude { get; init; }
}

public sealed class CachedWeatherLocation
{
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public string LocationName { get; init; } = "";
    /// <summary>
    /// A fetched location and the UTC time at which it was fetched.
    /// </summary>
    public DateTime FetchedAtUtc { get; init; }
}

/// <summary>
/// A new instance starts with Enabled false, while CreateDefault returns Enabled true. The fixed
/// name and coordinates are nullable and stay null until they are set.
/// </summary>
public sealed class WeatherDisplaySettings
{
    public bool Enabled { get; set; }
    public bool UseBoatPosition { get; set; } = true;
    public string? FixedLocationName { get; set; }
    public double? FixedLatitude { get; set; }
    public double? FixedLongitude { get; set; }

    public static WeatherDisplaySettings CreateDefault() =>
        new() { Enabled = true, UseBoatPosition = true };
}
