using Seltabex.Display.Models;

namespace Seltabex.Display.Models;

public static class InstrumentCardIds
{
    /// <summary>Giver alle kort der mangler identitet et. En sideindgang er
    /// ikke et kort og holdes ude.</summary>
    public static void Ensure(IList<InstrumentCardSetting> layout)
    {
        // Allocated only when some card actually needs an id.
        Dictionary<string, int>? taelling = null;
        foreach (var c in layout)
        {
            if (c.Id is not null || InstrumentPages.IsPageEntry(c)) continue;
            // To kort med samme grundlag i samme instrumentbillede skal skilles ad.
            taelling ??= [];
            var grundlag = $"{c.Type}|{c.Ref}|{c.Page}";
            // Counting starts at 0 for each basis. For example, two Speed cards without Ref or
            // Page get Speed||#0 and Speed||#1.
            taelling[grundlag] = taelling.TryGetValue(grundlag, out var n) ? n + 1 : 0;
            c.Id = $"{grundlag}#{taelling[grundlag]}";
        }
    }

    /// <summary>
    /// Takes the first ten of the GUID's 32 hex digits.
    /// </summary>
    public static string New() => Guid.NewGuid().ToString("N")[..10];
}
