using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// Et enkelt forløb af sammenhængende positioner, ældste først.
/// </summary>
public sealed record AisPassage(List<AisTrackPoint> Points)
{
    /// <summary>
    /// Points must not be empty; an empty list throws here and in EndUtc.
    /// </summary>
    public DateTime StartUtc => Points[0].ObservedUtc;
    public DateTime EndUtc => Points[^1].ObservedUtc;

    public TimeSpan Duration => EndUtc - StartUtc;

    public double DistanceNauticalMiles
    {
        get
        {
            double meter = 0;
            for (int i = 1; i < Points.Count; i++)
                meter += GeoMath.HaversineMeters(
                    Points[i - 1].Latitude, Points[i - 1].Longitude,
                    Points[i].Latitude, Points[i].Longitude);
            return meter / GeoMath.MetersPerNauticalMile;
        }
    }

    /// <summary>
    /// Only positive reported speeds count. With none, DefaultIfEmpty yields a null, and Max of
    /// nullables then returns null.
    /// </summary>
    public double? TopSpeedKnots =>
        Points.Select(p => p.SpeedOverGroundKnots)
              .Where(s => s is { } v && v > 0)
              .DefaultIfEmpty()
              .Max();
}

/// <summary>
/// Deler et track (ældste først) op i forløb og sejladser.
/// </summary>
public static class AisPassages
{
    /// <summary>
    /// Et hul større end dette mellem to positioner skiller to forløb.
    /// </summary>
    public static readonly TimeSpan Gap = TimeSpan.FromHours(3);

    /// <summary>Knob. Under denne fart ligger båden stille.</summary>
    public const double MinFartKnob = 0.5;

    /// <summary>Korteste varighed for en sejlads.</summary>
    public static readonly TimeSpan MinVarighed = TimeSpan.FromMinutes(1);

    /// <summary>Sømil. Korteste distance for en sejlads.</summary>
    public const double MinAfstandSm = 0.2;

    /// <summary>
    /// Deler tracket op ved hvert hul større end <see cref="Gap"/>.
    /// Nyeste forløb først.
    /// </summary>
    public static List<AisPassage> Split(List<AisTrackPoint> aeldstFoerst)
    {
        var passages = new List<AisPassage>();

        if (aeldstFoerst.Count == 0)
            return passages;

        int start = 0;

        for (int i = 1; i < aeldstFoerst.Count; i++)
        {
            var morgen = aeldstFoerst[i].ObservedUtc - aeldstFoerst[i - 1].ObservedUtc;
            // A gap of exactly Gap keeps both positions in one passage; only a larger gap splits.
            if (morgen <= Gap)
                continue;

            // GetRange copies, so each passage owns its own list. Its length is always at least 1.
            passages.Add(new AisPassage(aeldstFoerst.GetRange(start, i - start)));
            start = i;
        }

        passages.Add(new AisPassage(aeldstFoerst.GetRange(start, aeldstFoerst.Count - start)));

        // Nyeste foran, så First() er det seneste forløb.
        passages.Reverse();
        return passages;
    }

    /// <summary>
    /// Deler hvert forløb videre op i sejladser efter farten. Nyeste først.
    /// </summary>
    public static List<AisPassage> Sejladser(List<AisTrackPoint> aeldstFoerst)
    {
        var sejladser = new List<AisPassage>();

        // Split returns newest first. Reversing gives oldest first, so the trips are added in time
        // order before the final reverse.
        foreach (var forløb in Split(aeldstFoerst).AsEnumerable().Reverse())
            sejladser.AddRange(DelPaaFart(forløb.Points));

        sejladser.Reverse();
        return sejladser;
    }

    /// <summary>
    /// Deler et forløb ved stilstand. Én langsom position midt i en
    /// sejlads tages med; to i træk afslutter sejladsen.
    /// </summary>
    private static IEnumerable<AisPassage> DelPaaFart(List<AisTrackPoint> segment)
    {
        var hook = new List<AisTrackPoint>();
        var langsommeITraek = 0;

        for (int i = 0; i < segment.Count; i++)
        {
            // A speed of exactly MinFartKnob counts as slow.
            if (FartVed(segment, i) > MinFartKnob)
            {
                langsommeITraek = 0;
                hook.Add(segment[i]);
                continue;
            }

            // Første langsomme position i træk hører stadig til sejladsen.
            if (++langsommeITraek == 1 && hook.Count > 0)
            {
                // A slow position never starts a trip, because hook must already hold a fast one.
                // The counter still rises while hook is empty, and only a fast position resets it.
                hook.Add(segment[i]);
                continue;
            }

            // The second slow position in a row closes the trip and is itself dropped.
            if (Faerdig(hook) is { } faerdig)
                yield return faerdig;

            hook = new List<AisTrackPoint>();
        }

        if (Faerdig(hook) is { } rest)
            yield return rest;
    }

    private static AisPassage? Faerdig(List<AisTrackPoint> punkter)
    {
        if (punkter.Count < 2)
            return null;

        var sejlads = new AisPassage(punkter);
        if (!ErSejlads(sejlads) || sejlads.DistanceNauticalMiles < MinAfstandSm)
            return null;

        return sejlads;
    }

    /// <summary>
    /// Et forløb er en sejlads, når det varer længere end
    /// <see cref="MinVarighed"/> og farten er over <see cref="MinFartKnob"/>.
    /// </summary>
    public static bool ErSejlads(AisPassage tur)
        => tur.Duration > MinVarighed && Fart(tur) > MinFartKnob;

    private static double FartVed(List<AisTrackPoint> segment, int i)
    {
        if (segment[i].SpeedOverGroundKnots is { } fart)
            return fart;

        if (i == 0)
            return 0;

        var sekunder = (segment[i].ObservedUtc - segment[i - 1].ObservedUtc).TotalHours;
        // The value is in hours, so the result is knots. For example, 1852 m over 0.5 h gives 2
        // knots. Duplicate or reversed timestamps give 0.
        if (sekunder <= 0)
            return 0;

        var meter = GeoMath.HaversineMeters(
            segment[i - 1].Latitude, segment[i - 1].Longitude,
            segment[i].Latitude, segment[i].Longitude);

        return meter / GeoMath.MetersPerNauticalMile / sekunder;
    }

    private static double Fart(AisPassage sejladser)
    {
        // This is the top reported speed if there is one, otherwise the average over the trip.
        if (sejladser.TopSpeedKnots is { } fart)
            return fart;

        var timer = sejladser.Duration.TotalHours;
        return timer > 0 ? sejladser.DistanceNauticalMiles / timer : 0;
    }

    /// <summary>
    /// Positionerne der skal tegnes: sejladsen der indeholder ankeret,
    /// ellers forløbet der indeholder det, ellers hele tracket. Uden anker
    /// den nyeste sejlads.
    /// </summary>
    public static List<AisTrackPoint> PassageFor(List<AisTrackPoint> aeldstFoerst, AisTrackPoint? anker)
    {
        // Returns the caller's own list instance.
        if (aeldstFoerst.Count < 2)
            return aeldstFoerst;

        foreach (var sejlads in Sejladser(aeldstFoerst))
        {
            // The anchor matches by identity, so it must be an element of the given list. With no
            // anchor, the first entry is the newest.
            if (anker is null || sejlads.Points.Any(p => ReferenceEquals(p, anker)))
                return sejlads.Points;
        }

        foreach (var forløb in Split(aeldstFoerst))
        {
            if (anker is null || forløb.Points.Any(p => ReferenceEquals(p, anker)))
                return forløb.Points;
        }

        return aeldstFoerst;
    }
}
