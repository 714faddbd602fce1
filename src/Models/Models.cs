using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Maui.Controls.Shapes;
using Seltabex.Display.Core;

using MauiGeometry = Microsoft.Maui.Controls.Shapes.Geometry;

namespace Seltabex.Display.Models;

/// <summary>The marina services that can be shown, each with its icon path and label.</summary>
public static class MarinaServiceCatalog {
    /// <summary>
    /// Matches the "webcam" key in All; changing one without the other breaks the lookup.
    /// </summary>
    public const string WebcamKey = "webcam";

    /// <summary>
    /// XAML path markup; the cast is needed because the converter returns object. A leading F0
    /// fills even-odd so inner shapes cut holes, F1 fills nonzero.
    /// </summary>
    internal static MauiGeometry Parse(string data) =>
        (MauiGeometry)Converter.ConvertFromInvariantString(data);

    /// <summary>Look up a catalogue entry by its key. Unknown keys return a blank pin with the raw key as label.</summary>
    public static Entry Lookup(string key) => All.TryGetValue(key, out var entry) ? entry : Unknown with { LabelKey = key };

    /// <summary>
    /// An arc ending 0.01 off its start draws a near-full circle, since an arc back to its own
    /// start draws nothing. This pin is only handed out as copies from Lookup.
    /// </summary>
    private static readonly Entry Unknown = new("F1 M12 9.4 A2.6 2.6 0 1 1 11.99 9.4 Z", "MarinaService_Other");

