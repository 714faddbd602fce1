/*
 * Builds a modal confirmation screen for a planned trip. ShowAsync creates the page through the
 * private constructor and pushes it wrapped in a NavigationPage with the bar hidden. The
 * constructor assembles a centred column, at most 620 wide, inside a ScrollView. The column holds
 * a greeting that depends on the time of day, the destination, the departure and arrival times, an
 * optional wind line, a random joke in a framed card, a navigation note and an OK button that pops
 * the modal. All text comes from localized keys through Strings.Get and Strings.Format, and Linje
 * builds the repeated centred labels.
 */
namespace Seltabex.Display.Views;

/// <summary>
/// Afslutningsskærm for en planlagt tur: personlig hilsen, tider, vejrudsigt,
/// en let joke og en linje om navigation.
/// </summary>
public sealed class TripReadyPage : ContentPage
{
    private static readonly Color Guld = Color.FromArgb("#C8A96E");
    private static readonly Color Tekst = Color.FromArgb("#E8EDF5");
    private static readonly Color Daempet = Color.FromArgb("#AEB4C4");
    /// <summary>
    /// JokesUdenBaad is both the number of plain jokes (TripReady_Joke1 to Joke8) and the cut-off
    /// in Joke's draw from 0 to 11. JokesMedBaad is the number of boat jokes (TripReady_JokeB1 to
    /// JokeB4).
    /// </summary>
    private const int JokesUdenBaad = 8;
    private const int JokesMedBaad = 4;

    public static async Task ShowAsync(INavigation nav, string firstName, string? boatName,
        string destination, DateTime departureLocal, DateTime? arrivalLocal,
        Models.RouteForecast? forecast)
    {
        var side = new TripReadyPage(firstName, boatName, destination, departureLocal,
            arrivalLocal, forecast);
        // Siden vises modalt i sin egen NavigationPage uden navigationslinje.
        NavigationPage.SetHasNavigationBar(side, false);
        await nav.PushModalAsync(new NavigationPage(side)
        {
            BarBackgroundColor = Color.FromArgb("#0B1020"),
        });
    }

    private TripReadyPage(string firstName, string? boatName, string destination,
        DateTime departureLocal, DateTime? arrivalLocal, Models.RouteForecast? forecast)
    {
        BackgroundColor = Color.FromArgb("#0B1020");

        // A blank or whitespace-only first name is replaced by the localized skipper word. Any
        // other name is trimmed.
        string navn = string.IsNullOrWhiteSpace(firstName)
            ? Seltabex.Display.Core.Strings.Get("TripReady_Skipper") : firstName.Trim();
        // The boat name is kept only when RigtigtBaadnavn returns a non-empty string. Blank input,
        // or a null or empty result, gives null, and that switches boat jokes off.
        string? baad = string.IsNullOrWhiteSpace(boatName)
            ? null
            : Services.LiveDataStore.RigtigtBaadnavn(boatName) is { Length: > 0 } rigtigt ? rigtigt : null;

        // The hour is taken from the device's local clock when the page is built. Hours 0–9 give
        // the morning greeting, 10–17 the day greeting and 18–23 the evening greeting; e.g. 17:59
        // is day and 18:00 is evening.
        string hilsen = DateTime.Now.Hour switch
        {
            < 10 => "TripReady_HejMorgen",
            < 18 => "TripReady_HejDag",
            _ => "TripReady_HejAften",
        };
        var kolonne = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(28, 32), MaximumWidthRequest = 620 };

