/*
 * Describes the card shapes a picker offers and maps each InstrumentCardType to an outline icon.
 * CardIcons.For switches on the type and builds a new CardIcon each call, reusing the private path
 * constants where several types share a mark and inlining one-off paths; any type without its own
 * arm gets the boat. Paths use SVG path syntax, with Fill drawn filled and Stroke drawn as an
 * outline. Stroke-only icons pass null! as Fill, so code reading Fill must handle null even though
 * the parameter is declared non-nullable. Because CardIcon is a record, two calls for the same
 * type compare equal even though each call allocates a new instance.
 */
namespace Seltabex.Display.Controls;

using System;
using Microsoft.Maui.Controls;
using Seltabex.Display.Models;

/// <summary>
/// A single instrument card shape shown as an outline icon. Icons live in one 24x24 coordinate
/// space so they render crisp at any size. An icon has a filled path, an optional stroked path
/// and an optional rotation.
/// </summary>
public sealed record CardIcon(string Fill, string? Stroke = null, double Rotation = 0);

/// <summary>
/// One selectable card shape. A picker is given a list of these.
/// </summary>
public sealed record CardPickerItem(
    string Group,
    string Label,
    CardIcon Icon,
    string? Detail = null,
    Func<View>? Preview = null,
    int Columns = 1,
    int Rows = 1);

/// <summary>
/// Outline marks for the card shapes. Kept in one place so every catalog draws a shape the same way.
/// </summary>
public static class CardIcons
{
    /// <summary>
    /// Used as a fill in two places: the default arm of For, for any type with no case of its own,
    /// and the Motion icon with a Rotation of 18. Each of its four subpaths ends in Z, so each
    /// closes into a fillable region.
    /// </summary>
    private const string Boat = "M2.6 16.6 H21.4 L19.1 21.1 C18.8 21.65 18.2 22 17.6 22 H6.4 C5.8 22 5.2 21.65 4.9 21.1 Z M11.6 2.2 H12.4 V15.2 H11.6 Z M13.1 3.4 L13.1 15.2 L20.3 15.2 Z M10.9 5.6 L10.9 15.2 L5.3 15.2 Z";
    /// <summary>
    /// Shared by Light and LightWide as a fill with no stroke, so the narrow and wide light cards
    /// show the same mark in the picker; editing it changes both.
    /// </summary>
    private const string Bulb = "M12 2.2 C8.3 2.2 5.3 5.2 5.3 8.9 C5.3 11.5 6.7 13.3 7.9 14.8 C8.5 15.55 8.9 16.2 9.05 17.1 H14.95 C15.1 16.2 15.5 15.55 16.1 14.8 C17.3 13.3 18.7 11.5 18.7 8.9 C18.7 5.2 15.7 2.2 12 2.2 Z M9.1 18.4 H14.9 V20 H9.1 Z M10.1 21.2 H13.9 V22.3 H10.1 Z";
    /// <summary>
    /// Fill-only icon for Weather. Its first subpath is a full circle drawn as two half arcs
    /// between the same two points, the usual SVG approach, because a single arc whose start and
    /// end points coincide draws nothing.
    /// </summary>
    private const string SunCloud = "M3.6 6.4 A3.4 3.4 0 1 0 10.4 6.4 A3.4 3.4 0 1 0 3.6 6.4 Z M10.2 20.6 H18.8 C20.9 20.6 22.2 19 22.2 17.1 C22.2 15.35 20.85 13.9 19.1 13.75 C18.5 11.6 16.55 10.1 14.25 10.1 C11.95 10.1 10 11.6 9.4 13.75 C7.65 13.9 6.3 15.35 6.3 17.1 C6.3 19.05 7.9 20.6 10.2 20.6 Z";
    /// <summary>
    /// Fill-only icon for the Anchor type. The second subpath is a smaller circle inside the first,
    /// so whether it shows as a hole depends on the fill rule the renderer applies.
    /// </summary>
    private const string Anchor = "M12 1.8 A2.9 2.9 0 1 0 12 7.6 A2.9 2.9 0 1 0 12 1.8 Z M12 3.7 A1 1 0 1 1 12 5.7 A1 1 0 1 1 12 3.7 Z M10.9 6.9 H13.1 V21.2 H10.9 Z M7.2 9.3 H16.8 V11.2 H7.2 Z M3.4 12.9 H5.7 C5.7 16.9 8.2 19.1 12 20 C15.8 19.1 18.3 16.9 18.3 12.9 H20.6 C20.6 18.4 17 21.4 12 22.3 C7 21.4 3.4 18.4 3.4 12.9 Z";
    /// <summary>
    /// Fill for both Map and MapWide. It is made of three closed quadrilaterals, so the icon needs
    /// no stroke part.
    /// </summary>
    private const string ChartMap = "M2.4 5.4 L8.6 3 V18.6 L2.4 21 Z M9.8 3 L14.2 5.2 V20.8 L9.8 18.6 Z M15.4 5.2 L21.6 3 V18.6 L15.4 20.8 Z";
    /// <summary>
    /// An open arc with no Z, so it only makes sense when stroked. For Speed it starts the stroke
    /// string and is concatenated with a needle segment. The leading space in that appended text
    /// keeps the M command apart from the arc's last coordinate.
    /// </summary>
    private const string GaugeArc = "M4.2 17.5 A9 9 0 1 1 19.8 17.5";
    /// <summary>
    /// The closed circle used as the Speed fill under GaugeArc. Its arc runs between x 10.2 and
    /// 13.8 at y 15, which puts its centre at 12,15. The needle in the Speed stroke starts at M12
    /// 15, so the hub and the needle line up; moving one means moving the other.
    /// </summary>
    private const string GaugeHub = "M10.2 15 A1.8 1.8 0 1 0 13.8 15 A1.8 1.8 0 1 0 10.2 15 Z";
    /// <summary>
    /// Fill shared by EngineTemp and Temperatures, each of which pairs it with its own stroke
    /// marks. Editing it changes both icons.
    /// </summary>
    private const string Thermometer = "M10 4.5 A2 2 0 0 1 14 4.5 V13.5 A4.2 4.2 0 1 1 10 13.5 Z";
    /// <summary>
    /// Stroke for Clock, ClockWide and ClockLarge, which all pass null! as the fill. It combines a
    /// closed circle with an open subpath for the hands. If it were filled, that open subpath would
    /// be closed implicitly into a triangle, so it belongs in Stroke only.
    /// </summary>
    private const string Clock = "M3 12 A9 9 0 1 0 21 12 A9 9 0 1 0 3 12 Z M12 7 V12 L15.5 14";
    /// <summary>
    /// Fill for Marina and MarinaWide, which both add the same extra stroke path. Fill and stroke
    /// are separate strings, so either can change without touching the other.
    /// </summary>
    private const string Bollard = "M9 5.8 A3 3 0 0 1 15 5.8 V8 H9 Z M7 9 H17 V11 H15.2 V18.8 H17 V21 H7 V18.8 H8.8 V11 H7 Z";

