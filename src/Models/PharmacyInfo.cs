using System.Collections.Generic;

namespace Seltabex.Display.Models;

/// <summary>One pharmacy in the chart-area list. The hour windows stay raw ("0930–1330")
/// so every language formats them itself.</summary>
public sealed class PharmacyInfo
{
    public int Id { get; set; }
    /// <summary>
    /// Defaults to empty rather than null, so a nameless entry needs no null check.
    /// </summary>
    public string Name { get; set; } = "";
    public string? Street { get; set; }
    public string? PostalCode { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    /// <summary>
    /// Plain doubles: an absent coordinate reads as 0 rather than null.
    /// </summary>
    public double Lat { get; set; }
    public double Lon { get; set; }
    public string? Phone { get; set; }
    public string? Website { get; set; }
    /// <summary>day name → open windows, monday..sunday.</summary>
    public Dictionary<string, string[]>? Weekly { get; set; }
    /// <summary>yyyy-MM-dd → open windows, for holidays and opening changes.</summary>
    public Dictionary<string, string[]>? Dated { get; set; }
    /// <summary>The same opening times as one line of prose, eg "Mon-Fri 9-18, Sat 10-16".
    /// Shown as-is; the layout wraps it.</summary>
    public string? OpeningHoursText { get; set; }
    /// <summary>true → the catalogue puts this pharmacy on a duty rota.</summary>
    public bool? Duty { get; set; }
    /// <summary>Which sources' records went into this entry.</summary>
    public string? Source { get; set; }
    /// <summary>Catalogue timestamp the data was last seen current.</summary>
    public string? CheckedUtc { get; set; }
    /// <summary>
    /// Nullable, so a pharmacy can come without a distance; check for null before formatting or
    /// comparing it.
    /// </summary>
    public int? DistanceMetres { get; set; }
}