        // Logoet vises kun, når skærmen er stor nok, så knappen forbliver synlig i landskab.
        var logo = new Image
        {
            Source = "logo_horizontal.png",
            HeightRequest = 64,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 8),
        };
        kolonne.Add(logo);
        // The handler reruns on every resize. For example, a landscape phone at 800×400 hides the
        // logo because its height is below 520, which frees the 64-unit image plus its margin for
        // the OK button.
        SizeChanged += (_, _) => logo.IsVisible = (Height >= 520) && (Width >= 360);

        kolonne.Add(new Label
        {
            Text = Seltabex.Display.Core.Strings.Format(hilsen, navn),
            FontFamily = "Outfit", FontSize = 30, FontAttributes = FontAttributes.Bold,
            TextColor = Tekst, HorizontalTextAlignment = TextAlignment.Center,
        });
        kolonne.Add(Linje(Seltabex.Display.Core.Strings.Format("TripReady_Klar", destination), Tekst, 18));

        // Both times are formatted as 24-hour "HH:mm" straight from the DateTime values passed in,
        // with no time zone conversion.
        string tider = departureLocal.ToString("HH:mm");
        // With an arrival time, both times fill the TripReady_Tider text. Without one, only the
        // departure goes into TripReady_KunAfgang.
        kolonne.Add(Linje(arrivalLocal is { } a
                ? Seltabex.Display.Core.Strings.Format("TripReady_Tider", tider, a.ToString("HH:mm"))
                : Seltabex.Display.Core.Strings.Format("TripReady_KunAfgang", tider), Guld, 17, bold: true));

        // The wind line appears only when a forecast with MaxWindMs is given. Level 0 picks green,
        // 1 yellow, and any other value red. The "0" format rounds to whole numbers, e.g. 7.6
        // becomes "8".
        if (forecast?.MaxWindMs is double vind)
        {
            string kode = forecast.Level switch
            {
                0 => "TripReady_VejrGroen",
                1 => "TripReady_VejrGul",
                _ => "TripReady_VejrRoed",
            };
            kolonne.Add(Linje(Seltabex.Display.Core.Strings.Format(kode, vind.ToString("0")), Tekst, 16));
        }

        kolonne.Add(new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            StrokeThickness = 1, Stroke = Guld,
            BackgroundColor = Color.FromArgb("#141B33"),
            Padding = new Thickness(18, 14), Margin = new Thickness(0, 6),
            Content = new Label
            {
                Text = $"😉  {Joke(navn, baad)}",
                FontFamily = "Outfit", FontSize = 16, FontAttributes = FontAttributes.Italic,
                TextColor = Color.FromArgb("#F1E3C4"), HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap,
            },
        });

        kolonne.Add(Linje(Seltabex.Display.Core.Strings.Get("TripReady_Navigation"), Daempet, 14));

        var ok = new Button
        {
            Text = Seltabex.Display.Core.Strings.Get("TripReady_Ok"),
            FontFamily = "Outfit", FontSize = 17, FontAttributes = FontAttributes.Bold, BackgroundColor = Guld,
            TextColor = Color.FromArgb("#1A1408"), CornerRadius = 12, HeightRequest = 52,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // Popping the modal removes the wrapping NavigationPage that ShowAsync pushed, and this
        // page with it.
        ok.Clicked += async (_, _) => await Navigation.PopModalAsync();
        kolonne.Add(ok);

        // The Grid centres the column vertically when it fits the screen, and the ScrollView lets
        // it scroll when it is taller.
        Content = new ScrollView
        {
            Content = new Grid { Children = { kolonne }, VerticalOptions = LayoutOptions.Center },
        };
    }

    private static Label Linje(string tekst, Color farve, double str, bool bold = false) => new()
    {
        Text = tekst, FontFamily = "Outfit", FontSize = str, TextColor = farve,
        FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
        HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.WordWrap,
    };

    /// <summary>Med bådnavn vælges en bådjoke i en tredjedel af tilfældene,
    /// ellers en af de almindelige jokes.</summary>
    private static string Joke(string navn, string? baad)
    {
        var rng = Random.Shared;
        // rng.Next(12) returns 0–11, and only 8–11 pick a boat joke. For example, a draw of 9
        // gives TripReady_JokeB plus 1–4, while a draw of 3 falls through to a plain joke. Without
        // a boat name the plain path is always taken, and rng.Next(1, 9) picks Joke1 to Joke8.
        if (baad is not null && rng.Next(12) >= JokesUdenBaad)
            return Seltabex.Display.Core.Strings.Format($"TripReady_JokeB{rng.Next(1, JokesMedBaad + 1)}", navn, baad);
        return Seltabex.Display.Core.Strings.Format($"TripReady_Joke{rng.Next(1, JokesUdenBaad + 1)}", navn);
    }
}
