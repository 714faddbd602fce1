/*
 * Builds a fixed set of vector icon shapes by parsing path-markup strings into Geometry objects
 * held in static fields. Parse hands each string to one shared PathGeometryConverter, and the
 * fields are filled in declaration order when the class is first used. Each string begins with a
 * fill-rule prefix: F1 selects nonzero filling and F0 selects even-odd filling, which decides
 * whether inner subpaths show as holes. Readonly fixes only the reference, so every caller that
 * reads a field gets the same Geometry instance.
 */
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

internal static class NavMenuIcons
{
    /// <summary>
    /// This must stay declared above the icon fields. Static field initializers run in textual
    /// order, so moving it lower would leave it null when the first Parse call runs and make type
    /// initialization fail.
    /// </summary>
    static readonly PathGeometryConverter Converter = new();

    /// <summary>
    /// The cast and the null-forgiving operator assume the converter returns a Geometry. Malformed
    /// markup throws here, inside the static initializer, so the first access to any member of the
    /// class fails with a TypeInitializationException.
    /// </summary>
    static Geometry Parse(string data) => (Geometry)Converter.ConvertFromInvariantString(data)!;

    /// <summary>
    /// A full circle is drawn as one arc that ends 0.01 short of its start, with the large-arc flag
    /// set. An arc back to its own start point defines no circle, so the small offset is what makes
    /// the shape appear.
    /// </summary>
    public static readonly Geometry Instrumenter = Parse(
        "F1 M3.6 15.4 A8.4 8.4 0 0 1 20.4 15.4 H17.6 A5.6 5.6 0 0 0 6.4 15.4 Z " +
        "M11.1 15.8 L12.9 15 L16.8 9.9 L15.6 9 Z M12 13.6 A1.8 1.8 0 1 1 11.99 13.6 Z " +
        "M4.6 17 H19.4 V18.6 H4.6 Z");

    /// <summary>
    /// Under even-odd filling, a region covered by an even number of subpaths stays empty, so a
    /// subpath drawn inside another cuts a hole instead of filling again.
    /// </summary>
    public static readonly Geometry Noedsignal = Parse(
        "F0 M12 2.2 A9.8 9.8 0 1 1 11.99 2.2 Z M12 6.6 A5.4 5.4 0 1 0 12.01 6.6 Z " +
        "M10.7 2.6 H13.3 V6.2 H10.7 Z M10.7 17.8 H13.3 V21.4 H10.7 Z M2.6 10.7 H6.2 V13.3 H2.6 Z M17.8 10.7 H21.4 V13.3 H17.8 Z");

    public static readonly Geometry Lys = Parse(
        "F1 M12 2.2 C8.3 2.2 5.3 5.2 5.3 8.9 C5.3 11.5 6.7 13.3 7.9 14.8 C8.5 15.55 8.9 16.2 9.05 17.1 H14.95 " +
        "C15.1 16.2 15.5 15.55 16.1 14.8 C17.3 13.3 18.7 11.5 18.7 8.9 C18.7 5.2 15.7 2.2 12 2.2 Z " +
        "M9.1 18.4 H14.9 V20 H9.1 Z M10.1 21.2 H13.9 V22.3 H10.1 Z");

    public static readonly Geometry Vejr = Parse(
        "F1 M3.6 6.4 A3.4 3.4 0 1 0 10.4 6.4 A3.4 3.4 0 1 0 3.6 6.4 Z " +
        "M10.2 20.6 H18.8 C20.9 20.6 22.2 19 22.2 17.1 C22.2 15.35 20.85 13.9 19.1 13.75 C18.5 11.6 16.55 10.1 14.25 10.1 " +
        "C11.95 10.1 10 11.6 9.4 13.75 C7.65 13.9 6.3 15.35 6.3 17.1 C6.3 19.05 7.9 20.6 10.2 20.6 Z");

    /// <summary>
    /// Here circles are drawn as two half arcs between opposite points, such as 12 1.8 and 12 7.6,
    /// which avoids the near-coincident endpoint used elsewhere.
    /// </summary>
    public static readonly Geometry Marina = Parse(
        "F1 M12 1.8 A2.9 2.9 0 1 0 12 7.6 A2.9 2.9 0 1 0 12 1.8 Z M12 3.7 A1 1 0 1 1 12 5.7 A1 1 0 1 1 12 3.7 Z " +
        "M10.9 6.9 H13.1 V21.2 H10.9 Z M7.2 9.3 H16.8 V11.2 H7.2 Z M3.4 12.9 H5.7 C5.7 16.9 8.2 19.1 12 20 " +
        "C15.8 19.1 18.3 16.9 18.3 12.9 H20.6 C20.6 18.4 17 21.4 12 22.3 C7 21.4 3.4 18.4 3.4 12.9 Z");

