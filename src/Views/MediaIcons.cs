/*
 * Builds a fixed set of vector icons once, when the class is first used, by parsing SVG-style path
 * strings through one shared PathGeometryConverter, and exposes them as read-only geometries for
 * binding. ForSource maps a numeric media source type to one of these icons: 10 gives Bluetooth, 5
 * gives Usb, and any unlisted value such as 7 falls back to Note.
 */
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

internal static class MediaIcons
{
    /// <summary>
    /// Static initializers run top to bottom, so this must stay above every icon field; moved below
    /// them, Parse would run while Converter is still null.
    /// </summary>
    private static readonly PathGeometryConverter Converter = new();

    /// <summary>
    /// The cast assumes the converter returns a Geometry for path markup.
    /// </summary>
    private static Geometry Parse(string data) => (Geometry)Converter.ConvertFromInvariantString(data)!;

    // ----- Playback (single geometry; bound to a Path.Data) -----
    public static readonly Geometry Afspil = Parse("M8 5 L19 12 L8 19 Z");
    public static readonly Geometry Pause = Parse("M7 5 H10.5 V19 H7 Z M13.5 5 H17 V19 H13.5 Z");
    public static readonly Geometry Forrige = Parse("M5 5 H7.5 V19 H5 Z M19 5 V19 L8.5 12 Z");
    public static readonly Geometry Naeste = Parse("M16.5 5 H19 V19 H16.5 Z M5 5 V19 L15.5 12 Z");
    public static readonly Geometry SoegNed = Parse("M11.5 5 V19 L3 12 Z M21 5 V19 L12.5 12 Z");
    public static readonly Geometry SoegOp = Parse("M12.5 5 V19 L21 12 Z M3 5 V19 L11.5 12 Z");

    // ON / OFF: shares the display power icon from the navigation menu.
    public static readonly Geometry TaendSluk = NavMenuIcons.SlukSkaerm;

    /// <summary>
    /// The arc ends at 8.61 rather than 8.6 because an arc whose end equals its start is not drawn;
    /// the tiny offset gives an almost closed circle, and Usb and Note use the same trick.
    /// </summary>
    public static readonly Geometry Radio = Parse("M3.5 9 H20.5 V20 H3.5 Z M7 9 L17 3.8 M8.6 14.5 A2.4 2.4 0 1 0 8.61 14.5 Z M14 12.5 H17.5 M14 15 H17.5 M14 17.5 H17.5");
    public static readonly Geometry Bluetooth = Parse("M6.8 7.2 L17 16.8 L12 21.6 V2.4 L17 7.2 L6.8 16.8");
    public static readonly Geometry Usb = Parse("M12 2.6 V17 M9.6 5 L12 2.6 L14.4 5 M12 13.4 L7.6 11 V8.4 M12 11.4 L16.4 9 V6.8 M6.6 7.2 H8.6 V9.2 H6.6 Z M16.4 5.6 A1.1 1.1 0 1 0 16.41 5.6 Z M12 17.2 A2.2 2.2 0 1 0 12.01 17.2 Z");
    public static readonly Geometry Aux = Parse("M12 2.4 V7.6 M9 7.6 H15 V12.6 H9 Z M10.4 12.6 V21.6 H13.6 V12.6 M10.4 16.4 H13.6");
    public static readonly Geometry Note = Parse("M9 18 V5 L19.5 3 V16 M9 18 A2.6 2.6 0 1 1 8.99 18 Z M19.5 16 A2.6 2.6 0 1 1 19.49 16 Z M9 9 L19.5 7");

    // ----- Volume header -----
    public static readonly Geometry Hoejttaler = Parse("M3.5 9.4 H7.4 L12.4 5.4 V18.6 L7.4 14.6 H3.5 Z M15.6 9 Q17.6 12 15.6 15 M18.2 6.4 Q22 12 18.2 17.6");
    /// <summary>
    /// Reuses the Hoejttaler speaker outline, with two crossing lines in place of the sound waves.
    /// </summary>
    public static readonly Geometry LydFra = Parse("M3.5 9.4 H7.4 L12.4 5.4 V18.6 L7.4 14.6 H3.5 Z M16 9.6 L20.8 14.4 M20.8 9.6 L16 14.4");

    /// <summary>The icon for a media source type.</summary>
    public static Geometry ForSource(int type) => type switch
    {
        0 or 1 or 14 or 15 => Radio,
        10 => Bluetooth,
        5 or 6 or 9 => Usb,
        2 or 3 or 4 => Aux,
        _ => Note,
    };
}
