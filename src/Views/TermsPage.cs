/*
 * Shows the app's terms in a modal page. ShowAsync reads the current language from
 * TranslationService, falling back to "da", and pushes a TermsPage. The constructor builds a
 * header with a title and a close button above a WebView, then starts LoadAsync without waiting
 * for it. LoadAsync reads the Danish or English HTML file from the app package and gives it to the
 * WebView as inline HTML. OnNavigating keeps inline pages and anchors inside the WebView and sends
 * every other URL to the system launcher; closing by button or hardware back first detaches that
 * handler and then pops the modal.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Seltabex.Display.Views;

/// <summary>
/// Viser appens vilkår på appens sprog (da/en), læst fra pakkens
/// <c>terms/</c>-mappe.
/// </summary>
public sealed class TermsPage : ContentPage
{
    private readonly WebView _web;

    public TermsPage(string language)
    {
        BackgroundColor = Color.FromArgb("#07091A");

        var guld = Color.FromArgb("#C8A96E");

        var luk = new Button
        {
            Text = Seltabex.Display.Core.Strings.Get("Common_Close"),
            BackgroundColor = Colors.Transparent,
            BorderColor = guld,
            BorderWidth = 1,
            TextColor = guld,
            HeightRequest = 40,
            Padding = new Thickness(16, 0),
            VerticalOptions = LayoutOptions.Center,
        };
        luk.Clicked += async (_, _) => await LukAsync();

        var titel = new Label
        {
            Text = Seltabex.Display.Core.Strings.Get("LicenseGate_TermsTitle"),
            TextColor = guld,
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };

        _web = new WebView { BackgroundColor = Color.FromArgb("#07091A") };
        _web.Navigating += OnNavigating;

        var top = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            Padding = new Thickness(18, 14),
            BackgroundColor = Color.FromArgb("#0D1328"),
        };
        top.Add(titel, 0, 0);
        top.Add(luk, 1, 0);

        var rod = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        rod.Add(top, 0, 0);
        rod.Add(_web, 0, 1);
        Content = rod;

        // The call is not awaited, so the page appears before the HTML has been read, and an
        // exception thrown by LoadAsync is not observed here.
        _ = LoadAsync(language);
    }

    private async Task LoadAsync(string language)
    {
        // Any language beginning with "da" in any letter case, e.g. "da-DK" or "DA", selects
        // Danish, and so does null. Everything else, e.g. "en" or "de", gets the English file.
        bool da = (language ?? "da").StartsWith("da", StringComparison.OrdinalIgnoreCase);
        string fil = da ? "terms/app-terms.da.html" : "terms/app-terms.en.html";
        using var stream = await FileSystem.OpenAppPackageFileAsync(fil);
        using var reader = new System.IO.StreamReader(stream);
        string html = await reader.ReadToEndAsync();
        _web.Source = new HtmlWebViewSource { Html = html };
    }

    private void OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        // A null URL becomes the empty string, which matches none of the prefixes below, so it
        // goes down the cancel-and-launch path.
        string url = e.Url ?? "";
        // Vores egen side indlæses inline (data:/about:/file:), og ankre i dokumentet
        // bliver i webview'et.
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("#"))
            return;

        // Alt andet åbnes eksternt; webview'et bliver på vilkårssiden.
        e.Cancel = true;
        _ = OpenExternalAsync(url);
    }

    private static async Task OpenExternalAsync(string url)
    {
        // Failures from the launcher, e.g. no app registered for the URL's scheme, are swallowed,
        // so the user simply stays on the terms page.
        try { await Launcher.OpenAsync(url); } catch { }
    }

    private async Task LukAsync()
    {
        // Navigations that the WebView raises while the page is being torn down no longer reach
        // OnNavigating, so they cannot start external launches.
        _web.Navigating -= OnNavigating;
        await Navigation.PopModalAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        _ = LukAsync();
        // Returning true suppresses the platform's default back handling, so hardware back closes
        // the page through the same path as the close button.
        return true;
    }

    public static Task ShowAsync(INavigation navigation, IServiceProvider services)
    {
        // GetService returns null when TranslationService is not registered, and the language then
        // falls back to "da".
        var ts = services.GetService<Seltabex.Display.Services.TranslationService>();
        string sprog = ts?.CurrentLanguage ?? "da";
        return navigation.PushModalAsync(new TermsPage(sprog));
    }
}