    public static readonly Geometry Kort = Parse(
        "F1 M2.4 5.4 L8.6 3 V18.6 L2.4 21 Z M9.8 3 L14.2 5.2 V20.8 L9.8 18.6 Z M15.4 5.2 L21.6 3 V18.6 L15.4 20.8 Z");

    public static readonly Geometry Kortpakker = Parse(
        "F1 M6 2.4 H21.6 V17.6 H19.8 V4.2 H6 Z M2.4 7.8 L7 6 V19.8 L2.4 21.6 Z M8.2 6 L12.6 7.8 V21.6 L8.2 19.8 Z " +
        "M13.8 7.8 L18.2 6 V19.8 L13.8 21.6 Z");

    public static readonly Geometry Logbog = Parse(
        "F1 M4.74 19.52 L11.74 9.52 L10.26 8.48 L3.26 18.48 Z M11.4 9.8 L20.4 5.3 L19.6 3.7 L10.6 8.2 Z " +
        "M4 16.9 A2.4 2.4 0 1 1 3.99 16.9 Z M11 7 A2 2 0 1 1 10.99 7 Z M20 2.3 A2.2 2.2 0 1 1 19.99 2.3 Z");

    public static readonly Geometry Musik = Parse(
        "F1 M9 3.8 L20 1.8 V5 L9 7 Z M9 4 H10.8 V18 H9 Z M18.2 2.2 H20 V16 H18.2 Z " +
        "M4.4 18 A3.2 2.4 0 1 1 10.8 18 A3.2 2.4 0 1 1 4.4 18 Z M13.6 16 A3.2 2.4 0 1 1 20 16 A3.2 2.4 0 1 1 13.6 16 Z");

    public static readonly Geometry Batteri = Parse(
        "F0 M2.6 7.4 H18.4 V16.6 H2.6 Z M4.4 9.2 H16.6 V14.8 H4.4 Z M19.6 10.4 H21.6 V13.6 H19.6 Z " +
        "M5.6 10.4 H8 V13.6 H5.6 Z M8.9 10.4 H11.3 V13.6 H8.9 Z M12.2 10.4 H14.6 V13.6 H12.2 Z");

    public static readonly Geometry Skibe = Parse(
        "F1 M3 16.4 H21 L18.7 21 H5.3 Z M11.2 4 H12.8 V15.2 H11.2 Z M13.6 6 L19.6 15.2 H13.6 Z M10.4 8.4 L10.4 15.2 H5.6 Z");

    public static readonly Geometry Indstillinger = Parse(
        "F1 M3 5.6 H21 V7.2 H3 Z M3 11.2 H21 V12.8 H3 Z M3 16.8 H21 V18.4 H3 Z M8 3.8 A2.6 2.6 0 1 1 7.99 3.8 Z " +
        "M15 9.4 A2.6 2.6 0 1 1 14.99 9.4 Z M10 15 A2.6 2.6 0 1 1 9.99 15 Z");

    public static readonly Geometry Funktioner = Parse(
        "F0 M3 3 H10.6 V10.6 H3 Z M4.6 4.6 H9 V9 H4.6 Z M13.4 3 H21 V10.6 H13.4 Z M15 4.6 H19.4 V9 H15 Z " +
        "M3 13.4 H10.6 V21 H3 Z M4.6 15 H9 V19.4 H4.6 Z M13.4 13.4 H21 V21 H13.4 Z M15 15 H19.4 V19.4 H15 Z");

    /// <summary>
    /// Under the nonzero rule, the inner circle's arc uses sweep flag 0 while the outer uses 1.
    /// Because the two run in opposite directions their windings cancel, which leaves a hole that
    /// same-direction arcs would fill.
    /// </summary>
    public static readonly Geometry SeltabexIndstillinger = Parse(
        "F1 M12 4.8 A7.2 7.2 0 1 1 11.99 4.8 Z M12 9 A3 3 0 1 0 12.01 9 Z M10.6 1.8 H13.4 V5.4 H10.6 Z " +
        "M10.6 18.6 H13.4 V22.2 H10.6 Z M1.8 10.6 H5.4 V13.4 H1.8 Z M18.6 10.6 H22.2 V13.4 H18.6 Z " +
        "M15.82 6.2 L18.22 3.8 L20.2 5.78 L17.8 8.18 Z M6.2 8.18 L3.8 5.78 L5.78 3.8 L8.18 6.2 Z " +
        "M17.8 15.82 L20.2 18.22 L18.22 20.2 L15.82 17.8 Z M8.18 17.8 L5.78 20.2 L3.8 18.22 L6.2 15.82 Z");

