/*
 * Carries one marina's details as init-only data: its position, address and contact details,
 * enriched text arrays with their sources, photo credits, webcams, nearby places and gallery
 * photos. The array properties have no default value, so each one is null unless it is set at
 * construction.
 */
namespace Seltabex.Display.Models;

public sealed class Marina
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";

    public double Latitude { get; init; }
    public double Longitude { get; init; }

    public string? Address { get; init; }
    public string? City { get; init; }
    public string? PostalCode { get; init; }
    public string CountryCode { get; init; } = "";
    public string Source { get; init; } = "";
    public DateTime ImportedUtc { get; init; }
    public string? Website { get; init; }
    public string? BookingUrl { get; init; }
    public string? BookingProvider { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
    public string? Operator { get; init; }
    /// <summary>
    /// OpeningHours, Services and GuestBerthPricing each have a matching SourceUrls array.
    /// GuestBerthPricing also has an Evidence array.
    /// </summary>
    public string[] OpeningHours { get; init; }
    public string[] OpeningHoursSourceUrls { get; init; }
    public string[] Services { get; init; }
    public string[] ServicesSourceUrls { get; init; }
    public string[] GuestBerthPricing { get; init; }
    public string[] GuestBerthPricingSourceUrls { get; init; }
    public string[] GuestBerthPricingEvidence { get; init; }
    public DateTime? AiEnrichedUtc { get; init; }

    public bool HasPhoto { get; init; }
    public string? PhotoAttribution { get; init; }
    public string? PhotoLicense { get; init; }
    public string? PhotoSourceUrl { get; init; }
    public MarinaWebcam[] Webcams { get; init; }
    public MarinaNearbyPlace[] Nearby { get; init; }
    public MarinaGalleryPhoto[] Gallery { get; init; }

    /// <summary>
    /// Null when no distance was supplied for this marina.
    /// </summary>
    public double? DistanceKm { get; init; }

    public bool IsFavorite { get; init; }
}

/// <summary>
/// A gallery photo is identified by an integer Id. Its content type defaults to image/jpeg, and its
/// caption and credits are optional.
/// </summary>
public sealed record MarinaGalleryPhoto(
    int Id,
    string ContentType = "image/jpeg",
    string? Caption = null,
    string? Attribution = null,
    string? License = null);

/// <summary>
/// The distance is held in whole metres. AiOpeningHours and its update time are kept separately
/// from the OpeningHours string.
/// </summary>
public sealed record MarinaNearbyPlace(
    string Kind,
    string Name,
    double Latitude,
    double Longitude,
    int DistanceMetres,
    string? Category = null,
    string? Brand = null,
    bool IsGrocery = false,
    string? Website = null,
    string? Phone = null,
    string? OpeningHours = null,
    string[]? AiOpeningHours = null,
    DateTime? AiOpeningHoursUpdatedUtc = null,
    string? WikiRef = null);