    /// <summary>The icon for a card shape. Unknown types fall back to the boat.</summary>
    public static CardIcon For(InstrumentCardType type) => type switch
    {
        InstrumentCardType.Speed => new CardIcon(GaugeHub, GaugeArc + " M12 15 L16.6 9.6"),
        InstrumentCardType.Depth => new CardIcon("M10.9 2.8 H13.1 V12.2 H16.4 L12 17 L7.6 12.2 H10.9 Z", "M3 20.6 Q6 18.6 9 20.6 Q12 22.6 15 20.6 Q18 18.6 21 20.6"),
        InstrumentCardType.Battery => new CardIcon("M2.5 7 H18.5 V17 H2.5 Z M4.3 8.8 V15.2 H16.7 V8.8 Z M19.5 10 H21.5 V14 H19.5 Z M5.6 10.1 H12.6 V13.9 H5.6 Z"),
        InstrumentCardType.Fuel => new CardIcon("M3.8 3.5 H13.2 V20 H3.8 Z M5.8 5.5 V10 H11.2 V5.5 Z M2.8 20 H14.2 V21.8 H2.8 Z", "M13.2 8.2 H15.4 L18.4 11.2 V17.2 A1.5 1.5 0 0 1 15.4 17.2 V13.4 H13.2"),
        InstrumentCardType.EngineRpm => new CardIcon("M7 6 H13 V8 H16 L18 10 H20 V8 H22 V16 H20 V14 H18 L16 18 H9 L7 16 H5 V13 H3.4 V17 H1.8 V9 H3.4 V11 H5 V8 H7 Z"),
        InstrumentCardType.EngineTemp => new CardIcon(Thermometer, "M15.6 15 Q17.3 13.8 19 15 Q20.7 16.2 22.2 15 M15.6 19 Q17.3 17.8 19 19 Q20.7 20.2 22.2 19"),
        InstrumentCardType.Position => new CardIcon("M12 2 A7 7 0 0 1 19 9 C19 14 12 22 12 22 C12 22 5 14 5 9 A7 7 0 0 1 12 2 Z M12 6.5 A2.5 2.5 0 1 0 12 11.5 A2.5 2.5 0 1 0 12 6.5 Z"),
        InstrumentCardType.Anchor => new CardIcon(Anchor),
        InstrumentCardType.Weather => new CardIcon(SunCloud),
        InstrumentCardType.Autopilot => new CardIcon("M9.8 12 A2.2 2.2 0 1 0 14.2 12 A2.2 2.2 0 1 0 9.8 12 Z M19.9 12 A1.4 1.4 0 1 0 22.7 12 A1.4 1.4 0 1 0 19.9 12 Z M1.3 12 A1.4 1.4 0 1 0 4.1 12 A1.4 1.4 0 1 0 1.3 12 Z M15.25 20.05 A1.4 1.4 0 1 0 18.05 20.05 A1.4 1.4 0 1 0 15.25 20.05 Z M5.95 20.05 A1.4 1.4 0 1 0 8.75 20.05 A1.4 1.4 0 1 0 5.95 20.05 Z M15.25 3.95 A1.4 1.4 0 1 0 18.05 3.95 A1.4 1.4 0 1 0 15.25 3.95 Z M5.95 3.95 A1.4 1.4 0 1 0 8.75 3.95 A1.4 1.4 0 1 0 5.95 3.95 Z", "M5.6 12 A6.4 6.4 0 1 0 18.4 12 A6.4 6.4 0 1 0 5.6 12 Z M12 12 L21.3 12 M12 12 L16.65 20.05 M12 12 L7.35 20.05 M12 12 L2.7 12 M12 12 L7.35 3.95 M12 12 L16.65 3.95"),
        InstrumentCardType.Wind => new CardIcon(null!, "M3 9 H15 A3 3 0 1 0 12 6 M3 13 H19 A3 3 0 1 1 16 16 M3 17 H10"),
        InstrumentCardType.Rudder => new CardIcon("M10.8 2 H13.2 V7.2 H10.8 Z M7 8 H17 V12.5 C17 17.6 14.3 21.4 9.4 22 C8 22.1 7 21.2 7 19.8 Z"),
        InstrumentCardType.ShorePower => new CardIcon("M8 2.5 H10 V7 H14 V2.5 H16 V7 H18 V11 A6 6 0 0 1 13 16.9 V21.5 H11 V16.9 A6 6 0 0 1 6 11 V7 H8 Z"),
        InstrumentCardType.Navigation => new CardIcon("M2.7 19 A2.3 2.3 0 1 0 7.3 19 A2.3 2.3 0 1 0 2.7 19 Z M17.8 2 H19.4 V9.2 H17.8 Z M19.4 2 L23 3.8 L19.4 5.6 Z", "M5 19 C9.5 19 8.5 12 12 12 C15.5 12 14.5 7.5 18.6 7.5"),
        InstrumentCardType.Clock or InstrumentCardType.ClockWide or InstrumentCardType.ClockLarge => new CardIcon(null!, Clock),
        InstrumentCardType.Light or InstrumentCardType.LightWide => new CardIcon(Bulb),
        InstrumentCardType.Map or InstrumentCardType.MapWide => new CardIcon(ChartMap),
        InstrumentCardType.Marina or InstrumentCardType.MarinaWide => new CardIcon(Bollard, "M2.5 22 Q5 20.5 7.5 22 M16.5 22 Q19 20.5 21.5 22"),
        InstrumentCardType.Climate => new CardIcon("M7 15.5 H17 A3.5 3.5 0 0 0 16.5 8.5 A5 5 0 0 0 7 9.5 A3 3 0 0 0 7 15.5 Z M12 17 C12 17 9.8 19.6 9.8 20.8 A2.2 2.2 0 0 0 14.2 20.8 C14.2 19.6 12 17 12 17 Z"),
        InstrumentCardType.Temperatures => new CardIcon(Thermometer, "M16 5 H19 M16 8.5 H19 M16 12 H19"),
        InstrumentCardType.Motion => new CardIcon(Boat, Rotation: 18),
        InstrumentCardType.DistanceLog => new CardIcon("M2.5 7 H21.5 V17 H2.5 Z M4.3 8.8 V15.2 H8.4 V8.8 Z M10 8.8 V15.2 H14 V8.8 Z M15.6 8.8 V15.2 H19.7 V8.8 Z"),
        InstrumentCardType.Charger => new CardIcon("M13.5 2 L5.5 13.5 H11 L9.5 22 L18.5 9.5 H12.8 Z"),
        InstrumentCardType.Solar => new CardIcon(null!, "M4 12 H20 L22 21 H2 Z M8.5 12 L7.5 21 M15.5 12 L16.5 21 M3 16.5 H21 M9 6.5 A3 3 0 1 0 15 6.5 A3 3 0 1 0 9 6.5 Z M12 1 V2 M17.5 6.5 H18.5 M5.5 6.5 H6.5"),
        InstrumentCardType.Drive => new CardIcon("M9.6 12 A2.4 2.4 0 1 0 14.4 12 A2.4 2.4 0 1 0 9.6 12 Z M12 9 C9.5 7 10 2.5 12 2.5 C14 2.5 14.5 7 12 9 Z M14.6 13.5 C17.58 12.34 21.23 15.02 20.23 16.75 C19.23 18.48 15.08 16.67 14.6 13.5 Z M9.4 13.5 C8.92 16.67 4.77 18.48 3.77 16.75 C2.77 15.02 6.42 12.34 9.4 13.5 Z"),
        InstrumentCardType.Windlass => new CardIcon(null!, "M6.34 21.34 L12.34 15.34 A2.6 2.6 0 0 0 8.66 11.66 L2.66 17.66 A2.6 2.6 0 0 0 6.34 21.34 Z M15.34 12.34 L21.34 6.34 A2.6 2.6 0 0 0 17.66 2.66 L11.66 8.66 A2.6 2.6 0 0 0 15.34 12.34 Z M8.6 15.4 L15.4 8.6"),
        InstrumentCardType.Switches => new CardIcon("M7 6 H17 A6 6 0 0 1 17 18 H7 A6 6 0 0 1 7 6 Z M7 7.8 A4.2 4.2 0 0 0 7 16.2 H17 A4.2 4.2 0 0 0 17 7.8 Z M17 8.6 A3.4 3.4 0 1 0 17 15.4 A3.4 3.4 0 1 0 17 8.6 Z"),
        InstrumentCardType.BusInfo => new CardIcon("M2.4 12 A2.6 2.6 0 1 0 7.6 12 A2.6 2.6 0 1 0 2.4 12 Z M16.4 5 A2.6 2.6 0 1 0 21.6 5 A2.6 2.6 0 1 0 16.4 5 Z M16.4 19 A2.6 2.6 0 1 0 21.6 19 A2.6 2.6 0 1 0 16.4 19 Z", "M7.6 12 H12 M12 5 V19 M12 5 H16.4 M12 19 H16.4"),
        InstrumentCardType.Spacer => new CardIcon(null!, "M4 7 V4 H7 M10.5 4 H13.5 M17 4 H20 V7 M20 10.5 V13.5 M20 17 V20 H17 M13.5 20 H10.5 M7 20 H4 V17 M4 13.5 V10.5"),
        InstrumentCardType.Container => new CardIcon(null!, "M3 6 A2 2 0 0 1 5 4 H19 A2 2 0 0 1 21 6 V18 A2 2 0 0 1 19 20 H5 A2 2 0 0 1 3 18 Z M6.5 8 H9.5 V16 H6.5 Z M10.5 8 H13.5 V16 H10.5 Z M14.5 8 H17.5 V16 H14.5 Z"),
        InstrumentCardType.Alarms => new CardIcon(null!, "M12 3 A5.5 5.5 0 0 1 17.5 8.5 V13 L19.5 16.5 H4.5 L6.5 13 V8.5 A5.5 5.5 0 0 1 12 3 Z M10 18.5 A2 2 0 0 0 14 18.5"),
        _ => new CardIcon(Boat)
    };
}