    /// <summary>
    /// Keys are matched case-sensitively, exactly as written; anything else falls back to Unknown
    /// in Lookup.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Entry> All = new Dictionary<string, Entry> {
        ["toilet"]                = new("F1 M7 2.3 A2.1 2.1 0 1 1 6.99 2.3 Z M4.9 9.4 H9.1 V15.4 H7.9 V21.6 H6.1 V15.4 H4.9 Z M17 2.3 A2.1 2.1 0 1 1 16.99 2.3 Z M17 9.2 L20.6 16.4 H18.6 V21.6 H15.4 V16.4 H13.4 Z M11.6 3 H12.4 V21 H11.6 Z", "MarinaService_Toilet"),
        ["shower"]                = new("F1 M11.4 2.4 H13 V6.6 H11.4 Z M6.6 6.6 H17.8 L16 9.8 H8.4 Z M8.6 12.4 A1.2 1.2 0 1 1 8.59 12.4 Z M14.2 12.4 A1.2 1.2 0 1 1 14.19 12.4 Z M11.4 16.2 A1.2 1.2 0 1 1 11.39 16.2 Z M17 16.2 A1.2 1.2 0 1 1 16.99 16.2 Z M6 18.8 A1.2 1.2 0 1 1 5.99 18.8 Z", "MarinaService_Shower"),
        ["washing_machine"]       = new("F0 M3.6 2.6 H20.4 V21.4 H3.6 Z M5.6 4.6 H10.4 V6.4 H5.6 Z M17 4.4 A1.3 1.3 0 1 0 17.01 4.4 Z M12 7.6 A5.2 5.2 0 1 0 12.01 7.6 Z M12 10.2 A2.6 2.6 0 1 1 11.99 10.2 Z", "MarinaService_WashingMachine"),
        ["dryer"]                 = new("F0 M3.6 2.6 H20.4 V21.4 H3.6 Z M5.6 4.6 H10.4 V6.4 H5.6 Z M17 4.4 A1.3 1.3 0 1 0 17.01 4.4 Z M12 7.6 A5.2 5.2 0 1 0 12.01 7.6 Z M9 11.2 H15 V12.5 H9 Z M9 13.6 H15 V14.9 H9 Z M9 16 H15 V17.3 H9 Z", "MarinaService_Dryer"),
        ["electricity"]           = new("F1 M13.8 1.8 L6.2 13.4 H11 L9.4 22.2 L17.8 9.8 H13.2 Z", "MarinaService_Electricity"),
        ["water"]                 = new("F1 M12 2 C12 2 5.2 10.4 5.2 15 A6.8 6.8 0 1 0 18.8 15 C18.8 10.4 12 2 12 2 Z", "MarinaService_Water"),
        ["diesel"]                = new("F0 M3.6 2.8 H14 V21 H3.6 Z M5.8 5 H11.8 V9.4 H5.8 Z M2.4 21 H15.2 V22.8 H2.4 Z M15.4 6.8 H17.2 V17 A2.2 2.2 0 0 0 21.6 17 V10.4 H19.4 V8.6 H21.6 V17 A4 4 0 0 1 15.4 17 Z", "MarinaService_Diesel"),
        ["petrol"]                = new("F0 M5.2 2.6 H18.8 V21.4 H5.2 Z M5.2 8 H18.8 V9.8 H5.2 Z M5.2 14.2 H18.8 V16 H5.2 Z", "MarinaService_Petrol"),
        ["boat_ramp"]             = new("F1 M2.6 17.2 L18.4 6.2 L20.8 9.6 L5 20.6 Z M2.4 21 H21.6 V22.8 H2.4 Z", "MarinaService_BoatRamp"),
        ["crane"]                 = new("F1 M6.2 3.4 H8.4 V20.2 H6.2 Z M3.2 20.2 H11.4 V22.2 H3.2 Z M6.2 3.4 H20.6 V5.6 H6.2 Z M17.6 5.6 H19.2 V11.2 H17.6 Z M16.2 11.2 H20.6 V13.6 H16.2 Z", "MarinaService_Crane"),
        ["mast_crane"]            = new("F1 M3.6 6 H20.4 V8.2 H3.6 Z M4.4 8.2 H6.6 V21.8 H4.4 Z M17.4 8.2 H19.6 V21.8 H17.4 Z M11.2 8.2 H12.8 V13.8 H11.2 Z M9.6 13.8 H14.4 V16.4 H9.6 Z", "MarinaService_MastCrane"),
        ["waste_disposal"]        = new("F0 M9.4 2.2 H14.6 V4.4 H9.4 Z M4.2 4.4 H19.8 V6.8 H4.2 Z M5.8 7.6 H18.2 L17 21.8 H7 Z M9.2 10.4 H10.8 V18.8 H9.2 Z M13.2 10.4 H14.8 V18.8 H13.2 Z", "MarinaService_WasteDisposal"),
        ["pump_out"]              = new("F0 M4.2 3 H19.8 V12 H4.2 Z M6.4 5.2 H17.6 V9.8 H6.4 Z M11.1 13.2 V17.4 H8.2 L12 22.6 L15.8 17.4 H12.9 V13.2 Z", "MarinaService_PumpOut"),
        ["wifi"]                  = new("F1 M3.2 16.4 H6.4 V21.4 H3.2 Z M8 12.6 H11.2 V21.4 H8 Z M12.8 8.8 H16 V21.4 H12.8 Z M17.6 5 H20.8 V21.4 H17.6 Z", "MarinaService_Wifi"),
        ["cafe_restaurant"]       = new("F0 M4.8 2.4 H11 V9.4 A2.3 2.3 0 0 1 8.9 11.7 V21.6 H6.9 V11.7 A2.3 2.3 0 0 1 4.8 9.4 Z M6.7 2.4 H7.5 V8 H6.7 Z M8.3 2.4 H9.1 V8 H8.3 Z M15.2 2.4 C17.8 2.4 19.2 6 19.2 9.6 C19.2 11.6 18.2 12.9 16.9 13.2 V21.6 H14.9 V2.4 Z", "MarinaService_CafeRestaurant"),
        ["shop"]                  = new("F1 M12 2 A4.4 4.4 0 0 1 16.4 6.4 H14.5 A2.5 2.5 0 0 0 9.5 6.4 H7.6 A4.4 4.4 0 0 1 12 2 Z M4.8 7.4 H19.2 L17.9 21.8 H6.1 Z", "MarinaService_Shop"),
        ["bike_rental"]           = new("F0 M5.8 11 A4.6 4.6 0 1 1 5.79 11 Z M5.8 13.2 A2.4 2.4 0 1 0 5.81 13.2 Z M18.2 11 A4.6 4.6 0 1 1 18.19 11 Z M18.2 13.2 A2.4 2.4 0 1 0 18.21 13.2 Z M6.8 14.8 H17.2 V16.4 H6.8 Z M9.6 15.6 L12.8 7.6 L14.4 8.2 L11.2 16.2 Z M11.8 7 H16.8 V8.6 H11.8 Z", "MarinaService_BikeRental"),
        ["playground"]            = new("F1 M12 9.2 L16.6 17.8 H7.4 Z M3 17.2 L20.2 8.4 L21.3 10.6 L4.1 19.4 Z M2.6 20.4 H21.4 V22.2 H2.6 Z", "MarinaService_Playground"),
        ["barbecue_area"]         = new("F1 M13.4 1.4 C13.4 5.2 9.4 6.4 8 9.8 C6.7 12.8 7.4 16.6 10.2 18.9 C9.3 16.6 10 14.3 11.7 12.8 C11.9 15.1 13.3 16.1 14.6 17.4 C15.9 18.7 15.8 20.4 15.1 21.9 C18.6 20.6 20.6 17.3 20.6 13.9 C20.6 8.4 16.3 5.4 13.4 1.4 Z", "MarinaService_BarbecueArea"),
        ["wheelchair_accessible"] = new("F0 M14 1.8 A2.3 2.3 0 1 1 13.99 1.8 Z M11.4 7 H13.6 V13.2 H18.6 V15.4 H11.4 Z M12 10.6 A6.6 6.6 0 1 1 11.99 10.6 Z M12 13 A4.2 4.2 0 1 0 12.01 13 Z M17.4 14.6 L20.8 20.2 L18.9 21.4 L15.6 15.8 Z", "MarinaService_WheelchairAccessible"),
        ["laundry"]               = new("F1 M3.4 11.2 H14.6 V19.4 A2.2 2.2 0 0 1 12.4 21.6 H5.6 A2.2 2.2 0 0 1 3.4 19.4 Z M17.2 5.6 A2.7 2.7 0 1 1 17.19 5.6 Z M20.6 10.8 A1.8 1.8 0 1 1 20.59 10.8 Z M13.4 2.6 A1.7 1.7 0 1 1 13.39 2.6 Z", "MarinaService_Laundry"),
        ["harbor_office"]         = new("F0 M4.4 2.6 H19.6 V21.8 H4.4 Z M6.8 5.2 H9.8 V7.8 H6.8 Z M10.5 5.2 H13.5 V7.8 H10.5 Z M14.2 5.2 H17.2 V7.8 H14.2 Z M6.8 9.6 H9.8 V12.2 H6.8 Z M10.5 9.6 H13.5 V12.2 H10.5 Z M14.2 9.6 H17.2 V12.2 H14.2 Z M6.8 14 H9.8 V16.6 H6.8 Z M14.2 14 H17.2 V16.6 H14.2 Z M10.4 14.8 H13.6 V21.8 H10.4 Z", "MarinaService_HarborOffice"),
        ["security"]              = new("F0 M7.4 9.6 V6.8 A4.6 4.6 0 0 1 16.6 6.8 V9.6 H14.4 V6.8 A2.4 2.4 0 0 0 9.6 6.8 V9.6 Z M4.6 9.6 H19.4 V21.8 H4.6 Z M12 12.4 A1.9 1.9 0 1 0 12.01 12.4 Z M11.2 15.4 H12.8 V18.8 H11.2 Z", "MarinaService_Security"),
        ["beach"]                 = new("F1 M3 11.4 A9 9 0 0 1 21 11.4 Z M11.2 11.4 H12.8 V20.8 H11.2 Z M2.6 20.8 H21.4 V22.6 H2.6 Z", "MarinaService_Beach"),
        ["parking"]               = new("F0 M2.8 2.8 H21.2 V21.2 H2.8 Z M8.6 6.2 H13.6 A4 4 0 0 1 13.6 14.2 H11 V17.8 H8.6 Z M11 8.6 H13.6 A1.6 1.6 0 0 1 13.6 11.8 H11 Z", "MarinaService_Parking"),
        ["motorhome_facilities"]  = new("F0 M2.4 6.4 H15.2 L19.4 10.6 H21.6 V17.2 H2.4 Z M4.6 8.6 H9.2 V12.2 H4.6 Z M11.4 8.6 H14.4 V12.2 H11.4 Z M7.4 15.4 A2.7 2.7 0 1 1 7.39 15.4 Z M17.4 15.4 A2.7 2.7 0 1 1 17.39 15.4 Z", "MarinaService_MotorhomeFacilities"),
        ["public_transport_nearby"] = new("F0 M3.4 3 H20.6 V17.4 H3.4 Z M5.6 5.2 H18.4 V10.2 H5.6 Z M6 12.4 A1.5 1.5 0 1 0 6.01 12.4 Z M16.5 12.4 A1.5 1.5 0 1 0 16.51 12.4 Z M6.8 15.2 A2.5 2.5 0 1 1 6.79 15.2 Z M17.2 15.2 A2.5 2.5 0 1 1 17.19 15.2 Z", "MarinaService_PublicTransportNearby"),
        ["chandlery"]             = new("F1 M6.6 9.8 H17.4 V13.6 H6.6 Z M2.4 7.8 L8 9.8 V13.6 L2.4 15.6 Z M21.6 7.8 L16 9.8 V13.6 L21.6 15.6 Z M9.8 13.6 H14.2 V19.6 H9.8 Z M7.2 19.6 H16.8 V21.8 H7.2 Z", "MarinaService_Chandlery"),
        ["repair_service"]        = new("F0 M14.6 2.2 A5.7 5.7 0 1 1 14.59 2.2 Z M14.6 5.2 A2.7 2.7 0 1 0 14.61 5.2 Z M4 17.4 L13.6 7.8 L16 10.2 L6.4 19.8 Z", "MarinaService_RepairService"),
        ["sauna"]                 = new("F1 M6.4 2.6 H8 V8.8 H6.4 Z M11.2 1.6 H12.8 V8.8 H11.2 Z M16 2.6 H17.6 V8.8 H16 Z M6 14.6 A3.4 3.4 0 1 1 5.99 14.6 Z M13.4 15.4 A2.8 2.8 0 1 1 13.39 15.4 Z M18.6 16.4 A2.2 2.2 0 1 1 18.59 16.4 Z M2.6 20.6 H21.4 V22.4 H2.6 Z", "MarinaService_Sauna"),
        ["swimming_pool"]         = new("F1 M7.4 3.2 A2.4 2.4 0 1 1 7.39 3.2 Z M10 9.6 L20.4 6.2 L21 8.3 L10.6 11.7 Z M2.6 14.6 H21.4 V16.6 H2.6 Z M2.6 18.8 H21.4 V20.8 H2.6 Z", "MarinaService_SwimmingPool"),
        ["guest_kitchen"]         = new("F1 M4.2 8.8 H19.8 V16.6 A3.6 3.6 0 0 1 16.2 20.2 H7.8 A3.6 3.6 0 0 1 4.2 16.6 Z M1.8 10.2 H4.2 V12.6 H1.8 Z M19.8 10.2 H22.2 V12.6 H19.8 Z M7.8 3.4 H9.4 V7.4 H7.8 Z M11.2 2.4 H12.8 V7.4 H11.2 Z M14.6 3.4 H16.2 V7.4 H14.6 Z", "MarinaService_GuestKitchen"),
        ["webcam"]                = new("F0 M8.8 3 H15.2 L16.6 5.4 H20.6 V20 H3.4 V5.4 H7.4 Z M12 8.4 A4.6 4.6 0 1 0 12.01 8.4 Z M12 10.6 A2.4 2.4 0 1 1 11.99 10.6 Z", "MarinaService_Webcam"),
    };

    /// <summary>
    /// Initialised after All; this works only because entries parse on first Geometry access, never
    /// while All is built.
    /// </summary>
    private static readonly PathGeometryConverter Converter = new();

    /// <summary>One catalogue entry: the icon's path data and the key of its localized label.</summary>
    public sealed record Entry(string IconData, string LabelKey) {
        /// <summary>
        /// Cached per instance, so each catalogue entry parses once; copies made by Lookup start
        /// uncached, since Unknown itself is never drawn.
        /// </summary>
        private MauiGeometry? _geometry;

        /// <summary>
        /// Looked up on each read, so it follows a language change.
        /// </summary>
        public string Label => Strings.Get(LabelKey);

        /// <summary>The icon, parsed on first use.</summary>
        public MauiGeometry Geometry => _geometry ??= Parse(IconData);
    }
}

