/*
 * Builds the chart-pack page's rows from the device's official-charts status and drives the
 * purchase flow. LoadAsync fetches the status, indexes local unlocks and download states by
 * country, and passes each country to Row, which works out the status, price or expiry text,
 * download progress and button label. A purchase calls StartCheckoutAsync for a payment URL, then
 * WaitForPaymentAsync polls CheckPaidAsync until the unlock date moves forward, and ShowPaidAsync
 * reports the result and reloads. SyncAsync compares the rows' ActiveUntil values with a fresh
 * sync to detect new or extended packs. Loading, Busy, StatusText, NoticeText and FooterText are
 * the observable state the page binds to.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Seltabex.Display.ViewModels;

/// <summary>
/// ViewModel til ChartPacks-siden: viser hvert land med status, pris og hentning,
/// eller "kommer snart" hvor der ikke findes en noegle.
/// </summary>
public partial class ChartPacksViewModel : ObservableObject
{
    private readonly IApiClient _api;
    /// <summary>
    /// Only IsRemote is read, to choose between local and remote wording in notices and purchase
    /// messages.
    /// </summary>
    private readonly RemoteConnectionState _remoteState;
    /// <summary>
    /// Supplies the current language sent with the checkout request.
    /// </summary>
    private readonly TranslationService _translations;

    public ChartPacksViewModel(IApiClient api, RemoteConnectionState remoteState, TranslationService translations)
    {
        _api = api;
        _remoteState = remoteState;
        _translations = translations;
    }

    /// <summary>Katalogets priser og landenavne.</summary>
    public OfficialChartsCatalog? Catalog { get; private set; }

    /// <summary>
    /// Hurtig test: <c>true</c>/<c>false</c> for om katalogtjenesten er slaaet til,
    /// eller <c>null</c> hvis enheden ikke er naaelig.
    /// </summary>
    public static async Task<bool?> IsAvailableAsync(IApiClient api)
    {
        // Returns null both when no status arrives and when the status has no catalog, so null
        // covers more than an unreachable device.
        var test = await api.GetOfficialChartsAsync();
        return test?.Catalog?.Enabled;
    }

    [ObservableProperty] private bool _loading;

    /// <summary>
    /// LoadAsync clears and rebuilds this list; rows are never updated in place.
    /// </summary>
    public ObservableCollection<ChartPackRow> Rows { get; } = new();

    [ObservableProperty]
    private string _footerText = "";

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty] private bool _busy;

    [ObservableProperty]
    private string _noticeText = "";

    /// <summary>Henter katalogstatus og priser og bygger raekkerne.</summary>
    public async Task LoadAsync()
    {
        // The spinner shows only on a first load, so a reload keeps the old rows visible until the
        // response arrives.
        Loading = Rows.Count == 0;
        try
        {
            var status = await _api.GetOfficialChartsAsync();
            // Catalog is assigned before the null check, so an unreachable device also resets it
            // to null.
            Catalog = status?.Catalog;
            Rows.Clear();
            if (status == null)
            {
                NoticeText = Strings.Get("ChartPacks_DeviceUnreachable");
                FooterText = "";
                return;
            }
            // Entries for the same country in different letter case collapse to the first one. The
            // case-insensitive comparer lets offer.Country match regardless of case.
            var local = (status.Local ?? new List<OfficialChartLocal>())
                .GroupBy(l => l.Country, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var packs = (status.Packs ?? new List<OfficialChartPackStatus>())
                .GroupBy(p => p.Country, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var cat = Catalog;
            if (cat is null || !cat.Enabled)
            {
                // A status without a catalog shows the offline notice, while a disabled catalog
                // shows none. Only supported local countries are listed, with buying off and a
                // fixed 12 months.
                NoticeText = Catalog == null ? Strings.Get("ChartPacks_Offline") : "";
                foreach (var l in local.Values.Where(l => l.Supported).OrderBy(l => l.Country)) Rows.Add(Row(l.Country, l.Country, l.UnlockedUntil, false, true, 0, default, "", 12, packs));
                FooterText = "";
            }
            else
            {
                // If purchasing is allowed, the only notice is the remote hint. Otherwise the
                // server's reason is shown, or nothing.
                NoticeText = cat.CanPurchase
                    ? (_remoteState.IsRemote ? Strings.Get("ChartPacks_RemoteNoteAnyNet") : "")
                    : cat.CannotPurchaseReason ?? "";
                foreach (var offer in cat.Items)
                {
                    local.TryGetValue(offer.Country, out var lok);
                    // The offer's entitlement date takes precedence, and the local unlock date is
                    // used only when the offer has none.
                    var til = offer.EntitledUntil ?? lok?.UnlockedUntil;
                    var hasPriceDecision = offer.CanBuyNow.HasValue;
                    // A server decision in CanBuyNow wins. Without one, buying is allowed when
                    // nothing is unlocked or less time remains than the renewal window. With a
                    // 30-day window, 20 days left allows buying and 45 does not. An expired date
                    // gives a negative span, so buying is allowed.
                    var canBuyNow = hasPriceDecision
                        ? offer.CanBuyNow!.Value
                        : !til.HasValue || til.Value - DateTime.UtcNow < TimeSpan.FromDays(cat.RenewalWindowDays);
                    var buy = cat.CanPurchase && offer.KeyAvailable && canBuyNow;
                    Rows.Add(Row(offer.Country, offer.Name, til, buy, offer.KeyAvailable, offer.PriceMinor, offer.ValidUntilIfBoughtNow, cat.Currency, cat.EntitlementMonths, packs));
                }
                FooterText = Strings.Format("ChartPacks_Footer", cat.EntitlementMonths, cat.RenewalWindowDays);
            }
        }
        finally { Loading = false; }
    }

    private static ChartPackRow Row(string country, string name, DateTime? aktivTil, bool canBuy, bool keyAvailable,
        int price, DateTime validUntil, string currency, int months,
        Dictionary<string, OfficialChartPackStatus> pakker)
    {
        // A row is active only if its date is strictly in the future. Remaining days round up with
        // a minimum of 1: 2.1 days gives 3 and 0.2 days gives 1, which selects the singular text.
        var aktiv = aktivTil is { } til && til > DateTime.UtcNow;
        var dage = aktiv ? Math.Max(1, (int)Math.Ceiling((aktivTil!.Value - DateTime.UtcNow).TotalDays)) : 0;
        var status = !aktiv ? Strings.Get("ChartPacks_FreeVersion")
            : dage == 1 ? Strings.Get("ChartPacks_OneDayLeft") : Strings.Format("ChartPacks_DaysLeft", dage);
        // Active rows show their local expiry date. Inactive rows show a price when a key exists
        // and "coming soon" when it does not.
        var tekst = aktiv
            ? Strings.Format("ChartPacks_ValidUntil", aktivTil!.Value.ToLocalTime().ToString("d"))
            : (keyAvailable
                ? Strings.Format("ChartPacks_PriceFor", FormatMoney(price, currency), months)
                : Strings.Get("ChartPacks_ComingSoon"));
        // Download progress appears only for active rows that have a pack-status entry.
        var hentning = aktiv && pakker.TryGetValue(country, out var pakke) ? DownloadText(pakke) : "";
        // ActiveUntil is null for expired rows, so CheckPaidAsync and SyncAsync treat them as
        // never unlocked.
        return new ChartPackRow(country, name, status, tekst, hentning, aktiv, dage,
            canBuy, aktiv ? Strings.Format("ChartPacks_ExtendButton", months) : Strings.Get("ChartPacks_BuyButton"),
            price, currency, validUntil, aktiv ? aktivTil : null, Om(country));
    }

    /// <summary>
    /// Teksten om pakkens datakilde for landet, efterfulgt af den faelles tekst.
    /// Kender vi ikke landet, falder vi tilbage til den faelles tekst alene.
    /// </summary>
    private static string Om(string country)
    {
        // The lookups try Source2, then Source, then About for the country code. A result equal to
        // the requested key is treated as missing, and if all three are missing only the common
        // text is returned.
        var koden = country.ToUpperInvariant();
        var kilden = Strings.Get("ChartPacks_Source2_" + koden);
        if (kilden == "ChartPacks_Source2_" + koden)
            kilden = Strings.Get("ChartPacks_Source_" + koden);
        if (kilden == "ChartPacks_Source_" + koden)
            kilden = Strings.Get("ChartPacks_About_" + koden);
        if (kilden == "ChartPacks_About_" + koden) kilden = "";
        var faelles = Strings.Get("ChartPacks_Supplement") + " " + Strings.Get("ChartPacks_About_Common");
        return kilden.Length == 0 ? faelles : kilden + " " + faelles;
    }

    /// <summary>
    /// The percentage uses integer division, so 512 of 2048 bytes gives 25. The TotalBytes guard
    /// prevents division by zero and falls through to 0%, and unknown states give an empty string.
    /// </summary>
    private static string DownloadText(OfficialChartPackStatus p) => p.State switch
    {
        "downloading" when p.TotalBytes > 0 => Strings.Format("ChartPacks_Downloading", (int)(100 * p.DownloadedBytes / p.TotalBytes)),
        "downloading" or "pending" => Strings.Format("ChartPacks_Downloading", 0),
        "waiting_wifi" => Strings.Get("ChartPacks_WaitingWifi"),
        "no_space" => Strings.Get("ChartPacks_NoSpace"),
        "failed" => Strings.Get("ChartPacks_DownloadFailed"),
        _ => "",
    };

    /// <summary>Formaterer pris i mindste enheder (oere) med valutakode.</summary>
    public static string FormatMoney(int minor, string currency) =>
        (minor / 100m).ToString("N2", CultureInfo.CurrentCulture) + " " + currency;

    /// <summary>
    /// Starter betalingen for pakken i dette land. Returnerer betalingsadressen,
    /// eller <c>null</c> hvis koebet ikke kunne startes.
    /// </summary>
    /// <param name="row">Rækken, der vælges.</param>
    public async Task<string?> StartCheckoutAsync(ChartPackRow row)
    {
        // Busy and the status are set before the request, and the finally block clears Busy even
        // if the call throws.
        Busy = true;
        StatusText = Strings.Format("ChartPacks_Buying", row.Name);
        try
        {
            var checkout = await _api.CheckoutOfficialChartsAsync(row.Country, _translations.CurrentLanguage);
            // Success means only the status "payment" together with a non-empty URL. Otherwise the
            // server's message is used, or the client's last error, or "-".
            if (checkout?.Status == "payment" && !string.IsNullOrEmpty(checkout.PaymentUrl))
            {
                StatusText = "";
                return checkout.PaymentUrl;
            }
            StatusText = checkout?.Message is { Length: > 0 } message
                ? message : Strings.Format("ChartPacks_BuyFailed", _api.LastError ?? "-");
            return null;
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Venter paa at boksen melder, at pakken er aktiveret efter betalingen.
    /// </summary>
    /// <param name="row">Rækken, der vælges.</param>
    /// <param name="attempts">Antal forsøg, der skal udføres.</param>
    public async Task<bool> WaitForPaymentAsync(ChartPackRow row, int attempts = 20)
    {
        Busy = true;
        StatusText = Strings.Get("ChartPacks_WaitingForPayment");
        try
        {
            // With the defaults this is 20 checks 3 seconds apart, about a minute plus request
            // time. The pause also follows the final failed check.
            for (var forsoeg = 0; forsoeg < attempts; forsoeg++)
            {
                var betalt = await CheckPaidAsync(row);
                // ShowPaidAsync reloads the rows while Busy is still true.
                if (betalt is { } til) { await ShowPaidAsync(row, til); return true; }
                await Task.Delay(TimeSpan.FromSeconds(3));
            }
            StatusText = Strings.Get("ChartPacks_StillWaiting");
            return false;
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Kaldes når appen kommer i forgrunden efter en betaling: fanger pakker, der er
    /// aktiveret eller forlænget i mellemtiden.
    /// Returnerer <c>true</c>, hvis der er dukket nye pakker op.
    /// </summary>
    public async Task<bool> SyncAsync()
    {
        // The snapshot is taken before the sync, so it holds the pre-payment dates.
        var foer = Rows.Select(r => (r.Country, r.ActiveUntil)).ToList();
        var s = await _api.SyncOfficialChartsAsync();
        if (s == null) return false;
        // Countries missing from the current rows are ignored. A change counts when a row had no
        // date and now has one, or when the new date is more than one day later. Twelve hours
        // later does not count, while thirty days later does.
        var efter = (s.Local ?? new List<OfficialChartLocal>())
            .GroupBy(l => l.Country, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().UnlockedUntil, StringComparer.OrdinalIgnoreCase);
        // Ny slutdato, eller et land der har faaet pakker for foerste gang.
        return foer.Any(f => efter.GetValueOrDefault(f.Item1) is { } til
            && (f.Item2 is not { } dengang || til > dengang.AddDays(1)));
    }

    /// <summary>
    /// Spoerger boksen, om pakken for landet er aktiveret eller forlaenget siden raekken
    /// blev bygget. Returnerer den nye slutdato, ellers <c>null</c>.
    /// </summary>
    public async Task<DateTime?> CheckPaidAsync(ChartPackRow row)
    {
        var status = await _api.SyncOfficialChartsAsync();
        // A failed sync yields an empty list, so the method returns null and the caller keeps
        // polling.
        var entry = (status?.Local ?? []).FirstOrDefault(l => string.Equals(l.Country, row.Country, StringComparison.OrdinalIgnoreCase));
        // The same more-than-one-day rule as SyncAsync keeps small date shifts from being reported
        // as payments.
        if (entry?.UnlockedUntil is { } til && (row.ActiveUntil is not { } foer || til > foer.AddDays(1)))
            return til;
        return null;
    }

    public async Task ShowPaidAsync(ChartPackRow row, DateTime til)
    {
        // row.IsActive reflects the state before payment, which decides between "extended" and
        // "bought". The remote wording applies only to new purchases.
        StatusText = row.IsActive
            ? Strings.Format("ChartPacks_Extended", row.Name, til.ToLocalTime().ToString("d"))
            : Strings.Format(_remoteState.IsRemote ? "ChartPacks_BoughtRemote" : "ChartPacks_Bought", row.Name);
        await LoadAsync();
    }
}
