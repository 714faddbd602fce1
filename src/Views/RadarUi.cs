/*
 * Static helpers build MAUI labels, buttons, entry fields, badges and bordered boxes that share
 * the Outfit font and the same light/dark color pairs. Each tone is a tuple of hex strings.
 * Helpers pass both halves to SetAppThemeColor or SetAppTheme, so a control changes color when the
 * app theme switches, with no need to rebuild it. Helpers that take a key resolve it through
 * Strings.Get, while Text, Title, Mono and Badge show the text they are given unchanged. Most
 * label helpers start from Text and then set margins or font attributes.
 */
using Seltabex.Display.Core;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>Fælles kontrolopbygning til radarselvbetjeningen — samme farve-tokens som resten af
/// appens designsystem (dæmpet baggrund, fine rammer, guld som den eneste aktive akcent). Koden er
/// fælles for Android og Windows via de samme tokens, så desktop og telefon aldrig glider fra
/// hinanden.</summary>
internal static class RadarUi
{
    /// <summary>
    /// Every tone is a (Light, Dark) pair of hex colors. ToneGold and ToneWarn share the same light
    /// value and differ only in dark mode.
    /// </summary>
    public static readonly (string Light, string Dark) ToneText = ("#0F1A2E", "#E8EDF5");
    public static readonly (string Light, string Dark) ToneMuted = ("#5A6480", "#8A9AB8");
    public static readonly (string Light, string Dark) ToneGold = ("#B45309", "#C8A96E");
    public static readonly (string Light, string Dark) ToneGood = ("#1E8A4C", "#5FD08F");
    public static readonly (string Light, string Dark) ToneWarn = ("#B45309", "#E8B65A");
    public static readonly (string Light, string Dark) ToneBad = ("#C2410C", "#F07A6E");