/// <summary>One live webcam at a marina.</summary>
public sealed class MarinaWebcam {
    public string Name { get; init; } = "";
    public string Url { get; init; } = "";
    public string? ImageUrl { get; init; }
    public string? EmbedUrl { get; init; }
    public string? StreamUrl { get; init; }
    public bool Approved { get; init; }
}

/// <summary>One nautical warning.</summary>
public sealed class MaritimeWarning {
    /// <summary>
    /// Required text defaults to empty, never null; optional fields are nullable.
    /// </summary>
    public string Id { get; init; } = "";
    public string Source { get; init; } = "";
    public string Country { get; init; } = "";
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
    public string? Area { get; init; }
    public string? Instruction { get; init; }
    public string? Severity { get; init; }
    public string? Kind { get; init; }
    public DateTime? ValidFromUtc { get; init; }
    public DateTime? ValidToUtc { get; init; }
    public double? DistanceNm { get; init; }
    public DateTime? FetchedUtc { get; init; }

    /// <summary>
    /// Whether this warning is in force during any part of the given stretch — an unset edge
    /// is open-ended on its side.
    /// </summary>
    public bool Overlaps(DateTime fromLocal, DateTime toLocal) {
        // Unset edges become DateTime.MinValue and MaxValue, so a warning with neither overlaps
        // every stretch.
        var from = ValidFromUtc?.ToLocalTime() ?? DateTime.MinValue;
        var to = ValidToUtc?.ToLocalTime() ?? DateTime.MaxValue;
        // Strict comparisons: a warning valid 10:00–12:00 does not overlap a stretch from 12:00 to
        // 14:00.
        return from < toLocal && to > fromLocal;
    }
}

