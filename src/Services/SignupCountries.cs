/*
 * Keeps a fixed table of countries with their dial prefixes and converts between phone number
 * text, language, device region and positions in that table. Every index returned here points into
 * the table's own order, which is also the order of All, so a picker bound to All can use the
 * index directly. ToE164 takes such an index to prefix numbers typed without an international
 * prefix, while numbers already starting with + or 00 keep their own prefix.
 */
using System.Globalization;

namespace Seltabex.Display.Services;

public sealed record SignupCountry(string Code, int Dial, string Name)
{
    /// <summary>
    /// Each letter is upper-cased and becomes code point 0x1F1E6 plus its distance from 'A', so a
    /// two-letter code yields two consecutive symbols.
    /// </summary>
    public string Flag => string.Concat(Code.ToUpperInvariant().Select(c => char.ConvertFromUtf32(0x1F1E6 + (c - 'A'))));
}

public static class SignupCountries
{
    private static string Navn(string code)
    {
        // An unrecognised code falls back to the code itself, so building All cannot fail on one
        // entry.
        try { return new RegionInfo(code).DisplayName; } catch { return code; }
    }

    /// <summary>
    /// The order matters because every index refers to it; DK is at index 0, which is the fallback
    /// wherever nothing matches.
    /// </summary>
    private static readonly (string Code, int Dial)[] Koder =
    [
        ("DK", 45), ("SE", 46), ("NO", 47), ("DE", 49), ("FI", 358), ("NL", 31),
        ("GB", 44), ("PL", 48), ("FR", 33), ("BE", 32), ("AT", 43), ("CH", 41),
        ("ES", 34), ("IT", 39), ("IE", 353), ("IS", 354), ("EE", 372), ("LV", 371),
        ("LT", 370), ("PT", 351), ("HR", 385), ("GR", 30), ("US", 1)
    ];

    public static IReadOnlyList<SignupCountry> All { get; } =
        Koder.Select(k => new SignupCountry(k.Code, k.Dial, Navn(k.Code))).ToList();

    public static int IndexForLanguage(string language)
    {
        // Only the part before the first hyphen counts, so "nb-NO" becomes "nb" and maps to NO;
        // any other language, English included, maps to DK.
        var land = language.Split('-')[0].ToLowerInvariant() switch
        {
            "sv" => "SE",
            "no" or "nb" or "nn" => "NO",
            "de" => "DE",
            _ => "DK"
        };
        var i = Koder.ToList().FindIndex(k => k.Code == land);
        return i >= 0 ? i : 0;
    }

    private static int IndexOf(string code) =>
        string.IsNullOrWhiteSpace(code)
            ? -1
            : Koder.ToList().FindIndex(k => k.Code.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase));

    public static int DefaultIndex(string language)
    {
        try
        {
            // If the platform cannot give a region, the exception is caught below; a region that
            // is not in the table gives -1 and also falls through to the language.
            var fraRegion = IndexOf(RegionInfo.CurrentRegion.TwoLetterISORegionName);
            if (fraRegion >= 0)
                return fraRegion;
        }
        catch
        {
            // platform uden region — brug sproget
        }
        return IndexForLanguage(language);
    }

    public static int IndexFromNumber(string text)
    {
        var t = (text ?? "").Trim();
        string cifre;
        // Only text starting with + or 00 is read as carrying a country code; anything else
        // returns -1.
        if (t.StartsWith('+'))
        {
            cifre = new string(t.Where(char.IsDigit).ToArray());
        }
        else if (t.StartsWith("00"))
        {
            var alle = new string(t.Where(char.IsDigit).ToArray());
            // Drops the two zeros of the 00 prefix, so "0045 12" becomes "004512" and then "4512".
            cifre = alle[2..];
        }
        else
        {
            return -1;
        }

        var bedst = -1;
        for (var i = 0; i < Koder.Length; i++)
        {
            var kode = Koder[i].Dial.ToString(CultureInfo.InvariantCulture);
            if (!cifre.StartsWith(kode, StringComparison.Ordinal)) continue;
            // The longest matching prefix wins, and a tie keeps the earlier entry; "+4520123456"
            // matches only 45 and gives index 0.
            if (bedst < 0 || kode.Length > Koder[bedst].Dial.ToString(CultureInfo.InvariantCulture).Length)
                bedst = i;
        }
        return bedst;
    }

    public static string ToE164(string text, int selectedIndex)
    {
        var t = (text ?? "").Trim();
        var cifre = new string(t.Where(char.IsDigit).ToArray());
        if (t.StartsWith('+')) return "+" + cifre;
        if (t.StartsWith("00")) return "+" + cifre[2..];
        // The index is clamped, so an out-of-range selection uses the first or last country.
        var dial = Koder[Math.Clamp(selectedIndex, 0, Koder.Length - 1)].Dial;
        // Leading trunk zeros are dropped, so "040 123" with SE (46) becomes "+4640123".
        return $"+{dial}{cifre.TrimStart('0')}";
    }
}