    /// <summary>
    /// The page background uses hex literals of its own rather than one of the tone tuples.
    /// </summary>
    public static void PageBackground(ContentPage page) =>
        page.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb("#F2F3F7"), Color.FromArgb("#07091A"));

    /// <summary>
    /// Both theme colors are bound in one call. This is why callers can apply a tone once, at
    /// creation.
    /// </summary>
    public static void Tone(Label label, (string Light, string Dark) tone) =>
        label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb(tone.Light), Color.FromArgb(tone.Dark));

    public static Label Text(string text, (string Light, string Dark) tone, double size = 13)
    {
        // Every text label except Mono starts here, so they all share the Outfit font. The caller
        // sets only the size.
        var label = new Label { Text = text, FontFamily = "Outfit", FontSize = size };
        Tone(label, tone);
        return label;
    }

    /// <summary>
    /// Muted takes a string key and resolves it, unlike Text, which takes ready-made text.
    /// </summary>
    public static Label Muted(string key) => Text(Strings.Get(key), ToneMuted, 13);

    public static Label Title(string text)
    {
        // Title builds on Text and adds bold weight and word wrapping, so long titles break across
        // lines instead of being cut off.
        var label = Text(text, ToneText, 17);
        label.FontAttributes = FontAttributes.Bold;
        label.LineBreakMode = LineBreakMode.WordWrap;
        return label;
    }

    /// <summary>Liste-ID og URL'er er love i radarspecen og må ikke oversættes.</summary>
    public static Label Mono(string text)
    {
        // Mono uses the monospaced DMMonoLight font at size 12 in the muted tone. Its text is
        // passed straight through and never looked up.
        var label = new Label { Text = text, FontFamily = "DMMonoLight", FontSize = 12 };
        Tone(label, ToneMuted);
        return label;
    }

    /// <summary>Afsnit-overskrift i versaler og dæmpet tone.</summary>
    public static Label Heading(string key)
    {
        // ToUpperInvariant gives the same capitals whatever the current culture is.
        var label = Text(Strings.Get(key).ToUpperInvariant(), ToneMuted, 11);
        label.Margin = new Thickness(4, 8, 0, 0);
        return label;
    }

    public static Label Link(string key, (string Light, string Dark) tone)
    {
        // A link is a plain label with a small top margin. It has no gesture of its own, so any
        // tap handling has to be attached by the caller.
        var label = Text(Strings.Get(key), tone, 14);
        label.Margin = new Thickness(0, 4, 0, 0);
        return label;
    }

    public static View Badge(string text)
    {
        // The badge text and its outline both use ToneWarn, so the two stay matched in both
        // themes.
        var border = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            StrokeThickness = 1,
            Padding = new Thickness(6, 1),
            VerticalOptions = LayoutOptions.Center,
            Content = Text(text, ToneWarn, 11),
        };
        border.SetAppTheme(Border.StrokeProperty,
            new SolidColorBrush(Color.FromArgb(ToneWarn.Light)),
            new SolidColorBrush(Color.FromArgb(ToneWarn.Dark)));
        return border;
    }

    public static Button PrimaryButton(string key)
    {
        // The text stays white in both themes. Only the background follows ToneGold.
        // LayoutOptions.Start lets the button shrink to fit its text instead of stretching.
        var button = new Button
        {
            Text = Strings.Get(key),
            FontFamily = "Outfit",
            TextColor = Colors.White,
            CornerRadius = 10,
            HorizontalOptions = LayoutOptions.Start,
            Padding = new Thickness(24, 8),
        };
        button.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb(ToneGold.Light), Color.FromArgb(ToneGold.Dark));
        return button;
    }

    public static Button SecondaryButton(string key, (string Light, string Dark)? tone = null)
    {
        // With no tone given, the button falls back to gold. The chosen pair colors both the text
        // and the one-pixel border over a transparent background.
        var color = tone ?? ToneGold;
        var button = new Button
        {
            Text = Strings.Get(key),
            FontFamily = "Outfit",
            BackgroundColor = Colors.Transparent,
            BorderWidth = 1,
            CornerRadius = 10,
            HorizontalOptions = LayoutOptions.Fill,
            Padding = new Thickness(16, 8),
        };
        button.SetAppThemeColor(Button.TextColorProperty,
            Color.FromArgb(color.Light), Color.FromArgb(color.Dark));
        button.SetAppThemeColor(Button.BorderColorProperty,
            Color.FromArgb(color.Light), Color.FromArgb(color.Dark));
        return button;
    }

    /// <summary>Inputfelt komponeret som resten af appen: Outfit-skrift, dæmpet pladsholdertekst.</summary>
    public static Entry Field(string placeholderKey)
    {
        // Spell check and text prediction are turned off, so the keyboard does not offer
        // corrections while typing.
        var entry = new Entry
        {
            Placeholder = Strings.Get(placeholderKey),
            FontFamily = "Outfit",
            FontSize = 15,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
        };
        entry.SetAppThemeColor(Entry.TextColorProperty,
            Color.FromArgb(ToneText.Light), Color.FromArgb(ToneText.Dark));
        entry.SetAppThemeColor(Entry.PlaceholderColorProperty,
            Color.FromArgb(ToneMuted.Light), Color.FromArgb(ToneMuted.Dark));
        return entry;
    }

    /// <summary>Flade, afrundede rammer.</summary>
    public static Border Box(View content)
    {
        // The card's stroke and fill use hex values of their own rather than the tone tuples. In
        // light mode the fill is plain white.
        var card = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            StrokeThickness = 1,
            Padding = new Thickness(16, 12),
            Content = content,
        };
        card.SetAppTheme(Border.StrokeProperty,
            new SolidColorBrush(Color.FromArgb("#E3E7EE")),
            new SolidColorBrush(Color.FromArgb("#1F2A4A")));
        card.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Colors.White, Color.FromArgb("#111A30"));
        return card;
    }

    /// <summary>Bytestørrelse til listerne.</summary>
    public static string Bytes(long bytes) => bytes switch
    {
        <= 0 => "-",
        < 1024 * 1024 => $"{bytes / 1024.0:0} KB",
        < 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024:0} MB",
        _ => $"{bytes / 1024.0 / 1024 / 1024:0.0} GB",
    };
}
