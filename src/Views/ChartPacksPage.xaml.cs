/*
 * Shows the chart-pack list and runs the purchase flow for one pack. When the page appears, the
 * view model is loaded, synced with the catalogue, and reloaded if the sync returns true. Tapping
 * Buy opens a modal confirmation first. If the user confirms, a checkout URL is requested and
 * opened in a modal in-app browser, and payment is polled every four seconds until it is seen or
 * the browser closes. The result then decides between showing the paid state, showing a cancelled
 * message, or waiting longer.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Seltabex.Display.Views;

/// <summary>Chart packs: which are installed and active, and which new releases
/// are available. Payment happens in the in-app browser.</summary>
public partial class ChartPacksPage : ContentPage
{
    private readonly ChartPacksViewModel _vm;
    private readonly IServiceProvider _services;

    public ChartPacksPage(ChartPacksViewModel vm, IServiceProvider services)
    {
        InitializeComponent();
        _vm = vm;
        _services = services;
        BindingContext = vm;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Any exception from loading or syncing is discarded. An exception escaping an async void
        // override would have no caller to reach.
        try
        {
            await _vm.LoadAsync();
            // Sync with the catalogue right away and reload, so new packs
            // do not only show up on a later opening.
            if (await _vm.SyncAsync())
                await _vm.LoadAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>"Buy" for one row: a modal confirmation page first, then the
    /// checkout in the in-app browser while the payment is polled.</summary>
    private async void OnBuyClicked(object? sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not ChartPackRow row) return;
        // A tap is ignored while no catalogue is loaded or the view model reports busy.
        if (_vm.Catalog == null || _vm.Busy) return;

        var catalog = _vm.Catalog;
        var priceText = ChartPacksViewModel.FormatMoney(row.PriceMinor, row.Currency);
        var bis = row.ValidUntilIfBoughtNow.ToLocalTime().ToString("d");
        // Active rows get the extension text, which includes the catalogue's entitlement months.
        // Other rows get the plain buy text. Both show the new validity date as a local short
        // date.
        var body = row.IsActive
            ? Strings.Format("ChartPacks_ConfirmExtend", row.Name, catalog.EntitlementMonths, priceText, bis)
            : Strings.Format("ChartPacks_ConfirmBuy", row.Name, priceText, bis);
        var bekraeft = new ChartPurchaseConfirmPage(_services,
            Strings.Format("ChartPacks_ConfirmTitle", row.Name), body);
        await Navigation.PushModalAsync(bekraeft);
        // The confirmation result is false when declined, and the flow stops there.
        if (!await bekraeft.Result) return;

        var url = await _vm.StartCheckoutAsync(row);
        // A null URL means no checkout was started.
        if (url == null) return;
        var browser = _services.GetRequiredService<InAppBrowserPage>();
        browser.Open(url, Strings.Get("ChartPacks_Title"), closeScheme: "seltabex-charts");
        var lukket = new TaskCompletionSource<bool>();
        // The handler removes itself on its first call. TrySetResult also ignores any later
        // completion.
        void OnBrowserClosed(object? _, bool completed) { browser.Closed -= OnBrowserClosed; lukket.TrySetResult(completed); }
        browser.Closed += OnBrowserClosed;
        var pakkeSide = new NavigationPage(browser);
        NavigationPage.SetHasNavigationBar(browser, false);
        await Navigation.PushModalAsync(pakkeSide);

        // Poll for the payment while the browser is open.
        DateTime? betalt = null;
        while (!lukket.Task.IsCompleted)
        {
            // Waits up to four seconds, or less if the browser closes first. A close therefore
            // ends the loop without another poll.
            await Task.WhenAny(lukket.Task, Task.Delay(TimeSpan.FromSeconds(4)));
            if (lukket.Task.IsCompleted) break;
            // A failed poll is ignored and tried again on the next round.
            try { betalt = await _vm.CheckPaidAsync(row); } catch { }
            // Once payment is seen, the browser is closed as completed. The await below then waits
            // for its Closed event.
            if (betalt != null) { browser.CloseAsCompleted(); break; }
        }
        var gennemfoert = await lukket.Task;

        if (betalt != null)
        {
            await _vm.ShowPaidAsync(row, betalt.Value);
            return;
        }
        if (browser.Cancelled)
        {
            _vm.StatusText = Strings.Get("ChartPacks_PaymentCancelled");
            return;
        }
        // Reached only when no payment was seen and the browser was not cancelled. The wait is 20
        // if the browser reported completion, otherwise 4. The not-confirmed text is set only when
        // this wait fails and the browser did not report completion.
        if (!await _vm.WaitForPaymentAsync(row, gennemfoert ? 20 : 4) && !gennemfoert)
            _vm.StatusText = Strings.Get("ChartPacks_NotConfirmed");
    }

    private async void OnCloseClicked(object? sender, TappedEventArgs e)
        => await Navigation.PopModalAsync();

    protected override bool OnBackButtonPressed()
    {
        // The back button pops this modal page. Returning true stops the default back handling.
        _ = Navigation.PopModalAsync();
        return true;
    }
}
