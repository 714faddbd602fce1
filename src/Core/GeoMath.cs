/*
 * Spherical-earth helpers for the distance, initial bearing and degree-minute text of latitude and
 * longitude pairs given in decimal degrees. All of them convert to radians internally and assume a
 * mean earth radius.
 */
namespace Seltabex.Display.Core;

public static class GeoMath
{
    private const double EarthRadiusMeters = 6371000d;

    public const double MetersPerNauticalMile = 1852d;

    /// <summary>
    /// This is the haversine formula on a 6371 km sphere. One degree of latitude gives an angle of
    /// about 0.017453 rad, which is about 111195 m or 60.04 nautical miles through DistanceSm.
    /// </summary>
    public static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = ToRadians(lat2 - lat1);
        var dLon = ToRadians(lon2 - lon1);
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
              + Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2))
              * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        var angle = 2 * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h));
        return EarthRadiusMeters * angle;
    }

    /// <summary>Afstanden i sømil.</summary>
    public static double DistanceSm(double lat1, double lon1, double lat2, double lon2)
        => HaversineMeters(lat1, lon1, lat2, lon2) / MetersPerNauticalMile;

    private static double ToRadians(double degrees) => degrees * Math.PI / 180d;

    public static double BearingDegrees(double fromLat, double fromLon, double toLat, double toLon)
    {
        var phi1 = ToRadians(fromLat);
        var phi2 = ToRadians(toLat);
        var dLon = ToRadians(toLon - fromLon);
        var y = Math.Sin(dLon) * Math.Cos(phi2);
        var x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLon);
        // Atan2 returns a value in (-180, 180]. Adding 360 and taking the remainder maps it to [0,
        // 360), so due west (-90) becomes 270. Identical points give 0.
        return (Math.Atan2(y, x) * 180d / Math.PI + 360d) % 360d;
    }

    /// <summary>
    /// The sign is dropped, so the caller must pick the hemisphere letter from it. For example,
    /// 55.6761 becomes 55° and 0.6761 × 60 = 40.566', which prints as "55°40.566'" after the given
    /// hemisphere.
    /// </summary>
    public static string FormatCoordinate(double decimalDegrees, string hemisphere)
    {
        var abs = Math.Abs(decimalDegrees);
        var degrees = (int)abs;
        var minutes = (abs - degrees) * 60d;
        return $"{hemisphere} {degrees:00}°{minutes:00.000}'";
    }
}