/// <summary>The status of one media player on the boat.</summary>
public sealed class MediaPlayerStatus {
    public int Source { get; init; }

    /// <summary>The make of the player.</summary>
    public string? Brand { get; init; }

    /// <summary>The model of the player.</summary>
    public string? Name { get; init; }
    
    public bool? PowerOn { get; init; }
    /// <summary>Which of this player's sources is selected right now.</summary>
    public int? CurrentSourceId { get; init; }

    /// <summary>The kind of the selected source.</summary>
    public int? CurrentSourceType { get; init; }

    public string? PlayStatus { get; init; }

    /// <summary>Track position within the album, 1...TrackCount.</summary>
    public int? TrackNumber { get; init; }
    /// <summary>
    /// Upper bound for TrackNumber.
    /// </summary>
    public int? TrackCount { get; init; }
    public double? LengthSeconds { get; init; }
    /// <summary>How far into the current track the player is, in seconds.</summary>
    public double? PositionSeconds { get; init; }
    public string? Title { get; init; }
    public string? Artist { get; init; }
    public string? Album { get; init; }

    /// <summary>The tuned frequency in hertz.</summary>
    public double? TunerFrequencyHz { get; init; }
    public string? TunerBand { get; init; }

    /// <summary>Whether the player itself is muted.</summary>
    public bool? Muted { get; init; }

