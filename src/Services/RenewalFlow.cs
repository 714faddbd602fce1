using Seltabex.Display.Core;
using Seltabex.Display.Views;

namespace Seltabex.Display.Services;

/// <summary>
/// Forny abonnementet: boksen giver et link til portalen, det åbnes i appens browser, og når
/// portalen melder færdig (seltabex-renewed:), hentes licensen igen fra boksen.
/// true = licensen er gyldig bagefter. Beskeder til brugeren går til onMessage.
/// </summary>
public sealed class RenewalFlow
{
    private readonly IApiClient _api;
    private readonly IServiceProvider _services;

    public RenewalFlow(IApiClient api, IServiceProvider services)
    {
        _api = api;
        _services = services;
    }

    public async Task<bool> StartAsync(INavigation navigation, Action<string> onMessage)
    {
        var link = await _api.GetRenewalLinkAsync(Strings.Language);
        if (link is not { Success: true } || string.IsNullOrWhiteSpace(link.Url))
        {
            // Message order: the box's reply, then the client's last error, then a generic text.
            onMessage(link?.Message ?? _api.LastError ?? Strings.Get("Renewal_LinkFailed"));
            return false;
        }

        var browser = _services.GetRequiredService<InAppBrowserPage>();
        // TrySetResult ignores a second Closed, so the flow finishes only once.
        var done = new TaskCompletionSource<bool>();
        browser.Closed += (_, completed) => done.TrySetResult(completed);
        browser.Open(link.Url, Strings.Get("Renewal_Title"), InAppBrowserPage.RenewalDoneScheme);
        NavigationPage.SetHasNavigationBar(browser, false);
        await navigation.PushModalAsync(new NavigationPage(browser));
        // Only a Closed carrying true leads to a licence refresh.
        if (!await done.Task) return false;

        // The licence is fetched from the box again; the portal's signal alone does not count.
        var license = await _api.RefreshLicenseAsync();
        if (license is { IsValid: true }) return true;
        onMessage(_api.LastError ?? Strings.Get("Renewal_NotConfirmed"));
        return false;
    }
}
