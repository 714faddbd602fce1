namespace Seltabex.Display.Core;

/// <summary>
/// Simple sun position (the standard Almanac/NOAA approximation) for
/// knowing when to expect darkness on a voyage. Accuracy of
/// a few tenths of a degree is ample when deciding what side of sunset
/// (sun well below the horizon) a whole voyage lies on: civil twilight
/// already ends about 6 degrees below it.
/// </summary>
public static class SunMath
{
    /// <summary>
    /// Sun centre altitude at sunset: refraction and the sun's half-width make the rim touch the
    /// horizon about 0.833 degrees above this.
    /// </summary>
    public const double SunsetAltitude = -0.833;

    /// <summary>Sun height above the horizon, in degrees.</summary>
    public static double AltitudeDegrees(double lat, double lon, DateTime utc)
    {
        // Days since noon UTC on 1 January 2000; the subtraction ignores Kind, so a local time
        // would be off by its offset.
        var n = (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;

        var meanAnomaly = (357.529 + 0.98560028 * n).ToRad();
        var meanLongitude = 280.459 + 0.98564736 * n + 1.915 * Math.Sin(meanAnomaly) + 0.02 * Math.Sin(2 * meanAnomaly);
        var eclipticLongitude = meanLongitude.ToRad();
        var obliquity = (23.439 - 0.00000036 * n).ToRad();

        var rightAscension = Math.Atan2(Math.Cos(obliquity) * Math.Sin(eclipticLongitude), Math.Cos(eclipticLongitude));
        var declination = Math.Asin(Math.Sin(obliquity) * Math.Sin(eclipticLongitude));

        // Hours modulo 24 are negative before that epoch, hence the +24 to keep 0 to 24.
        var gmst = (18.697374558 + 24.06570982441908 * n) % 24;
        if (gmst < 0)
            gmst += 24;

        // Hour angle: 15 degrees per sidereal hour plus east-positive longitude, minus right
        // ascension.
        var localSiderealRad = ((gmst * 15 + lon).ToRad() - rightAscension);
        var altitude = Math.Asin(
            Math.Sin(lat.ToRad()) * Math.Sin(declination) +
            Math.Cos(lat.ToRad()) * Math.Cos(declination) * Math.Cos(localSiderealRad));

        return altitude.ToDeg();
    }

    public static bool IsDark(double lat, double lon, DateTime utc)
    {
        return AltitudeDegrees(lat, lon, utc) < SunsetAltitude;
    }

    /// <summary>
    /// Darkness along a planned route: whether it is dark at the
    /// departure and finish, the last time (UTC) it changes, and the total
    /// dark time, at <paramref name="knots"/>.
    /// Null when the route is shorter than two points, no speed is given,
    /// or the voyage sees no darkness at all.
    /// </summary>
    public static RouteDarkness? DarknessOnRoute(
        IReadOnlyList<(double Lat, double Lon)> points,
        double knots,
        DateTime departUtc)
    {
        if (points.Count < 2 || knots <= 0)
            return null;

        var legs = new List<(double Lat1, double Lon1, double Lat2, double Lon2, double Meters)>();
        for (var i = 1; i < points.Count; i++)
            legs.Add((points[i - 1].Lat, points[i - 1].Lon, points[i].Lat, points[i].Lon,
                GeoMath.HaversineMeters(points[i - 1].Lat, points[i - 1].Lon, points[i].Lat, points[i].Lon)));

        var total = legs.Sum(x => x.Meters);
        var duration = TimeSpan.FromHours(total / 1852.0 / knots);
        // Only all-coincident points give a zero duration here.
        if (duration <= TimeSpan.Zero)
            return null;

        // At least two minutes per step, at most about 2000 steps; darkness
        // changes slowly, so a transition lands within one step of the true instant.
        var step = TimeSpan.FromMinutes(Math.Max(2, duration.TotalMinutes / 2000.0));
        // Example: a 600-minute voyage gives 0.3 minutes per 2000 steps, so 2-minute steps; 6000
        // minutes gives 3-minute steps.
        var mps = knots * 1852.0 / 3600.0;

        (double Lat, double Lon) Pos(TimeSpan t)
        {
            // Walk the legs to the boat's position along the route at time t.
            var s = Math.Min(total, t.TotalSeconds * mps);
            foreach (var leg in legs)
            {
                // The last leg absorbs any rounding remainder in the walked distance.
                if (s <= leg.Meters || leg == legs[^1])
                {
                    // A zero-length leg returns its start and avoids dividing by zero.
                    var f = leg.Meters > 0 ? Math.Clamp(s / leg.Meters, 0, 1) : 0;
                    return (leg.Lat1 + (leg.Lat2 - leg.Lat1) * f,
                            leg.Lon1 + (leg.Lon2 - leg.Lon1) * f);
                }

                s -= leg.Meters;
            }

            return (points[^1].Lat, points[^1].Lon);
        }

        bool? prev = null;
        DateTime? change = null;
        var dark = TimeSpan.Zero;
        TimeSpan lastT = TimeSpan.Zero;
        var start = false;
        var end = false;

        for (var t = TimeSpan.Zero; ; t += step)
        {
            // The last step is shortened so the finish instant is always sampled and the loop
            // ends.
            if (t > duration)
                t = duration;

            var (lat, lon) = Pos(t);
            var at = departUtc + t;
            var isDark = IsDark(lat, lon, at);

            if (prev == null)
                start = isDark;
            else if (prev != isDark)
                change = at;

            // An interval counts as dark when the sample ending it is dark, so each transition
            // shifts the total by up to one step.
            if (isDark && prev != null)
                dark += t - lastT;

            prev = isDark;
            lastT = t;
            end = isDark;
            if (t == duration)
                break;
        }

        return start || end || dark > TimeSpan.Zero
            ? new RouteDarkness(start, end, change, dark)
            : null;
    }

    public sealed record RouteDarkness(bool DarkAtStart, bool DarkAtEnd, DateTime? ChangeUtc, TimeSpan Dark);
}