    /// <summary>True for broadcast radio.</summary>
    public bool IsRadio { get; init; }

    /// <summary>True while a track is playing.</summary>
    public bool IsPlaying => PlayStatus == "playing";

    /// <summary>
    /// Null when CurrentSourceId is null or no source has that id; with duplicate ids the first
    /// wins.
    /// </summary>
    public string? CurrentSourceName => Sources.FirstOrDefault(s => s.Id == CurrentSourceId)?.Name;

    /// <summary>
    /// Both lists start empty, so the lookup above needs no null check unless null is set on init.
    /// </summary>
    public List<MediaSourceInfo> Sources { get; init; } = [];
    public List<MediaZone> Zones { get; init; } = [];

    /// <summary>Whether to draw the transport and volume controls at all.</summary>
    public bool Controllable { get; init; } = true;

    /// <summary>The volume slider's top end.</summary>
    public int VolumeMax { get; init; } = 24;
}

/// <summary>One selectable music source on the player.</summary>
public sealed class MediaSourceInfo {
    public int Id { get; init; }
    public string Name { get; init; }
    public int Type { get; init; }
}

/// <summary>One output zone — what speaker region of the boat this volume controls.</summary>
public sealed class MediaZone {
    public int Zone { get; init; }
    public string? Name { get; init; }
    public int? Volume { get; init; }
    public int? Limit { get; init; }
}
/// <summary>One vessel known to be in distress.</summary>
public sealed class DscDistressCall {
    public long Mmsi { get; init; }

