/*
 * Plain data classes for live AIS targets, vessel search results, tracks and logged passages;
 * every list property starts as an empty list rather than null. The only behaviour is in
 * AisPassageSummary. Maalinger decodes the compact Path string into AisTrackPoint objects, timing
 * each point as an offset from StartUtc and looking up reporter names in Sources. Rute reduces
 * that same result to bare coordinates for drawing. Both methods parse the strings again on every
 * call, so nothing is cached between calls.
 */
namespace Seltabex.Display.Models;

public sealed class AisTarget
{
    public uint Mmsi { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? SpeedOverGroundKnots { get; set; }
    public double? CourseOverGroundDegrees { get; set; }
    public double? TrueHeadingDegrees { get; set; }
    public string? NavigationStatus { get; set; }
    public string? ShipName { get; set; }
    public string? ShipType { get; set; }
    public string? CallSign { get; set; }
    public string? Imo { get; set; }
    public string? Destination { get; set; }
    public DateTime? EtaUtc { get; set; }
    public double? LengthMeters { get; set; }
    public double? BeamMeters { get; set; }
    public double? DraughtMeters { get; set; }
    public DateTime? PositionTimestampUtc { get; set; }
    public AisTargetSource Source { get; set; }
    public string ProviderName { get; set; } = "";
    public DateTime LastUpdatedUtc { get; set; }
}

public sealed class AisHistoryVessel
{
    public long Mmsi { get; set; }
    public string? Name { get; set; }
    public string? ShipType { get; set; }
    public string? CallSign { get; set; }
    public string? Imo { get; set; }
    public double? LengthMeters { get; set; }
    public double? BeamMeters { get; set; }
    public double? DraughtMeters { get; set; }
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? SpeedOverGroundKnots { get; set; }
    public double? CourseOverGroundDegrees { get; set; }
    public string? NavigationStatus { get; set; }
    public string? Destination { get; set; }
    public DateTime? PositionTimestampUtc { get; set; }
    public string? ProviderName { get; set; }
    public int TrackPointCount { get; set; }
}

public sealed class AisLocalVessel
{
    public uint Mmsi { get; set; }
    public string? Name { get; set; }
    public string? CallSign { get; set; }
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public int PointCount { get; set; }
}

public sealed class AisVesselSearchResponse
{
    public List<AisHistoryVessel> Items { get; set; } = new();
    public List<AisLocalVessel> LocalItems { get; set; } = new();
    public int Total { get; set; }
    public bool FleetAvailable { get; set; }
}

public sealed class AisTrackResponse
{
    public List<AisTrackPoint> FleetPoints { get; set; } = new();
    public List<AisTrackPoint> OwnPoints { get; set; } = new();
    public bool FleetAvailable { get; set; }
}

public sealed class AisTrackPoint
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? SpeedOverGroundKnots { get; set; }
    public double? CourseOverGroundDegrees { get; set; }
    public double? TrueHeadingDegrees { get; set; }
    public string? NavigationStatus { get; set; }
    public string? Destination { get; set; }
    public DateTime ObservedUtc { get; set; }
    public string? ReportedByBoatName { get; set; }
}

public sealed class AisPassageListResponse
{
    public List<AisPassageSummary> Items { get; set; } = new();
    public int Total { get; set; }
}

public sealed class AisPassageSummary
{
    public long Id { get; set; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    public int DurationSeconds { get; set; }
    public double DistanceNauticalMiles { get; set; }
    public double? TopSpeedKnots { get; set; }
    public int PointCount { get; set; }
    public double StartLatitude { get; set; }
    public double StartLongitude { get; set; }
    public double EndLatitude { get; set; }
    public double EndLongitude { get; set; }
    // Komprimeret rute: semikolonsepareret `sekunder,breddegrad,længdegrad[,fart,kurs,kildeindeks]`.
    // Kildeindekset peger ind i `Sources` (adskilt med |).
    public string? Path { get; set; }
    public string? Sources { get; set; }
    public bool IsOpen { get; set; }
    /// <summary>
    /// Built from DurationSeconds alone, not from EndUtc minus StartUtc; 5400 gives 1 hour 30
    /// minutes.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromSeconds(DurationSeconds);

    // Ruten som punkter med tid og hastighed.
    public List<AisTrackPoint> Maalinger()
    {
        var punkter = new List<AisTrackPoint>();
        // A missing or blank path gives an empty list, never null.
        if (string.IsNullOrWhiteSpace(Path)) return punkter;
        // Reporter names are split on '|' with empty entries dropped; with no Sources, any later
        // source index is out of range and no name is set.
        var kilder = string.IsNullOrWhiteSpace(Sources)
            ? Array.Empty<string>()
            : Sources.Split('|', StringSplitOptions.RemoveEmptyEntries);
        foreach (var del in Path.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Fields are split on ',' without dropping empty entries, so an empty field keeps its
            // position and simply fails to parse.
            var h = del.Split(',');
            // Det ældste punkt er kun et koordinatpar (ingen hastighed/kurs).
            if (h.Length == 2)
            {
                // Here the two fields are latitude then longitude, with no seconds field; the
                // point is stamped with StartUtc, and it is dropped if either number fails to
                // parse.
                if (Tal(h[0]) is double b1 && Tal(h[1]) is double l1)
                    punkter.Add(new AisTrackPoint { Latitude = b1, Longitude = l1, ObservedUtc = StartUtc });
                continue;
            }
            if (h.Length < 3) continue;
            // Unparsable coordinates drop the whole segment rather than adding a point at 0,0.
            if (Tal(h[1]) is not double bredde || Tal(h[2]) is not double længde) continue;
            // An unparsable time falls back to zero, which places the point at StartUtc. Example:
            // with Path "0,55.1,12.3;60,55.2,12.4,5.5,270,1" and Sources "A|B", the first segment
            // gives a point at StartUtc with no speed or course. The second gives a point 60
            // seconds later at 5.5 knots and course 270, reported by B.
            var sekunder = Tal(h[0]) ?? 0;
            var punkt = new AisTrackPoint
            {
                ObservedUtc = StartUtc.AddSeconds(sekunder),
                Latitude = bredde, Longitude = længde,
                SpeedOverGroundKnots = h.Length > 3 ? Tal(h[3]) : null,
                CourseOverGroundDegrees = h.Length > 4 ? Tal(h[4]) : null
            };
            // The source index must parse as an integer inside the Sources array; otherwise
            // ReportedByBoatName stays null but the point is still kept.
            if (h.Length > 5 && int.TryParse(h[5], out var kilde) && kilde >= 0 && kilde < kilder.Length)
                punkt.ReportedByBoatName = kilder[kilde];
            punkter.Add(punkt);
        }
        return punkter;
    }

    // Kun positionerne – til ruten på kortet.
    public List<(double Latitude, double Longitude)> Rute()
    {
        // Decodes the full path again on each call and keeps only latitude and longitude, in path
        // order.
        return Maalinger().Select(p => (p.Latitude, p.Longitude)).ToList();
    }

    /// <summary>
    /// Parses with the invariant culture and float style, so a decimal point is expected; any
    /// failure returns null instead of throwing.
    /// </summary>
    private static double? Tal(string s) => double.TryParse(s, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
}
