using Seltabex.Api;
using Seltabex.Api.Modules.OfficialCharts;
using Seltabex.Display.Core;

namespace Seltabex.Display.Services;

/// <summary>
/// Webkortets adresse i appens visning.
/// </summary>
public static class MapPageUrl
{
    /// <summary>Adgangskoden der sendes med til kortet, hvis den er sat.</summary>
    public static string? AccessCode { get; set; }

    public static string Build(string baseUrl, string page, string query, string? bearerToken, bool mainMap = false)
    {
        // Trailing slashes are removed, so exactly one slash separates the base from the page.
        var path = $"{baseUrl.TrimEnd('/')}/{page}";
        // The value has second resolution, so two builds within the same second produce the same
        // address.
        var alwaysNew = $"cb={DateTime.UtcNow:yyyyMMddHHmmss}";
        // Without a query this gives "path?cb=…"; with "x=1" it gives "path?x=1&cb=…". The query
        // must not start with '?'.
        var fullQuery = $"{path}{(string.IsNullOrEmpty(query) ? "?" + alwaysNew : "?" + query + "&" + alwaysNew)}";

        // Nøglerne ligger i fragmentet, så de ikke sendes med til serveren.
        var caps = "maptap,topinset" + (mainMap ? ",bridgepage,routeedit,split,splitnarrow" : "");
        var fragmentParts = $"host=app&caps={caps}&lang={Uri.EscapeDataString(Strings.Language)}";
        if (!string.IsNullOrWhiteSpace(bearerToken)) fragmentParts += "&k=" + Uri.EscapeDataString(bearerToken);
        // Every build creates a fresh chart token valid for 24 hours.
        fragmentParts += "&ct=" + Uri.EscapeDataString(ChartAccessToken.Create(DateTime.UtcNow.AddHours(24)));
        if (!string.IsNullOrWhiteSpace(AccessCode))
            fragmentParts += "&ac=" + Uri.EscapeDataString(AccessCode);

        var fragment = fragmentParts;
        return fullQuery + "#" + fragment;
    }
}

/// <summary>
/// Fornyer kortets adgangstoken i den åbne side hver time, og henter siden forfra,
/// hvis den er for gammel til at tage imod det.
/// </summary>
public sealed class ChartTokenRenewal
{
    static readonly TimeSpan Every = TimeSpan.FromHours(1);
    // Tager siden efter 20 timer stadig ikke imod tokenet, er dens kode den gamle,
    // og den hentes forfra, før tokenet udløber.
    static readonly TimeSpan ReloadOldPageAfter = TimeSpan.FromHours(20);

    DateTime _pageLoadedUtc = DateTime.MinValue;
    DateTime _sentUtc = DateTime.MinValue;
    bool _busy;

    /// <summary>
    /// Both timestamps reset on load, so the first renewal comes an hour after the page loaded.
    /// </summary>
    public void PageLoaded() => _pageLoadedUtc = _sentUtc = DateTime.UtcNow;

    public async Task TickAsync(Microsoft.Maui.Controls.WebView browser, Action reloadPage)
    {
        // Nothing is sent before the first PageLoaded, while a renewal is running, or within an
        // hour of the last attempt.
        if (_busy || _pageLoadedUtc == DateTime.MinValue || DateTime.UtcNow - _sentUtc < Every) return;
        _busy = true;
        // The time is stamped before sending, so a failed attempt also waits a full hour.
        _sentUtc = DateTime.UtcNow;
        try
        {
            string json = ChartAccessToken.Create(DateTime.UtcNow.AddHours(24));
            // En gammel side har ikke window.seltabexSetChartToken og svarer 'mangler';
            // efter 20 timer hentes den forfra.
            string status = (await browser.EvaluateJavaScriptAsync(
                "(window.seltabexSetChartToken ? window.seltabexSetChartToken('" + json + "') : 'mangler')") ?? "").Trim('"');
            // The script result can come back quoted, so quotes are stripped before comparing.
            if (status == "mangler" && DateTime.UtcNow - _pageLoadedUtc > ReloadOldPageAfter)
                reloadPage();
        }
        catch { /* kortet skal have tid til at komme op */ }
        finally { _busy = false; }
    }
}