    /// <summary>The nature-of-distress code as received.</summary>
    public int? Nature { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public DateTime FirstUtc { get; init; }
    public DateTime LastUtc { get; init; }

    public bool Acknowledged { get; init; }

    public bool Relayed { get; init; }
    public int Received { get; init; }

    public bool Alarming { get; init; }
    /// <summary>How far off the vessel's position is, when one is known.</summary>
    public double? DistanceNm { get; init; }
    public double? BearingDegrees { get; init; }

    /// <summary>
    /// Both coordinates are needed; one alone counts as no position.
    /// </summary>
    public bool HasPosition => Latitude is not null && Longitude is not null;
}

/// <summary>One unanswered inbound DSC call.</summary>
public sealed class DscIncomingCall {
    public string Id { get; set; } = "";
    public long? CallerMmsi { get; set; }
    public string? CallerName { get; set; }
    public int? Channel { get; set; }
    public int? Category { get; set; }
    public int? Telecommand { get; set; }
    public DateTime ReceivedUtc { get; set; }
    public bool Dismissed { get; set; }
}
/// <summary>
/// SOG and STW differ by the current, so both are kept; either may be missing.
/// </summary>
public sealed class SpeedInfo {
    /// <summary>Speed over the ground (SOG).</summary>
    public double? SpeedOverGroundKnots { get; init; }

    /// <summary>Speed through the water (STW).</summary>
    public double? SpeedThroughWaterKnots { get; init; }

    public DateTime? Timestamp { get; init; }
}

/// <summary>
/// COG and heading differ by drift and leeway; WindReading uses the heading to turn true wind
/// direction into an angle off the bow.
/// </summary>
public sealed class CourseInfo {
    /// <summary>Course over the ground</summary>
    public double? CourseOverGroundDegrees { get; init; }

    /// <summary>Where the bow points</summary>
    public double? HeadingDegrees { get; init; }

    public DateTime? Timestamp { get; init; }
}

/// <summary>Water depth from the depth sounder, with its offset.</summary>
public sealed class DepthInfo {
    public double? DepthMeters { get; init; }
    public double? OffsetMeters { get; init; }
    public DateTime? Timestamp { get; init; }
}

/// <summary>The boat's autopilot, as the most recent status says.</summary>
public sealed class AutopilotStatus {
    public bool? Engaged { get; init; }
    /// <summary>
    /// A raw code; Mode carries the text to show.
    /// </summary>
    public int? SteeringMode { get; init; }
    /// <summary>Plain words the panel can show as-is.</summary>
    public string? Mode { get; init; }
    public double? LockedHeadingDegrees { get; init; }
    public DateTime? Timestamp { get; init; }
    public List<UnsupportedAutopilotInfo>? Unsupported { get; init; }
}

/// <summary>One autopilot (or rudder controller) on the bus this app doesn't know how to command.</summary>
public sealed class UnsupportedAutopilotInfo {
    public string? Manufacturer { get; init; }
    public string? Model { get; init; }

    /// <summary>Plain words, already resolved — "Autopilot" or "Rudder controller".</summary>
    public string? DeviceType { get; init; }

    public bool Hopeful { get; init; }
}

/// <summary>The latest wind reading.</summary>
public sealed class WindStatus {
    /// <summary>
    /// Apparent wind; WindReading shows these unchanged unless true wind is chosen and complete.
    /// </summary>
    public double? SpeedKnots { get; init; }
    public double? AngleDegrees { get; init; }

