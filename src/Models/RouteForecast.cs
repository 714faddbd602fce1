using System;
using System.Collections.Generic;

namespace Seltabex.Display.Models;

/// <summary>A forecast warning rule: Enabled plus the same alarm-channel groups a
/// measurement rule has.</summary>
public sealed class RouteWeatherRule
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// A new rule starts with sound and SMS on; other channel flags keep AlarmChannels' own
    /// defaults.
    /// </summary>
    public AlarmChannels Channels { get; set; } = new() { SoundEnabled = true, SmsEnabled = true };
}

/// <summary>One change from the forecast baked into the current plan to a fresher one
/// Core can now see. Carries everything the notifications panel needs to render it
/// without a second fetch.</summary>
public sealed class RouteWeatherWarning
{
    public string Id { get; set; } = "";
    public string RouteName { get; set; } = "";
    public DateTime NewIssuedUtc { get; set; }
    public DateTime WhenUtc { get; set; }
    /// <summary>
    /// Each value has an Old twin from the plan's forecast, and either side can be null. A change
    /// can therefore be a value appearing or going away, not only a different number.
    /// </summary>
    public double? WindMs { get; set; }
    public double? WaveM { get; set; }
    public double? OldWindMs { get; set; }
    public double? OldWaveM { get; set; }
    public double? GustMs { get; set; }
    public double? OldGustMs { get; set; }
    /// <summary>
    /// Non-nullable, unlike the per-hour values, so these read 0 when absent.
    /// </summary>
    public double MaxWindAheadMs { get; set; }
    public double MaxWaveAheadM { get; set; }
    public bool SeekHarbour { get; set; }
    /// <summary>
    /// Nullable alongside the separate SeekHarbour flag, so check both before showing a harbour.
    /// </summary>
    public RouteWeatherHarbour? Harbour { get; set; }
    public string? Answer { get; set; }
}

public sealed class RouteWeatherHarbour
{
    public string MarinaId { get; set; } = "";
    public string Name { get; set; } = "";
    public double DistanceNm { get; set; }
    public double BearingDegrees { get; set; }
    public bool RouteChecked { get; set; }
    public string? PriceLine { get; set; }
    public double? HoursToHarbour { get; set; }
}

/// <summary>GET /api/routes/forecast - what the weather is going to be like along a
/// planned route, hour by hour, computed by Core.</summary>
public sealed class RouteForecast
{
    /// <summary>When Core last refreshed this, for "last checked" wording.</summary>
    public DateTime IssuedUtc { get; set; }
    public DateTime DepartureUtc { get; set; }
    public DateTime ArrivalUtc { get; set; }
    /// <summary>The speed actually used - see <see cref="SpeedAssumed"/>.</summary>
    public double SpeedKnots { get; set; }
    /// <summary>True when a fallback speed was used instead of a measured speed.</summary>
    public bool SpeedAssumed { get; set; }
    /// <summary>True when the forecast covered the whole passage.</summary>
    public bool Covered { get; set; }
    /// <summary>Share of the passage the forecast covered, 0..1.</summary>
    public double CoveredShare { get; set; }
    /// <summary>Worst level seen over the passage.</summary>
    public int Level { get; set; }
    /// <summary>
    /// Null when no hour along the passage had that value; 0 is a real reading.
    /// </summary>
    public double? MaxWindMs { get; set; }
    public double? MaxGustMs { get; set; }
    public double? MaxWaveM { get; set; }
    public double? MaxRainMmH { get; set; }
    /// <summary>Hours with measurable precipitation along the track.</summary>
    public double RainHours { get; set; }
    public double HeadwindShare { get; set; }
    public RouteForecastWorst? Worst { get; set; }
    public double CurrentMinutes { get; set; }
    public double CurrentAgainstShare { get; set; }
    public DateTime? SunriseUtc { get; set; }
    public DateTime? SunsetUtc { get; set; }
    public bool ArrivesInDark { get; set; }
    public RouteForecastSail? Sail { get; set; }
    /// <summary>
    /// Starts as an empty object, so Limits needs no null check. Its red values are 0 until the
    /// reply fills them.
    /// </summary>
    public RouteForecastLimits Limits { get; set; } = new();
    /// <summary>Every forecast hour from departure to arrival.</summary>
    public List<RouteForecastHour> Hours { get; set; } = new();
    /// <summary>Alternative departure times.</summary>
    public List<RouteForecastAlternative> Alternatives { get; set; } = new();
}

/// <summary>Red limits carried in a forecast response so the panel paints
/// threshold colours without a second fetch.</summary>
public sealed class RouteForecastLimits
{
    public double RedWindMs { get; set; }
    public double RedWaveM { get; set; }
    /// <summary>
    /// Unlike wind and wave, this one is optional; null leaves gusts without a red threshold.
    /// </summary>
    public double? RedGustMs { get; set; }
}

public sealed class RouteForecastSail
{
    public double Hours { get; set; }
    /// <summary>0-based leg indexes into the route's waypoint list.</summary>
    public List<int> BeatLegs { get; set; } = new();
    /// <summary>
    /// Same 0-based leg indexing as BeatLegs.
    /// </summary>
    public List<int> MotorLegs { get; set; } = new();
}

public sealed class RouteForecastWorst
{
    public DateTime Utc { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double DistanceNm { get; set; }
    public double? WindMs { get; set; }
    public double? WindFromDegrees { get; set; }
    public double? GustMs { get; set; }
    public double? WaveM { get; set; }
}

public sealed class RouteForecastHour
{
    public DateTime Utc { get; set; }
    public double DistanceNm { get; set; }
    public double? WindMs { get; set; }
    public double? WindFromDegrees { get; set; }
    public double? GustMs { get; set; }
    public double? WaveM { get; set; }
    public double? RainMmH { get; set; }
    public int Level { get; set; }
    public string? WindSide { get; set; }
    /// <summary>Along-course current, positive with the track.</summary>
    public double? CurrentAlongKn { get; set; }
}

public sealed class RouteForecastAlternative
{
    public DateTime DepartureUtc { get; set; }
    public DateTime ArrivalUtc { get; set; }
    public int Level { get; set; }
    public double? MaxWindMs { get; set; }
    public double? MaxGustMs { get; set; }
    public double? MaxWaveM { get; set; }
    public double? MaxRainMmH { get; set; }
    public bool ArrivesInDark { get; set; }
    public double CurrentMinutes { get; set; }
    /// <summary>
    /// Null as well as empty when there are no reasons.
    /// </summary>
    public List<string>? Reasons { get; set; }
}
