/*
 * Finds one day's opening windows for a pharmacy and whether a moment falls inside one; OpenAt
 * reuses For, then parses each returned window again to compare clock times.
 */
using System.Globalization;

namespace Seltabex.Shared;

/// <summary>
/// Apotekernes åbningstider: ugeskema (monday..sunday → vinduer) og daterede undtagelser
/// (yyyy-MM-dd → vinduer). Vinduerne kommer rå ("0930–1330") og formateres her som "09:30–13:30".
/// </summary>
public static class PharmacyHours
{
    /// <summary>Dagens vinduer; tom = lukket hele dagen; null = tiderne kendes ikke.</summary>
    public static string[]? For(Dictionary<string, string[]>? weekly, Dictionary<string, string[]>? dated, DateOnly day)
    {
        // An exception for the date wins even when its array is empty, which marks that date as
        // closed.
        if (dated is not null && dated.TryGetValue(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), out var undtagelse))
            return undtagelse.Select(Format).ToArray();
        if (weekly is null || weekly.Count == 0)
            return null;
        // Weekly keys are lowercase English day names such as "monday"; a day missing from a
        // non-empty schedule counts as closed, not unknown.
        return weekly.TryGetValue(day.DayOfWeek.ToString().ToLowerInvariant(), out var vinduer)
            ? vinduer.Select(Format).ToArray()
            : [];
    }

    /// <summary>Om apoteket har åbent på tidspunktet; null = tiderne kendes ikke.</summary>
    public static bool? OpenAt(Dictionary<string, string[]>? weekly, Dictionary<string, string[]>? dated, DateTime when)
    {
        var vinduer = For(weekly, dated, DateOnly.FromDateTime(when));
        if (vinduer is null)
            return null;
        var nu = TimeOnly.FromDateTime(when);
        // An end of 24:00 comes back as midnight (MinValue), so "1800–2400" is open from 18:00 to
        // the end of the day; windows that fail to parse are skipped.
        foreach (var vindue in vinduer)
            if (Parse(vindue) is { } v && nu >= v.Fra && (nu < v.Til || v.Til == TimeOnly.MinValue))
                return true;
        return false;
    }

    private static string Format(string vindue)
        => Parse(vindue) is { } v ? $"{v.Fra:HH\\:mm}–{v.Til:HH\\:mm}" : vindue;

    private static (TimeOnly Fra, TimeOnly Til)? Parse(string vindue)
    {
        var dele = vindue.Split(['–', '-'], 2);
        return dele.Length == 2 && Tid(dele[0]) is { } fra && Tid(dele[1]) is { } til ? (fra, til) : null;
    }

    private static TimeOnly? Tid(string tekst)
    {
        var cifre = new string(tekst.Where(char.IsDigit).ToArray());
        if (cifre.Length is < 3 or > 4)
            return null;
        int hhmm = int.Parse(cifre, CultureInfo.InvariantCulture);
        // Only digits count: "0930" gives 930, so 9 h 30 min, and "930" works the same; "2400"
        // becomes midnight, while "2560" is rejected.
        int timer = hhmm / 100, minutter = hhmm % 100;
        if (timer == 24 && minutter == 0)
            return TimeOnly.MinValue;
        return timer < 24 && minutter < 60 ? new TimeOnly(timer, minutter) : null;
    }
}
