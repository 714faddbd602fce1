/*
 * Turns nullable bus readings into display text and shows "--" for any missing value, so callers
 * can pass raw data straight in. Numbers get a fixed unit and format pattern. Codes, sides and
 * durations go through the Strings lookup. Join then drops blank and placeholder parts when
 * several texts share one line.
 */
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Core;

public static class BusDataText
{
    public const string NoValue = "--";

    /// <summary>
    /// The code's text is looked up under "prefix_value", for example "TempSource_3". If the lookup
    /// returns the key unchanged, the bare number "3" is shown instead.
    /// </summary>
    public static string Code(string prefix, int? code)
    {
        if (code is not { } value) return NoValue;
        var key = $"{prefix}_{value}";
        var text = Strings.Get(key);
        return text != key ? text : value.ToString();
    }

    public static string Celsius(double? c) =>
        c is { } value ? $"{value:0.0} °C" : NoValue;

    public static string Percent(double? p) =>
        p is { } value ? $"{value:0} %" : NoValue;

    public static string Hpa(double? hpa) =>
        hpa is { } value ? $"{value:0.0} hPa" : NoValue;

    public static string Degrees(double? d, string format = "0.0") =>
        d is { } value ? value.ToString(format) + "°" : NoValue;

    public static string Knots(double? kn) =>
        kn is { } value ? $"{value:0.0} kn" : NoValue;

    public static string Side(double? degrees, string format = "0")
    {
        if (degrees is not { } value) return NoValue;
        // Readings within half a degree of zero, such as -0.3, show as "0°". A positive value
        // picks the starboard text and a negative one the port text, and both get the absolute
        // value, so -12.4 with format "0" passes "12".
        if (Math.Abs(value) < 0.5) return "0°";
        return Strings.Format(value > 0 ? "Bus_ToStarboard" : "Bus_ToPort",
            new object[] { Math.Abs(value).ToString(format) });
    }

    public static string TemperatureName(LiveDataStore store, BusTemperature t)
    {
        // A sensor name found in the store wins. Otherwise the source text is used, and for
        // example instance 1 becomes "source 2", while instance 0 gets no number.
        var name = store.FindSensorName("temperature", t.Key);
        if (!string.IsNullOrWhiteSpace(name)) return name;
        var source = Code("TempSource", t.TemperatureSource);
        return t.Instance != 0 ? $"{source} {t.Instance + 1}" : source;
    }

    public static string Minutes(double? minutes)
    {
        if (minutes is not { } value) return NoValue;
        // Math.Round rounds midpoints to even, so 59.5 becomes 60 and then takes the hours branch
        // as 1 h 0 min, and 125 gives 2 and 5.
        var total = (int)Math.Round(value);
        if (total < 60) return Strings.Format("Nav_Minutes", new object[] { total });
        return Strings.Format("Nav_HoursMinutes", new object[] { total / 60, total % 60 });
    }

    /// <summary>
    /// If every part is blank or "--", the result is an empty string.
    /// </summary>
    public static string Join(params string?[] parts) =>
        string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p) && p != NoValue));
}
