/*
 * Builds a modal warning page about worsening weather on the route, showing current wind, wave and
 * gust figures beside the earlier ones and, when a harbour is offered, its distance, travel time
 * and bearing. ShowAsync pushes the page onto the first window's modal stack and then waits on a
 * completion source that Finish sets: true means go to the harbour, false means decline, and null
 * means OK, the back button, or that no dialog was shown.
 */
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Modal advarsel om forværret vejr på ruten, eventuelt med et forslag til en havn.
/// </summary>
public sealed class RouteWeatherDialog : ContentPage
{
    /// <summary>
    /// Set by Finish after the page has been popped or the pop has failed, so the caller awaiting
    /// ShowAsync resumes only once the dialog is gone.
    /// </summary>
    private readonly TaskCompletionSource<bool?> _result = new();

    private RouteWeatherDialog(RouteWeatherWarning w)
    {
        BackgroundColor = Colors.Black.WithAlpha(0.6f);

        var head = Text(Strings.Get("RouteWeather_Title"), 20, bold: true);
        var icon = new Label
        {
            Text = "⚠",
            FontSize = 26,
            TextColor = Color.FromArgb("#E5533D"),
            VerticalOptions = LayoutOptions.Center,
        };

        var inv = CultureInfo.CurrentCulture;

        var headerRow = new HorizontalStackLayout
        {
            Spacing = 10,
            Children = { icon, head },
        };
        head.VerticalOptions = LayoutOptions.Center;

        // A missing value is shown as 0, not left blank. All numbers and the time are formatted
        // with the current culture, and the time is converted from UTC to local time.
        var now = Strings.Format(
            "RouteWeather_Body",
            (w.WindMs ?? 0).ToString("0", inv),
            (w.WaveM ?? 0).ToString("0.0", inv),
            w.WhenUtc.ToLocalTime().ToString("HH:mm", inv),
            (w.OldWindMs ?? 0).ToString("0", inv),
            (w.OldWaveM ?? 0).ToString("0.0", inv));
        // The gust sentence is added only when GustMs has a value, and a missing old gust is shown
        // as 0.
        var gust = w.GustMs is { } g
            ? " " + Strings.Format("RouteWeather_Gust", g.ToString("0", inv), (w.OldGustMs ?? 0).ToString("0", inv))
            : "";
        var body = Text(now + gust, 15);

        var parts = new List<IView> { headerRow, body };

        var actions = new HorizontalStackLayout
        {
            Spacing = 10,
            HorizontalOptions = LayoutOptions.End,
        };

        var h = w.Harbour;
        if (h is not null)
        {
            parts.Add(Text(Strings.Get("RouteWeather_Suggest"), 16, bold: true));
            // Converts hours to minutes, so 1.25 h becomes "75". An unknown time is shown as "?".
            var hoursLine = h.HoursToHarbour is { } hth ? (hth * 60).ToString("0", inv) : "?";
            parts.Add(Text(Strings.Format(
                "RouteWeather_Harbour", h.Name, h.DistanceNm.ToString("0.0", inv), hoursLine,
                Compass(h.BearingDegrees)), 15));
            if (!string.IsNullOrWhiteSpace(h.PriceLine))
                parts.Add(Muted(Strings.Format("RouteWeather_Berth", h.PriceLine)));
            // The extra note is added only when the route to the harbour was not checked.
            if (!h.RouteChecked)
                parts.Add(Muted(Strings.Get("RouteWeather_Straight")));

            actions.Children.Add(Button(Strings.Get("RouteWeather_NoThanks"), false, () => Finish(false)));
            actions.Children.Add(Button(Strings.Get("RouteWeather_GoToHarbour"), true, () => Finish(true)));
        }
        else
        {
            // Without a harbour there is one OK button, which returns null. SeekHarbour only adds
            // an explanatory line.
            if (w.SeekHarbour)
                parts.Add(Text(Strings.Get("RouteWeather_SeekNoHarbour"), 15));
            actions.Children.Add(Button(Strings.Get("Common_Ok"), true, () => Finish(null)));
        }
        parts.Add(actions);

        var panel = new VerticalStackLayout
        {
            Spacing = 14,
        };
        foreach (var iView in parts)
            panel.Children.Add(iView);

        // The ScrollView lets long text scroll inside the card, which stays centred and is at most
        // 520 wide.
        var card = new Border
        {
            Padding = new Thickness(24, 20, 24, 24),
            StrokeThickness = 2,
            Stroke = Color.FromArgb("#E5533D"),
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            MaximumWidthRequest = 520,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(16),
            Content = new ScrollView { Content = panel },
        };
        card.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb("#FFFFFF"), Color.FromArgb("#0D1525"));

