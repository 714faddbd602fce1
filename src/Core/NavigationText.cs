/*
 * Turns route navigation status and raw numbers into display strings: title, ETA, distance,
 * bearing, time left, speed and elapsed duration. Localized patterns come from Strings.Format.
 * Missing nullable inputs yield a dash placeholder instead of a value. Title and Next reuse
 * Destination, Nm and Bearing, so changing those changes both.
 */
using Seltabex.Display.Models;

namespace Seltabex.Display.Core;

public static class NavigationText
{
    public const string NoValue = "--";

    public static string Destination(RouteNavigationStatus nav)
    {
        // Falls back to RouteName when DestinationName is null, empty or only whitespace.
        return string.IsNullOrWhiteSpace(nav.DestinationName)
            ? nav.RouteName
            : nav.DestinationName;
    }

    public static string Title(RouteNavigationStatus nav)
    {
        return nav.Arrived
            ? Strings.Format("Nav_Arrived", Destination(nav))
            : Strings.Format("Nav_Title", Destination(nav), nav.NextWaypointIndex + 1, nav.WaypointCount);
    }

    public static string Eta(DateTime? etaUtc)
    {
        if (!etaUtc.HasValue)
            return NoValue;

        var local = etaUtc.Value.ToLocalTime();
        // A time on today's local date shows only hours and minutes. Any other day adds the
        // weekday abbreviation from the current culture.
        return local.Date == DateTime.Now.Date
            ? local.ToString("HH:mm")
            : local.ToString("ddd HH:mm");
    }

    public static string Nm(double? nm)
    {
        if (!nm.HasValue)
            return NoValue;

        // Below 10 nm the value keeps one decimal (9.46 gives "9.5"). From 10 up it shows a whole
        // number (12.6 gives "13").
        return Strings.Format(
            "Nav_NmValue",
            nm.Value < 10 ? nm.Value.ToString("0.0") : nm.Value.ToString("0"));
    }

    public static string Bearing(double? degrees)
    {
        if (!degrees.HasValue)
            return "---°";

        // Rounding happens before the modulo, so 359.6 becomes 360 and wraps to "000".
        var rounded = Math.Round(degrees.Value) % 360;
        return $"{rounded:000}°";
    }

    /// The "next waypoint / finish" measure: distance plus bearing of the
    /// leg ahead. Once there, the destination is reached.
    public static string Next(RouteNavigationStatus nav)
    {
        return nav.Arrived ? NoValue : Nm(nav.DistanceToNextNm) + " · " + Bearing(nav.BearingToNextDegrees);
    }

    public static string TimeLeft(DateTime? etaUtc)
    {
        if (!etaUtc.HasValue)
            return NoValue;

        var remaining = etaUtc.Value - DateTime.UtcNow;
        // A passed ETA clamps to zero rather than showing negative time.
        if (remaining < TimeSpan.Zero)
            remaining = TimeSpan.Zero;

        // Rounds to the nearest minute. For example, 125.4 minutes gives 125, which shows as 2
        // hours 5 minutes.
        var totalMinutes = (int)Math.Round(remaining.TotalMinutes);
        return totalMinutes < 60
            ? Strings.Format("Nav_Minutes", totalMinutes)
            : Strings.Format("Nav_HoursMinutes", totalMinutes / 60, totalMinutes % 60);
    }

    public static string Speed(double? knots)
    {
        return knots.HasValue ? $"{knots.Value:0.0} kn" : "--,- kn";
    }

    public static string Duration(TimeSpan tid)
    {
        if (tid < TimeSpan.Zero)
            tid = TimeSpan.Zero;

        // Floors instead of rounding, so 59.9 minutes stays 59 and never shows as a full hour.
        var totalMinutes = (int)Math.Floor(tid.TotalMinutes);
        return totalMinutes < 60
            ? Strings.Format("Nav_Minutes", totalMinutes)
            : Strings.Format("Nav_HoursMinutes", totalMinutes / 60, totalMinutes % 60);
    }
}
