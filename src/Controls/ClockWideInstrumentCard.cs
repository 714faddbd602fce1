/*
 * Shows the local time and date as a wide card, in one of two layouts: a large centred clock with
 * seconds and a full date beneath, or a small row with HH:mm and the date to the right. The
 * constructor creates the labels, assembles them through BuildBody and BuildHeader, and then fills
 * them through UpdateNow. Each one-second timer tick is sent to the main thread before UpdateNow
 * rewrites the label texts. The timer runs from Loaded until Unloaded. SizeChanged calls
 * FitToWidth, which rescales all font sizes from the card width, so the constructor's font sizes
 * act only as starting values and upper bounds.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Globalization;
using System.Timers;

namespace Seltabex.Display.Controls;

/// <summary>
/// Ur + dato som bredt instrument-kort.
/// "Large": HH:mm med sekunder, ugedag og dato under uret.
/// "Small": <c>HH:mm</c> som hovedvaerdi, dato til hoejre.
/// Opdateres hvert sekund via egen timer — tiden kommer ikke fra foelerne.
/// </summary>
public sealed class ClockWideInstrumentCard : ContentView, IInstrumentCard
{
    /// <summary>
    /// Fixed at construction; FitToWidth and UpdateNow read it again to choose the size limits and
    /// the date format.
    /// </summary>
    private readonly ClockCardSize _size;
    private readonly Label _timeLabel;
    /// <summary>
    /// Created only for the Large size and null for Small, so every use of it checks for null
    /// first.
    /// </summary>
    private readonly Label? _secondsLabel;
    private readonly Label _dateLabel;
    private readonly Label _weekdayLabel;
    /// <summary>
    /// Elapsed is raised on a thread-pool thread, which is why its handler sends UpdateNow to the
    /// main thread.
    /// </summary>
    private readonly System.Timers.Timer _timer;

    // Aktuel kultur for maaneds- og dagsnavne.
    private static CultureInfo Sprog => System.Globalization.CultureInfo.CurrentCulture;

    // Kraftig tekst (uret) og daempet tekst (sekunder, dato) i lyst/moerkt tema.
    private static readonly Color TekstStaerkLys = Color.FromArgb("#2E7EA8");
    private static readonly Color TekstStaerkMoerk = Color.FromArgb("#7EB8D4");
    private static readonly Color TekstDaempetLys = Color.FromArgb("#5A6480");
    private static readonly Color TekstDaempetMoerk = Color.FromArgb("#8A9AB8");

    public ClockWideInstrumentCard(ClockCardSize size)
    {
        _size = size;
        bool stor = size == ClockCardSize.Large;

        // The starting sizes 128 and 60 are the same values as maxStoerrelse in FitToWidth, so
        // they must be changed together.
        _timeLabel = new Label
        {
            Text = "--:--",
            FontFamily = "DMMonoLight",
            // Startstoerrelsen er maksimum; FitToWidth tilpasser til kortets bredde.
            FontSize = stor ? 128 : 60,
            LineHeight = 1.0,
            CharacterSpacing = 2,
            MaxLines = 1,
            LineBreakMode = LineBreakMode.NoWrap,
            VerticalOptions = LayoutOptions.Center,
        };
        _timeLabel.SetAppThemeColor(Label.TextColorProperty, TekstStaerkLys, TekstStaerkMoerk);

        // Bottom-aligned next to the time and lifted by its bottom margin; FitToWidth later
        // rescales the font and the margin together.
        _secondsLabel = stor
            ? new Label
            {
                Text = "--",
                FontFamily = "DMMonoLight",
                FontSize = 44,
                LineHeight = 1.0,
                CharacterSpacing = 2,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(2, 0, 0, 14),
            }
            : null;
        _secondsLabel?.SetAppThemeColor(Label.TextColorProperty, TekstDaempetLys, TekstDaempetMoerk);

        _dateLabel = new Label
        {
            Text = "—",
            FontFamily = "Outfit",
            FontSize = stor ? 22 : 16,
            CharacterSpacing = 1,
            MaxLines = 1,
            LineBreakMode = LineBreakMode.TailTruncation,
            HorizontalOptions = stor ? LayoutOptions.Center : LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
        };
        _dateLabel.SetAppThemeColor(Label.TextColorProperty, TekstDaempetLys, TekstDaempetMoerk);

        _weekdayLabel = new Label { Text = "—" };
        // Without a current Application the style is left null.
        _weekdayLabel.Style = Application.Current?.Resources["BadgeLabel"] as Style;

        Border border = new Border { Style = Application.Current?.Resources["InstrumentCardBorder"] as Style };
        border.Content = BuildBody(stor);
        Content = border;

        // Width is known only after layout, so scaling waits for this event rather than running in
        // the constructor.
        SizeChanged += (_, _) => FitToWidth();

        _timer = new System.Timers.Timer(1000) { AutoReset = true };
        // Label properties must be changed on the UI thread, so each tick is queued there instead
        // of calling UpdateNow directly.
        _timer.Elapsed += (_, _) => MainThread.BeginInvokeOnMainThread(UpdateNow);
        // Updating at once avoids showing a time up to a second old before the first tick;
        // stopping the timer on Unloaded ends the queued updates for a detached card.
        Loaded += (_, _) =>
        {
            UpdateNow();
            _timer.Start();
        };
        Unloaded += (_, _) => _timer.Stop();
        // Replaces the "--:--" placeholders right away, even before Loaded fires.
        UpdateNow();
    }

    /// <summary>
    /// The section title fills the star column, and the weekday badge takes only its natural width
    /// in the Auto column on the right.
    /// </summary>
    private Grid BuildHeader()
    {
        Label header = new Label { Text = Strings.Get("ClockInstrumentCard_TID") };
        header.Style = Application.Current?.Resources["SectionLabel"] as Style;
        Border badge = new Border { Style = Application.Current?.Resources["BadgeBorder"] as Style, Content = _weekdayLabel };
        Grid grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            Children = { header, badge },
        };
        Grid.SetColumn(badge, 1);
        return grid;
    }

    /// <summary>
    /// Both layouts place the header in an Auto row and the clock in a Star row that takes the
    /// remaining height.
    /// </summary>
    private View BuildBody(bool stor)
    {
        Grid header = BuildHeader();

        if (stor)
        {
            // Uret (timer:minutter + sekunder) med datoen centreret nedenunder.
            HorizontalStackLayout klokkeraekke = new HorizontalStackLayout
            {
                Spacing = 0,
                HorizontalOptions = LayoutOptions.Center,
                Children = { _timeLabel },
            };
            // Always true for Large, because the seconds label exists exactly when stor is set.
            if (_secondsLabel != null)
                klokkeraekke.Children.Add(_secondsLabel);
            VerticalStackLayout datauret = new VerticalStackLayout
            {
                Spacing = 4,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Children = { klokkeraekke, _dateLabel },
            };
            Grid stort = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                },
                RowSpacing = 8,
                Children =
                {
                    header,
                    datauret,
                },
            };
            Grid.SetRow(datauret, 1);
            return stort;
        }

        // HH:mm som hovedvaerdi, dato til hoejre
        Grid body = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 16,
            VerticalOptions = LayoutOptions.Center,
            Children = { _timeLabel, _dateLabel },
        };
        Grid.SetColumn(_dateLabel, 1);

        Grid lille = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
            RowSpacing = 4,
            Children =
            {
                header,
                body,
            },
        };
        Grid.SetRow(body, 1);
        return lille;
    }

    /// <summary>
    /// Skalerer ur-, sekund- og datotekst efter kortets bredde.
    /// </summary>
    private void FitToWidth()
    {
        // Width is not positive until the view has been laid out.
        if (Width <= 0)
            return;

        const double paddingHV = 24;
        // Example: a card width of 500 leaves 500 − 48 = 452 for the text.
        double available = Width - paddingHV * 2;
        if (available <= 0)
            return;

        bool stor = _size == ClockCardSize.Large;
        // The divisor relates available width to font size; it grows when a seconds label is
        // present, so the time shrinks to leave room for it.
        double enhedsbredde = 3.1 + (_secondsLabel == null ? 0 : 0.6324);
        // Example: Large with 452 available gives 452 / 3.7324 ≈ 121.1, which floors to 121 and
        // stays within [24, 128]; Small with 452 gives ≈ 145.8, which is clamped to 60.
        double raa = available / enhedsbredde;

        int maxStoerrelse = stor ? 128 : 60;
        double skrift = Math.Clamp(Math.Floor(raa), 24, maxStoerrelse);
        if (Math.Abs(_timeLabel.FontSize - skrift) < 0.5)
            return; // allerede den rette stoerrelse — undgaa unoedigt omlayout

        _timeLabel.FontSize = skrift;
        if (_secondsLabel != null)
        {
            // Example: at size 121 the seconds become floor(41.14) = 41 and the bottom margin
            // becomes max(4, 13.31) = 13.31.
            _secondsLabel.FontSize = Math.Max(16, Math.Floor(skrift * 0.34));
            _secondsLabel.Margin = new Thickness(2, 0, 0, Math.Max(4, skrift * 0.11));
        }
        // Example: Large at 121 gives floor(20.57) = 20, inside [12, 22]; Small at 60 gives
        // floor(16.2) = 16, exactly the upper limit.
        _dateLabel.FontSize = stor
            ? Math.Clamp(Math.Floor(skrift * 0.17), 12, 22)
            : Math.Clamp(Math.Floor(skrift * 0.27), 11, 16);
    }

    /// <summary>
    /// The store is not used, because the time comes from the system clock.
    /// </summary>
    public void Refresh(LiveDataStore store) => UpdateNow();

    private void UpdateNow()
    {
        DateTime now = DateTime.Now;
        // The colon is escaped so it prints literally instead of being replaced by the culture's
        // time separator.
        _timeLabel.Text = now.ToString(@"HH\:mm", Sprog);
        if (_secondsLabel != null)
            _secondsLabel.Text = now.ToString(@"\:ss", Sprog);
        // Only Large puts the capitalised full weekday before the date; Small shows just the date,
        // and the badge still carries the abbreviation.
        _dateLabel.Text = _size == ClockCardSize.Large
            ? Capitalise(now.ToString("dddd", Sprog)) + " " + now.ToString("d. MMMM yyyy", Sprog)
            : now.ToString("d. MMMM yyyy", Sprog);
        // Trailing dots are trimmed and the text is upper-cased with the culture's rules, so an
        // abbreviation such as "man." becomes "MAN".
        _weekdayLabel.Text = now.ToString("ddd", Sprog).TrimEnd('.').ToUpper(Sprog);
    }

    /// <summary>
    /// Stort forbogstav (ugedagsnavne er smaa i dansk kultur).
    /// </summary>
    private static string Capitalise(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0], Sprog) + text.Substring(1);
}