    public static readonly Geometry Kommunikation = Parse(
        "F1 M12 10 A2 2 0 1 1 11.99 10 Z M16.24 7.76 A6 6 0 0 1 16.24 16.24 L15.11 15.11 A4.4 4.4 0 0 0 15.11 8.89 Z " +
        "M19.07 4.93 A10 10 0 0 1 19.07 19.07 L17.94 17.94 A8.4 8.4 0 0 0 17.94 6.06 Z " +
        "M7.76 7.76 A6 6 0 0 0 7.76 16.24 L8.89 15.11 A4.4 4.4 0 0 1 8.89 8.89 Z " +
        "M4.93 4.93 A10 10 0 0 0 4.93 19.07 L6.06 17.94 A8.4 8.4 0 0 1 6.06 6.06 Z");

    public static readonly Geometry Nmea2000Enheder = Parse(
        "F1 M2 5.2 H22 V6.8 H2 Z M5.2 6.8 H6.8 V12 H5.2 Z M11.2 6.8 H12.8 V12 H11.2 Z M17.2 6.8 H18.8 V12 H17.2 Z " +
        "M3.6 12 H8.4 V17.6 H3.6 Z M9.6 12 H14.4 V17.6 H9.6 Z M15.6 12 H20.4 V17.6 H15.6 Z");

    public static readonly Geometry Bluetooth = Parse(
        "F1 M12.8 2 L12.8 22 L11.2 22 L11.2 2 Z M6.71 6.49 L18.11 15.99 L17.09 17.21 L5.69 7.71 Z " +
        "M18.16 17.18 L12.56 22.58 L11.44 21.42 L17.04 16.02 Z M5.69 16.29 L17.09 6.79 L18.11 8.01 L6.71 17.51 Z " +
        "M17.04 7.98 L11.44 2.58 L12.56 1.42 L18.16 6.82 Z");

    public static readonly Geometry SlukSkaerm = Parse(
        "F1 M16.93 5.96 A8.6 8.6 0 1 1 7.07 5.96 L8.21 7.59 A6.6 6.6 0 1 0 15.79 7.59 Z M11 2.2 H13 V12 H11 Z");

    public static readonly Geometry DelTur = Parse(
        "F1 M18 2.2 A2.8 2.8 0 1 1 17.99 2.2 Z M6 9.2 A2.8 2.8 0 1 1 5.99 9.2 Z M18 16.2 A2.8 2.8 0 1 1 17.99 16.2 Z " +
        "M6.9 10.6 L17.1 4.7 L17.9 6.1 L7.7 12 Z M7.7 12 L17.9 17.9 L17.1 19.3 L6.9 13.4 Z");

    /// <summary>
    /// The nested circle and ellipses are separate subpaths, so even-odd filling alternates filled
    /// and empty bands where they overlap rather than stacking them.
    /// </summary>
    public static readonly Geometry Websted = Parse(
        "F0 M12 2.4 A9.6 9.6 0 1 1 11.99 2.4 Z M12 4.4 A7.6 7.6 0 1 0 12.01 4.4 Z M4.8 11.1 H19.2 V12.9 H4.8 Z " +
        "M12 4.4 A4.6 7.6 0 1 1 11.99 4.4 Z M12 4.4 A2.6 7.6 0 1 0 12.01 4.4 Z");

    public static readonly Geometry Alarm = Parse(
        "F1 M12 2.4 C8.9 2.4 6.6 4.8 6.6 7.9 V12.3 L4.6 15.6 V17 H19.4 V15.6 L17.4 12.3 V7.9 C17.4 4.8 15.1 2.4 12 2.4 Z " +
        "M9.6 18.2 H14.4 C14.4 19.6 13.3 20.6 12 20.6 C10.7 20.6 9.6 19.6 9.6 18.2 Z");

    public static readonly Geometry LogUd = Parse(
        "F1 M4 3 H13 V7 H11 V5 H6 V19 H11 V17 H13 V21 H4 Z M15.5 7.5 L20 12 L15.5 16.5 L14.1 15.1 L16.2 13 H9 V11 H16.2 L14.1 8.9 Z");

    public static readonly Geometry Afslut = Parse(
        "F1 M11 2.5 H13 V12 H11 Z M7.05 5.6 L8.45 7 A6.5 6.5 0 1 0 15.55 7 L16.95 5.6 A8.5 8.5 0 1 1 7.05 5.6 Z");
}
