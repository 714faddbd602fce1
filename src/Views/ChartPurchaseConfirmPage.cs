using System;
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>
/// Bekraeftelsesdialog foer koeb af soekortpakker — viser betingelserne som klikbart link,
/// der aabnes i den indbyggede browser paa det aktuelle sprog, og kraever et markeret
/// «jeg accepterer»-afkrydsningsfelt for at Betal-knappen aktiveres. Result giver true ved
/// Bekraeft, false ved Annuller/navigering tilbage.
/// </summary>
public sealed class ChartPurchaseConfirmPage : ContentPage
{
    /// <summary>
    /// Holds the single answer shared by Pay, Cancel and the back button. TrySetResult is used
    /// everywhere, so the first answer wins and any later one is ignored rather than throwing as
    /// SetResult would.
    /// </summary>
    private readonly TaskCompletionSource<bool> _svar = new();
    private readonly IServiceProvider _services;
    private const string TermsUrl = "https://vendor.example/chart-terms";
    /// <summary>
    /// Callers await this after pushing the page modally. It completes just before the pop starts,
    /// so awaiting code may resume while the page is still closing.
    /// </summary>
    public Task<bool> Result => _svar.Task;

    public ChartPurchaseConfirmPage(IServiceProvider services, string titel, string besked)
    {
        _services = services;
        // Each SetAppThemeColor call takes the light value first and the dark value second, and
        // the system theme picks between them.
        this.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#EDF0F5"), Color.FromArgb("#07091A"));
        var farveTekstLys = Color.FromArgb("#0F1A2E");
        var farveTekstMoerk = Color.FromArgb("#E8EDF5");
        var farveGuldLys = Color.FromArgb("#B7791F");
        var farveGuldMoerk = Color.FromArgb("#C8A96E");

        // Pay starts disabled, and only the checkbox handler below can enable it.
        var betal = new Button
        {
            Text = Strings.Get("ChartPacks_ConfirmPay"),
            IsEnabled = false,
            HorizontalOptions = LayoutOptions.Fill,
        };
        betal.SetAppThemeColor(VisualElement.BackgroundColorProperty, farveGuldLys, farveGuldMoerk);
        betal.SetAppThemeColor(Button.TextColorProperty, Colors.White, Color.FromArgb("#1F1810"));
        var annuller = new Button
        {
            Text = Strings.Get("Common_Cancel"),
            BackgroundColor = Colors.Transparent,
            BorderWidth = 1,
            HorizontalOptions = LayoutOptions.Fill,
        };
        annuller.SetAppThemeColor(Button.BorderColorProperty, farveGuldLys, farveGuldMoerk);
        annuller.SetAppThemeColor(Button.TextColorProperty, farveGuldLys, farveGuldMoerk);
        var flueben = new CheckBox { VerticalOptions = LayoutOptions.Start };
        flueben.SetAppThemeColor(CheckBox.ColorProperty, farveGuldLys, farveGuldMoerk);
        // Both the enabled state and the opacity follow the checkbox, so unchecking it makes Pay
        // inactive and dimmed again.
        flueben.CheckedChanged += (_, e) => { betal.IsEnabled = e.Value; betal.Opacity = e.Value ? 1.0 : 0.5; };
        betal.Opacity = 0.5; // stemmer med IsEnabled=false

        var terms = new Label
        {
            Text = Strings.Get("ChartPacks_TermsAccept"),
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center,
        };
        terms.SetAppThemeColor(Label.TextColorProperty, farveTekstLys, farveTekstMoerk);
        // Tapping the acceptance text flips the checkbox. That raises CheckedChanged, so this tap
        // also enables or disables Pay through the handler above.
        terms.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => flueben.IsChecked = !flueben.IsChecked),
        });
        var link = new Label
        {
            Text = Strings.Get("ChartPacks_TermsLink"),
            FontSize = 15,
            TextDecorations = TextDecorations.Underline,
            Margin = new Thickness(0, 4),
        };
        link.SetAppThemeColor(Label.TextColorProperty, farveGuldLys, farveGuldMoerk);

        var titelLabel = new Label { Text = titel, FontSize = 22, FontAttributes = FontAttributes.Bold };
        titelLabel.SetAppThemeColor(Label.TextColorProperty, farveGuldLys, farveGuldMoerk);
        var beskedLabel = new Label { Text = besked, FontSize = 15 };
        beskedLabel.SetAppThemeColor(Label.TextColorProperty, farveTekstLys, farveTekstMoerk);

        // Tapping the link opens the terms in the in-app browser. Doing so does not change the
        // checkbox or the result.
        link.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await AabnBetingelserAsync()),
        });

        // The result is set before the pop, so it is recorded even if the navigation call later
        // fails.
        betal.Clicked += async (_, _) => { _svar.TrySetResult(true); await Navigation.PopModalAsync(); };
        // Cancel completes the answer as false. If an answer already exists, TrySetResult leaves
        // it unchanged.
        annuller.Clicked += async (_, _) => { _svar.TrySetResult(false); await Navigation.PopModalAsync(); };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(24, 40),
                Spacing = 16,
                MaximumWidthRequest = 640,
                Children =
                {
                    titelLabel,
                    beskedLabel,
                    link,
                    new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition(GridLength.Auto),
                            new ColumnDefinition(GridLength.Star),
                        },
                        ColumnSpacing = 8,
                        Children =
                        {
                            flueben,
                            WithColumn(terms, 1),
                        },
                    },
                    new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition(GridLength.Star),
                            new ColumnDefinition(GridLength.Star),
                        },
                        ColumnSpacing = 12,
                        Margin = new Thickness(0, 8, 0, 0),
                        Children =
                        {
                            annuller,
                            WithColumn(betal, 1),
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Sets the attached Grid.Column on the view and returns the same view, so it fits inside a
    /// Children initializer. Views without it stay in column 0.
    /// </summary>
    private static View WithColumn(View v, int col)
    {
        Grid.SetColumn(v, col);
        return v;
    }

    private async Task AabnBetingelserAsync()
    {
        // Sproget sendes som query-parameter, saa betingelsessiden vises paa det aktuelle sprog.
        var sprog = _services.GetService<Seltabex.Display.Services.TranslationService>()?.CurrentLanguage ?? "da";
        // GetRequiredService throws if the browser page is not registered, whereas the translation
        // service above may be missing.
        var browser = _services.GetRequiredService<InAppBrowserPage>();
        // The language falls back to "da" when there is no translation service or it reports null.
        // With "da", the query suffix becomes "?lang=da". Escaping keeps any reserved characters
        // in a language code from breaking the query.
        browser.Open(TermsUrl + "?lang=" + Uri.EscapeDataString(sprog), Strings.Get("ChartPacks_TermsTitle"));
        // The browser is wrapped in a NavigationPage with its bar hidden and pushed modally on top
        // of this page. Result stays pending while the terms are shown.
        var nz = new NavigationPage(browser);
        NavigationPage.SetHasNavigationBar(browser, false);
        await Navigation.PushModalAsync(nz);
    }

    // Tilbageknappen lukker bekraeftelsen som annuller (false).
    protected override bool OnBackButtonPressed()
    {
        // Going back counts as Cancel. If Pay or Cancel already answered, this call does nothing.
        _svar.TrySetResult(false);
        // The pop is not awaited. Returning true stops the platform's default back handling, so
        // this pop is the only navigation that happens.
        Navigation.PopModalAsync();
        return true;
    }
}