    public int? Reference { get; init; }
    public DateTime? Timestamp { get; init; }

    /// <summary>The direction the wind is blowing from.</summary>
    public double? TrueDirectionDegrees { get; init; }

    /// <summary>
    /// True wind is used only when this, TrueDirectionDegrees and a heading are all present.
    /// </summary>
    public double? TrueSpeedKnots { get; init; }
}

/// <summary>Where the vessel is, with the reading's time and where it came from.</summary>
public sealed class PositionInfo {
    /// <summary>
    /// Not nullable, so an instance always holds a position and its time.
    /// </summary>
    public double LatitudeDegrees { get; init; }
    public double LongitudeDegrees { get; init; }
    public DateTime Timestamp { get; init; }
    public int? SatelliteCount { get; init; }
    public bool IsFromOnboardGnss { get; init; }
    public bool IsCompassNavigation { get; init; }
}

/// <summary>One locally attached GNSS receiver and whether it can supply a usable fix.</summary>
public sealed class GnssInfo {
    public string Port { get; init; }
    public bool Receiving { get; init; }
    public bool HasFix { get; init; }
    public int? Satellites { get; init; }
    public bool InUse { get; init; }
}

/// <summary>One account's notification preferences.</summary>
public sealed class NotificationSettings {
    public string? EmailAddress { get; set; }
    public string? SmsPhoneNumber { get; set; }
}

/// <summary>The official charts on offer, what is unlocked locally and the state of the chart packs.</summary>
public sealed class OfficialChartsStatus {
    public OfficialChartsCatalog? Catalog { get; init; }
    public List<OfficialChartLocal> Local { get; init; } = new();
    public List<OfficialChartPackStatus> Packs { get; init; } = new();
}

public sealed class OfficialChartLocal {
    public string Country { get; init; } = "";
    public string? PackVersion { get; init; }
    public DateTime? UnlockedUntil { get; init; }
    /// <summary>The box can use this country's charts.</summary>
    public bool Supported { get; init; }
}

/// <summary>The official chart products on offer.</summary>
public sealed class OfficialChartsCatalog {
    /// <summary>
    /// These defaults apply when the catalogue omits them: DKK, a twelve-month entitlement, a
    /// 90-day renewal window.
    /// </summary>
    public string Currency { get; init; } = "DKK";
    public int EntitlementMonths { get; init; } = 12;
    public int RenewalWindowDays { get; init; } = 90;
    public List<OfficialChartOffer> Items { get; init; } = new();
    public bool Enabled { get; init; }
    public bool CanPurchase { get; init; }
    public string? CannotPurchaseReason { get; init; }
}

public sealed class OfficialChartOffer {
    public string Country { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>
    /// In minor currency units: 12950 is 129.50 DKK.
    /// </summary>
    public int PriceMinor { get; init; }
    public DateTime? EntitledUntil { get; init; }
    public DateTime ValidUntilIfBoughtNow { get; init; }
    public bool KeyAvailable { get; init; }
    public bool? CanBuyNow { get; init; }
}

/// <summary>The checkout's result for buying one chart product.</summary>
public sealed class OfficialChartCheckoutResponse {
    public OfficialChartCheckoutResult? Result { get; init; }
}

public sealed class OfficialChartCheckoutResult {
    /// <summary>
    /// Status and Message default to empty, never null.
    /// </summary>
    public string Status { get; init; } = "";
    public string? PaymentUrl { get; init; }
    public string Message { get; init; } = "";
    public string? OrderNumber { get; init; }
}

public sealed class OfficialChartsSyncResponse {
    public bool Synced { get; init; }
    public List<OfficialChartLocal> Local { get; init; } = new();
}

public sealed class OfficialChartPackStatus {
    public string Country { get; init; } = "";
    public string State { get; init; } = "";
    public string? LocalVersion { get; init; }
    public string? RemoteVersion { get; init; }
    /// <summary>
    /// Long so packs over 2 GB fit; progress is DownloadedBytes / TotalBytes, only meaningful while
    /// TotalBytes is above zero.
    /// </summary>
    public long DownloadedBytes { get; init; }
    public long TotalBytes { get; init; }
}
