/*
 * Turns forecast days into short localized sentences, with all text taken from Strings keys. Day
 * picks a weather category at 9, 14 and 20 o'clock, falling back to the day's own code when an
 * hour is missing. It then adds a wind note and the maximum temperature. Overall counts rainy
 * days, reports the temperature range, compares the first and last halves of the period for a
 * trend and counts strong-wind days.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

public static class WeatherSummaryText
{
    /// <summary>
    /// Wind thresholds in m/s: 8 or more gives the fresh-wind phrase and 13.9 or more the strong
    /// one; below 8 no wind text is added.
    /// </summary>
    private const double FreshWindMs = 8d;
    private const double StrongWindMs = 13.9;

    public static string Day(WeatherDay day)
    {
        var morning = CategoryAtHour(day.Hours, 9) ?? Categorize(day.WeatherCode);
        var afternoon = CategoryAtHour(day.Hours, 14) ?? Categorize(day.WeatherCode);
        var evening = CategoryAtHour(day.Hours, 20) ?? Categorize(day.WeatherCode);
        // Chooses a sentence shape by which of the three parts match; for example, clear, clear,
        // rain gives WSum_MostThenEvening. Morning equal to evening but not to afternoon has no
        // shape of its own and falls through to WSum_ThreeParts.
        var weatherPart = morning == afternoon && afternoon == evening
            ? Strings.Format("WSum_AllDay", Name(morning))
            : morning == afternoon
                ? Strings.Format("WSum_MostThenEvening", Name(morning), Name(evening))
                : afternoon == evening
                    ? Strings.Format("WSum_MorningThenRest", Name(morning), Name(afternoon))
                    : Strings.Format("WSum_ThreeParts", Name(morning), Name(afternoon), Name(evening));
        var windDirWord = WeatherCodeMapper.CompassAbbreviation(day.WindDirectionDegDominant);
        var windPart = day.WindSpeedMaxMs >= StrongWindMs
            ? Strings.Format("WSum_WindStrong", windDirWord)
            : day.WindSpeedMaxMs >= FreshWindMs ? Strings.Format("WSum_WindFresh", windDirWord) : "";
        // No space is inserted between the weather part and the wind phrase, and the maximum
        // temperature is rounded to whole degrees.
        return Capitalize(weatherPart) + windPart + ". " + Strings.Format("WSum_UpTo", day.TempMaxC.ToString("0"));
    }

    public static string Overall(IReadOnlyList<WeatherDay> days)
    {
        if (days.Count == 0)
        {
            return "";
        }
        var rainyCount = days.Count(IsRainy);
        var dryCount = days.Count - rainyCount;
        // With 5 days and 2 rainy, 2 <= 5/2 (integer 2) gives mostly dry, while 3 rainy days give
        // mostly wet.
        var word = rainyCount == 0 ? Strings.Get("WSum_Dry")
            : dryCount == 0 ? Strings.Get("WSum_Wet")
            : rainyCount <= days.Count / 2 ? Strings.Get("WSum_MostlyDry")
            : Strings.Get("WSum_MostlyWet");
        var text = Strings.Format(
            "WSum_TempRange",
            word,
            days.Min(d => d.TempMinC).ToString("0"),
            days.Max(d => d.TempMaxC).ToString("0"));
        // The half is at least 1 and rounds down, so with 5 days the third day sits in neither
        // half. With a single day both halves are that same day, which gives no trend.
        var half = Math.Max(1, days.Count / 2);
        var firstRaining = days.Take(half).Count(IsRainy);
        var secondRaining = days.Skip(days.Count - half).Count(IsRainy);
        // More rain in the late half adds the wetter trend; more rain in the early half, with at
        // least one dry day, adds the stable trend.
        if (secondRaining > firstRaining && rainyCount > 0) { text += " " + Strings.Get("WSum_TrendWetter"); }
        else if (firstRaining > secondRaining && dryCount > 0) { text += " " + Strings.Get("WSum_TrendStable"); }
        var windyDays = days.Count(d => d.WindSpeedMaxMs >= StrongWindMs);
        text += windyDays == 1 ? " " + Strings.Get("WSum_WindyOne")
            : windyDays > 1 ? " " + Strings.Format("WSum_WindyMany", windyDays)
            : "";
        return text;
    }

    /// <summary>
    /// A day counts as rainy by its code or by a precipitation probability of 50 percent or more.
    /// </summary>
    private static bool IsRainy(WeatherDay d) => IsRainyCode(d.WeatherCode) || d.PrecipitationProbabilityPercent >= 50;

    private static bool IsRainyCode(int code) =>
        code is (>= 51 and <= 67) or (>= 80 and <= 82) or 95 or 96 or 99;

    private static string? CategoryAtHour(List<WeatherHour> hours, int hour)
    {
        // Takes the first hour whose local hour matches, regardless of minutes.
        var entry = hours.FirstOrDefault(h => h.TimeLocal.Hour == hour);
        return entry is null ? null : Categorize(entry.WeatherCode);
    }

    private static string Categorize(int code) => code switch
    {
        0 or 1 => "WSum_Clear",
        2 or 3 => "WSum_Cloudy",
        45 or 48 => "WSum_Fog",
        >= 51 and <= 57 => "WSum_Drizzle",
        >= 61 and <= 67 => "WSum_Rain",
        >= 71 and <= 77 => "WSum_Snow",
        >= 80 and <= 82 => "WSum_Showers",
        85 or 86 => "WSum_SnowShowers",
        95 or 96 or 99 => "WSum_Thunder",
        _ => "WSum_Mixed"
    };

    private static string Name(string key) => Strings.Get(key);

    /// <summary>
    /// Upper-cases only the first character, using the current culture.
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];
}
