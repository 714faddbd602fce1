/*
 * Shows the account's SMS credit status in a modal and lets the user buy credit packs. After the
 * page loads, it fetches the status from the API client, and Render rebuilds `_body` with a
 * balance card, one Buy row per pack and the purchase log. BuyAsync starts a checkout and opens
 * the payment URL in an in-app browser page, or in the external browser if that page can't be
 * resolved. It then polls the order by its number and re-renders once the order is reported paid.
 * `_buying` is shared by all Buy buttons, so only one purchase flow runs at a time.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Seltabex.Display.Views;

/// <summary>
/// Modal with the live SMS credit status (free / purchased / purchase log)
/// and the <b>Buy</b> buttons for the available packs.
/// </summary>
public sealed class SmsCreditsPage : ContentPage
{
    private readonly IApiClient _api;
    /// <summary>
    /// Render clears and refills this stack each time, so it only ever shows the latest status.
    /// </summary>
    private readonly VerticalStackLayout _body = new() { Spacing = 12 };
    private readonly Label _status = new() { FontFamily = "Outfit", FontSize = 13 };
    /// <summary>
    /// Set for the whole length of BuyAsync, so taps on any Buy button while a checkout is in
    /// progress return at once.
    /// </summary>
    private bool _buying;

    /// <summary>
    /// The constructor is private, so this is the only way to open the page. It hides the
    /// navigation bar because PageHeader supplies its own back button, and it pushes the modal
    /// without animation.
    /// </summary>
    public static Task ShowAsync(INavigation nav, IApiClient api)
    {
        var p = new SmsCreditsPage(api);
        NavigationPage.SetHasNavigationBar(p, false);
        return nav.PushModalAsync(new NavigationPage(p), false);
    }

    private SmsCreditsPage(IApiClient api)
    {
        _api = api;
        BackgroundColor = AutomationsPage.PageBg;
        _status.TextColor = AutomationsPage.Muted;

        // The auto-height row 0 holds the header, and the star row 1 gives the rest of the height
        // to the scroll view.
        var grid = new Grid { RowDefinitions =
        {
            new RowDefinition { Height = GridLength.Auto },
            new RowDefinition { Height = GridLength.Star },
        }};
        grid.Add(PageHeader.Build(Strings.Get("Sms_Title"),
            subtitle: null,
            back: async () => await Navigation.PopModalAsync(false)), 0, 0);

        var scroll = new ScrollView { Content = new VerticalStackLayout
        {
            Padding = new Microsoft.Maui.Thickness(16, 8, 16, 32), Spacing = 12,
            Children =
            {
                new Label { Text = Strings.Get("Sms_Intro"),
                    FontFamily = "Outfit", FontSize = 13,
                    TextColor = AutomationsPage.Muted },
                _status,
                _body,
            },
        }};
        grid.Add(scroll, 0, 1);
        Content = grid;
        // Loading waits for the Loaded event, so each time the page is loaded the status is
        // fetched again.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _status.Text = Strings.Get("Flows_Loading");
        var r = await _api.GetSmsCreditsAsync();
        // A null result or an "error" status shows the Detail text, falling back to the client's
        // LastError and then to "?". `_body` is left unchanged.
        if (r is null || r.Status == "error")
        {
            _status.Text = Strings.Format("Sms_LoadFailed", r?.Detail ?? _api.LastError ?? "?");
            return;
        }
        _status.Text = "";
        Render(r);
    }

    private void Render(SmsCreditStatus s)
    {
        _body.Children.Clear();
        // The reset instant is converted to local time and formatted as day and full month name in
        // the current culture, for example "1. March".
        var reset = s.FreeResetsUtc.ToLocalTime().ToString(
            "d. MMMM", CultureInfo.CurrentCulture);

        // Balance card.
        var balance = new VerticalStackLayout { Spacing = 10 };
        balance.Children.Add(Row(Strings.Get("Sms_FreeLeft"),
            Strings.Format("Sms_FreeLeftValue", s.FreeLeft, s.FreePerMonth)));
        balance.Children.Add(AutomationsPage.Small(Strings.Format("Sms_FreeResets", reset)));
        balance.Children.Add(Row(Strings.Get("Sms_PurchasedLeft"),
            s.PurchasedLeft.ToString()));
        balance.Children.Add(AutomationsPage.Small(Strings.Get("Sms_PurchasedHelp")));
        _body.Add(AutomationsPage.Card(balance));

        _body.Add(AutomationsPage.Section(Strings.Get("Sms_Buy"),
            Strings.Get("Sms_Consent")));
        // If CanPurchase is false, the packs are never shown, even when some exist. An empty pack
        // list gets its own message.
        if (!s.CanPurchase)
        {
            _body.Add(AutomationsPage.Small(Strings.Get("Sms_CannotBuy")));
        }
        else if (s.Packs.Count == 0)
        {
            _body.Add(AutomationsPage.Small(Strings.Get("Sms_NoPacks")));
        }
        else
        {
            foreach (var pack in s.Packs)
            {
                var row = new Grid { ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto },
                }, ColumnSpacing = 12 };
                row.Add(new VerticalStackLayout
                {
                    Spacing = 2,
                    Children =
                    {
                        AutomationsPage.CardTitle(
                            Strings.Format("Sms_PackName", pack.Count)),
                        AutomationsPage.Small(
                            ChartPacksViewModel.FormatMoney(pack.PriceMinor, pack.Currency)),
                    },
                }, 0, 0);
                // Each foreach iteration gets its own `pack` variable, so every Buy button's
                // lambda buys the pack on its own row.
                row.Add(AutomationsPage.Pill(Strings.Get("Sms_BuyButton"),
                    async () => await BuyAsync(pack)), 1, 0);
                _body.Add(AutomationsPage.Card(row));
            }
        }

        // Purchase log.
        _body.Add(AutomationsPage.Section(Strings.Get("Sms_Purchases"), null));
        // With no purchases, only this message appears, because the loop below adds nothing.
        if (s.Purchases.Count == 0)
        {
            _body.Add(AutomationsPage.Small(Strings.Get("Sms_NoPurchases")));
        }
        foreach (var p in s.Purchases)
        {
            _body.Add(Row(
                p.PaidUtc.ToLocalTime().ToString("d. MMM yyyy", CultureInfo.CurrentCulture),
                Strings.Format("Sms_PackName", p.Count) + " · "
                + ChartPacksViewModel.FormatMoney(p.AmountMinor, p.Currency)));
        }
    }

    /// <summary>
    /// The label fills the star column, and the bold value sits at its natural width on the right.
    /// </summary>
    private static View Row(string label, string value)
    {
        var grid = new Grid { ColumnDefinitions =
        {
            new ColumnDefinition { Width = GridLength.Star },
            new ColumnDefinition { Width = GridLength.Auto },
        }, ColumnSpacing = 12 };
        grid.Add(new Label { Text = label, FontFamily = "Outfit", FontSize = 15,
            TextColor = AutomationsPage.Text,
            VerticalOptions = LayoutOptions.Center }, 0, 0);
        grid.Add(new Label { Text = value, FontFamily = "Outfit", FontSize = 15,
            FontAttributes = FontAttributes.Bold, TextColor = AutomationsPage.Text,
            VerticalOptions = LayoutOptions.Center }, 1, 0);
        return grid;
    }

    private async Task BuyAsync(SmsCreditPack pack)
    {
        if (_buying) return;
        _buying = true;
        try
        {
            var checkout = await _api.StartSmsCheckoutAsync(pack.Sku);
            // Only a "payment" status with a non-blank URL continues. Anything else shows Detail,
            // then Message, then "?" and ends the flow.
            if (checkout.Status != "payment" || string.IsNullOrWhiteSpace(checkout.PaymentUrl))
            {
                await DisplayAlertAsync(Strings.Get("Sms_BuyFailed"),
                    checkout.Detail ?? checkout.Message ?? "?", Strings.Get("Common_Ok"));
                return;
            }

            // The hosted payment page opens in an in-app tab.
            var browser = Microsoft.Maui.IPlatformApplication.Current?
                .Services.GetService<InAppBrowserPage>();
            // On the external-browser path the method returns without polling, so the balance
            // shown is not refreshed.
            if (browser is null)
            {
                // No embedded browser → external browser.
                await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(checkout.PaymentUrl);
                return;
            }
            browser.Open(checkout.PaymentUrl, Strings.Get("Sms_Title"), "seltabex-charts");
            // Turns the browser's Closed event into an awaitable task. The handler unsubscribes
            // itself, so only the first close sets the result, which is the event's completed
            // flag.
            var closed = new TaskCompletionSource<bool>();
            EventHandler<bool>? onClosed = null;
            onClosed = (_, completed) =>
            {
                browser.Closed -= onClosed;
                closed.TrySetResult(completed);
            };
            browser.Closed += onClosed;
            NavigationPage.SetHasNavigationBar(browser, false);
            await Navigation.PushModalAsync(new NavigationPage(browser));

            // While the tab is open, poll the checkout status. Once the
            // charge is confirmed, close the tab automatically.
            SmsCreditStatus? polled = null;
            // Each pass waits for whichever comes first, the tab closing or 4 seconds. A close
            // ends the loop without another query. Otherwise the order is queried, and when it is
            // reported paid the tab is closed as completed.
            while (!closed.Task.IsCompleted)
            {
                await Task.WhenAny(closed.Task, Task.Delay(TimeSpan.FromSeconds(4)));
                if (closed.Task.IsCompleted) break;
                polled = await _api.GetSmsCreditsAsync(checkout.OrderNumber);
                if (polled?.OrderPaid is true)
                {
                    browser.CloseAsCompleted();
                    break;
                }
            }
            // Waits until the Closed event has set the result, including after CloseAsCompleted.
            bool completedTab = await closed.Task;

            // If polling has not seen the charge yet, ask the backend a few
            // more times before giving up.
            if (polled?.OrderPaid is not true && !browser.Cancelled)
            {
                const int attempts = 15, waitSeconds = 2;
                for (int attempt = 0; attempt < (completedTab ? attempts : 4); attempt++)
                {
                    if (polled?.OrderPaid is true) break;
                    await Task.Delay(TimeSpan.FromSeconds(waitSeconds));
                    polled = await _api.GetSmsCreditsAsync(checkout.OrderNumber);
                }
            }
            // On success, the status returned by polling is rendered directly, so the new balance
            // appears without a full reload.
            if (polled?.OrderPaid is true)
            {
                Render(polled);
                await DisplayAlertAsync(Strings.Get("Sms_Title"),
                    Strings.Format("Sms_Added", pack.Count), Strings.Get("Common_Ok"));
            }
            else
            {
                // The message says "cancelled" only when the browser reports cancellation.
                // Otherwise it says the payment is not confirmed.
                await DisplayAlertAsync(Strings.Get("Sms_Title"),
                    Strings.Get(browser.Cancelled ? "Sms_Cancelled" : "Sms_NotConfirmed"),
                    Strings.Get("Common_Ok"));
            }
        }
        finally
        {
            // Runs on every exit, whether an early return or an exception, so the Buy buttons work
            // again afterwards.
            _buying = false;
        }
    }
}
