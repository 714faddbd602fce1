/*
 * Parses a fixed set of vector icon outlines, written in path markup, into Geometry objects once,
 * when the class is first used, all through one shared PathGeometryConverter. Each public field
 * can then be given to a shape's Data, and all coordinates stay inside a 24-unit square.
 */
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

/// <summary>
/// Standard map symbols, normalized to 24×24.
/// </summary>
internal static class MapIcons
{
    /// <summary>
    /// Static readonly fields initialize in the order they appear, so this converter must stay
    /// above the icon fields, or Parse would run against null.
    /// </summary>
    private static readonly PathGeometryConverter Converter = new();
    /// <summary>
    /// An exception thrown while parsing any icon string surfaces as a TypeInitializationException
    /// on the first access to any member of the class.
    /// </summary>
    private static Geometry Parse(string data) =>
        (Geometry)Converter.ConvertFromInvariantString(data)!;

    /// <summary>
    /// F0 selects even-odd fill, so the inner circle (radius 7.6) cuts a 2-unit ring out of the
    /// outer one (radius 9.6). Each circle ends 0.01 away from its start because an arc whose
    /// endpoints coincide draws nothing.
    /// </summary>
    public static readonly Geometry Kompas     = Parse("F0 M12 2.4 A9.6 9.6 0 1 1 11.99 2.4 Z M12 4.4 A7.6 7.6 0 1 0 12.01 4.4 Z M12 6.6 L14.7 14.9 L12 13.2 L9.3 14.9 Z");
    /// <summary>
    /// F1 selects nonzero fill, and this outline is one closed polygon, so it has no holes.
    /// </summary>
    public static readonly Geometry PilOp      = Parse("F1 M12 2.6 L20 12.4 H15.4 V21.4 H8.6 V12.4 H4 Z");
    public static readonly Geometry Sigte      = Parse("F0 M11.1 2.2 H12.9 V5.2 H11.1 Z M11.1 18.8 H12.9 V21.8 H11.1 Z M2.2 11.1 H5.2 V12.9 H2.2 Z M18.8 11.1 H21.8 V12.9 H18.8 Z M12 5.9 A6.1 6.1 0 1 1 11.99 5.9 Z M12 7.7 A4.3 4.3 0 1 0 12.01 7.7 Z M12 9.6 A2.4 2.4 0 1 1 11.99 9.6 Z");
    public static readonly Geometry Kryds      = Parse("F1 M5.6 4.3 L12 10.7 L18.4 4.3 L19.7 5.6 L13.3 12 L19.7 18.4 L18.4 19.7 L12 13.3 L5.6 19.7 L4.3 18.4 L10.7 12 L4.3 5.6 Z");
    public static readonly Geometry Lod        = Parse("F1 M11.2 2.6 H12.8 V13 H11.2 Z M12 11.8 L15 17 L12 19.4 L9 17 Z M2.8 21 H21.2 V22.6 H2.8 Z");
    public static readonly Geometry Flueben     = Parse("F1 M9.6 18.6 L3.4 12.4 L5.2 10.6 L9.6 15 L18.8 5.8 L20.6 7.6 Z");
    public static readonly Geometry Parabol     = Parse("F0 M4.2 19.8 C4.2 13.2 9.5 7.9 16.1 7.9 V10.6 C11 10.6 6.9 14.7 6.9 19.8 Z M9.9 19.8 C9.9 16.4 12.7 13.6 16.1 13.6 V16.3 C14.2 16.3 12.6 17.9 12.6 19.8 Z M16.1 18.2 A1.6 1.6 0 1 1 16.09 18.2 Z M17.4 2.4 L21.6 6.6 L19 9.2 L14.8 5 Z");
    public static readonly Geometry Kort        = Parse("F1 M2.4 5.4 L8.6 3 V18.6 L2.4 21 Z M9.8 3 L14.2 5.2 V20.8 L9.8 18.6 Z M15.4 5.2 L21.6 3 V18.6 L15.4 20.8 Z");
    public static readonly Geometry Mere        = Parse("F1 M5.4 10 A2 2 0 1 1 5.39 10 Z M12 10 A2 2 0 1 1 11.99 10 Z M18.6 10 A2 2 0 1 1 18.59 10 Z");
    public static readonly Geometry Glas        = Parse("F0 M10.4 2.4 A8 8 0 1 1 10.39 2.4 Z M10.4 4.6 A5.8 5.8 0 1 0 10.41 4.6 Z M15.7 14.2 L21.6 20.1 L20.1 21.6 L14.2 15.7 Z");
    public static readonly Geometry Fuldskaerm = Parse("F0 M3 3 H10 V5 H5 V10 H3 Z M21 3 V10 H19 V5 H14 V3 Z M21 21 H14 V19 H19 V14 H21 Z M3 21 V14 H5 V19 H10 V21 H3 Z");
    /// <summary>
    /// Uses the same corner-bracket segments as Fuldskaerm, but each bracket's corner points toward
    /// the centre instead of outward.
    /// </summary>
    public static readonly Geometry ForladFuldskaerm = Parse("F0 M10 10 H3 V8 H8 V3 H10 Z M14 10 H21 V8 H16 V3 H14 Z M14 14 H21 V16 H16 V21 H14 Z M10 14 H3 V16 H8 V21 H10 Z");
    public static readonly Geometry By          = Parse("F0 M2.5 21 V10.5 L7.5 8 V21 Z M9 21 V3 H16 V21 Z M17.5 21 V11.5 H21.5 V21 Z M11 6 H12.6 V7.8 H11 Z M13.4 6 H15 V7.8 H13.4 Z M11 10 H12.6 V11.8 H11 Z M13.4 10 H15 V11.8 H13.4 Z M11 14 H12.6 V15.8 H11 Z M13.4 14 H15 V15.8 H13.4 Z");
    public static readonly Geometry Oe          = Parse("F1 M2 17 C5 11 9 8 12 8 C15 8 19 11 22 17 Z M2 19 H22 V20.6 H2 Z");
    /// <summary>
    /// Under even-odd fill, the 1.0-radius circle inside the 2.4-radius circle leaves a hole.
    /// </summary>
    public static readonly Geometry Anker       = Parse("F0 M12 2.4 A2.4 2.4 0 1 1 11.99 2.4 Z M12 3.8 A1.0 1.0 0 1 0 12.01 3.8 Z M11.1 7.1 H12.9 V19.1 C15.7 18.7 17.8 16.9 18.5 14.6 H16.6 L19.6 11.4 L21.4 15.4 L20.1 14.8 C19.1 18.4 15.9 20.9 12 20.9 C8.1 20.9 4.9 18.4 3.9 14.8 L2.6 15.4 L4.4 11.4 L7.4 14.6 H5.5 C6.2 16.9 8.3 18.7 11.1 19.1 Z M8 8.9 H16 V10.7 H8 Z");
    public static readonly Geometry Skib        = Parse("F1 M12 2.5 L18.4 20.6 L12 16.9 L5.6 20.6 Z");
    public static readonly Geometry Ur          = Parse("F0 M12 2.6 A9.4 9.4 0 1 1 11.99 2.6 Z M12 4.6 A7.4 7.4 0 1 0 12.01 4.6 Z M11.1 6.8 H12.9 V11.4 L16 13.3 L15.1 14.8 L11.1 12.4 Z");
}