        Content = new Grid { Children = { card } };
    }

    /// <summary>
    /// Hvis dialogen allerede vises, returneres null (hurtige dobbeltkliks åbner ikke to).
    /// </summary>
    public static async Task<bool?> ShowAsync(RouteWeatherWarning warning)
    {
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null) return null;
        // Only the top of the modal stack is checked, so a second quick tap returns null instead
        // of stacking another copy of the dialog.
        if (page.Navigation.ModalStack.LastOrDefault() is RouteWeatherDialog) return null;

        var dialog = new RouteWeatherDialog(warning);
        // The push is not animated. The method then waits for the user's answer, not just for the
        // push to finish.
        await page.Navigation.PushModalAsync(dialog, false);
        return await dialog._result.Task;
    }

    /// <summary>
    /// Returning true consumes the back press, so the system does not pop the page itself. Finish
    /// pops it and returns null.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        Finish(null);
        return true;
    }

    private async void Finish(bool? answer)
    {
        // Once a result is set, later taps and back presses do nothing.
        if (_result.Task.IsCompleted) return;
        try
        {
            // The page is popped only if it is still on top, so a page pushed above it is not
            // removed. An InvalidOperationException from the pop is ignored so the result is still
            // set.
            if (Navigation.ModalStack.LastOrDefault() == this)
                await Navigation.PopModalAsync(false);
        }
        catch (InvalidOperationException) { }
        _result.TrySetResult(answer);
    }

    /// <summary>Kompasretning i 8 sektorer ud fra den kommaseparerede tekst «Compass_8».</summary>
    private static string Compass(double degrees)
    {
        var parts = Strings.Get("Compass_8").Split(',');
        // If the text does not have exactly eight entries, the bearing is shown in degrees
        // instead, e.g. "123°".
        if (parts.Length != 8)
            return $"{degrees:0}°";
        // Folds negative angles into 0–360 and rounds to the nearest 45° sector, wrapping 8 back
        // to 0. For example, -20 becomes 340, and 340/45 = 7.56 rounds to 8, which wraps to entry
        // 0. An angle of 200 gives 4.44, which rounds to entry 4.
        return parts[(int)Math.Round(((degrees % 360) + 360) % 360 / 45.0) % 8].Trim();
    }

    private static Label Text(string text, double size, bool bold = false)
    {
        var l = new Label { Text = text, FontFamily = "Outfit", FontSize = size };
        l.FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None;
        l.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        return l;
    }

    private static Label Muted(string text)
    {
        // Reuses Text at size 13 and then overrides its colours with dimmer ones for each theme.
        var l = Text(text, 13);
        l.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#5A6478"), Color.FromArgb("#8A97AD"));
        return l;
    }

    private static Button Button(string text, bool primary, Action onClick)
    {
        var button = new Button
        {
            Text = text,
            MinimumWidthRequest = 120,
            CornerRadius = 22,
            Padding = new Thickness(18, 8),
        };
        // The primary button has fixed colours in both themes, while the other button follows the
        // light or dark theme.
        if (primary)
        {
            button.TextColor = Colors.White;
            button.BackgroundColor = Color.FromArgb("#0EA5E9");
        }
        else
        {
            button.SetAppThemeColor(Microsoft.Maui.Controls.Button.TextColorProperty,
                Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
            button.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                Color.FromArgb("#E8EAF0"), Color.FromArgb("#1A2240"));
        }
        button.Clicked += (_, _) => onClick();
        return button;
    }
}
