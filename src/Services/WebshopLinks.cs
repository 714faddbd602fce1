using Seltabex.Display.Core;

namespace Seltabex.Display.Services;

// Webshoppen bag Shoppen-fanen i appen.
public static class WebshopLinks
{
    // Shop-siden for Seltabex-brandet i aktuelt appsprog (da→dansk, no→norsk, sv→svensk, ellers engelsk).
    public static string SeltabexShop => $"https://webshop.example/{SiteLanguage()}/shop/seltabex";

    /// <summary>
    /// Case-insensitive prefix match on the app language. "nb" maps to "no", and anything unmatched
    /// falls back to "en".
    /// </summary>
    private static string SiteLanguage()
    {
        var lang = Strings.Language;
        if (lang.StartsWith("da", StringComparison.OrdinalIgnoreCase)) return "da";
        if (lang.StartsWith("sv", StringComparison.OrdinalIgnoreCase)) return "sv";
        if (lang.StartsWith("no", StringComparison.OrdinalIgnoreCase)
            || lang.StartsWith("nb", StringComparison.OrdinalIgnoreCase)) return "no"; // nb-NO ≈ no-NO
        return "en";
    }

    public static async Task OpenSeltabexShopAsync()
    {
        // When no browser can open the link, the failure is swallowed and the caller sees nothing.
        try { await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(SeltabexShop); }
        catch { }
    }
}
