using System.Collections.Generic;

namespace Seltabex.Display.Models;

/// <summary>GET /api/pharmacies/nearby - the catalogue slice around the boat, nearest first.</summary>
public sealed class PharmacyListResponse
{
    /// <summary>
    /// Null, not an empty list, when the reply leaves it out; treat both as no pharmacies.
    /// </summary>
    public List<PharmacyInfo>? Pharmacies { get; set; }
}

/// <summary>One geocoding hit.</summary>
public sealed class PlaceHit
{
    /// <summary>
    /// Text fields start empty rather than null when the hit lacks them.
    /// </summary>
    public string Name { get; init; } = "";
    public string Class { get; init; } = "";
    public string Country { get; init; } = "";
    public string PostalCode { get; init; } = "";
    public double Latitude { get; init; }
    public double Longitude { get; init; }
}
