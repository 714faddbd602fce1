/*
 * Builds shared vector icon geometries once, when the class is first initialized, by parsing path
 * mini-language strings with a single converter. The raw path strings stay public as constants for
 * callers that want the data itself.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

public static class OnboardingIcons
{
    /// <summary>
    /// Declared before the geometry fields because static initializers run in textual order. If it
    /// were moved below them, Parse would see a null converter.
    /// </summary>
    private static readonly PathGeometryConverter Converter = new();

    public static readonly Geometry Sailboat = Parse(SailboatData);
    public static readonly Geometry Motorboat = Parse(MotorboatData);
    public static readonly Geometry Engine = Parse(EngineData);
    public static readonly Geometry Tank = Parse(TankData);
    public static readonly Geometry Battery = Parse(BatteryData);
    public static readonly Geometry Radio = Parse(RadioData);

    /// <summary>
    /// A malformed data string throws here during static initialization, so the first access to any
    /// member of the class fails.
    /// </summary>
    private static Geometry Parse(string data) =>
        (Geometry)Converter.ConvertFromInvariantString(data);

    /// <summary>
    /// F1 selects the nonzero fill rule, so every subpath fills solid.
    /// </summary>
    public const string SailboatData =
        "F1 M11 2.5 V15 H3.8 Z M12.6 4.5 C16.4 7.4 18.6 11 19.2 15 H12.6 Z M2 16.6 H22 L19.2 20.8 H4.8 Z";
    public const string MotorboatData =
        "F1 M8.4 8.6 H13.4 L16.4 12.6 H6.6 Z M1.8 13.8 H22.2 L19.4 19 H5.6 Z M10 6.2 H11.6 V8.6 H10 Z";
    public const string EngineData =
        "F1 M7 7 H14 V9 H17 L19 11 V16 L17 18 H9 L7 16 H5 V13 H3 V10 H5 Z M9 4.5 H13 V6.2 H9 Z M20 11.5 H22 V15.5 H20 Z";
    /// <summary>
    /// F0 selects even-odd fill, so each inner rectangle nested inside the outer shape cuts a hole,
    /// leaving an outline.
    /// </summary>
    public const string TankData =
        "F0 M6 4 H18 A2 2 0 0 1 20 6 V19 A2 2 0 0 1 18 21 H6 A2 2 0 0 1 4 19 V6 A2 2 0 0 1 6 4 Z M5.8 5.8 V19.2 H18.2 V5.8 Z M7.4 12 V17.6 H16.6 V12 Z M9.5 1.8 H14.5 V4 H9.5 Z";
    public const string BatteryData =
        "F0 M3 7 H21 V19 H3 Z M4.8 8.8 V17.2 H19.2 V8.8 Z M5.5 4.6 H9.5 V7 H5.5 Z M14.5 4.6 H18.5 V7 H14.5 Z M6.8 12.2 H10.8 V13.8 H6.8 Z M13 12.2 H17 V13.8 H13 Z M14.2 10.4 H15.8 V12.2 H14.2 Z M14.2 13.8 H15.8 V15.6 H14.2 Z";
    public const string RadioData =
        "F0 M6 7 H18 A2 2 0 0 1 20 9 V19 A2 2 0 0 1 18 21 H6 A2 2 0 0 1 4 19 V9 A2 2 0 0 1 6 7 Z M7 10 V14 H17 V10 Z M8 16.2 H10 V18.2 H8 Z M14 16.2 H16 V18.2 H14 Z M15.6 1.8 L17.2 2.4 L15.2 7 H13.4 Z";
}
