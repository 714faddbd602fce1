/*
 * Drives a modal page for one weather day. SetDay fills the header, summary and warnings, then
 * prepares the hour rows and chart data; OnAppearing binds those rows to the list one dispatcher
 * turn later. ApplyWidth runs on every size change but only acts when the width crosses 1000,
 * switching between one column and two and moving the summary card between stacks. Selection is
 * shared state: _hours and _rows hold the same hours in the same order, and Select keeps the row
 * flags, the chart's SelectedIndex and the detail column in step whether a row or the chart was
 * tapped.
 */
using System.Diagnostics;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Views;

/// <summary>
/// Detaljer for en enkelt dag i vejrmodulet.
/// Smal skærm: oversigtskortet og timelisten under hinanden.
/// Bred skærm (≥ 1000 pts): kortene fordeler sig i to kolonner med kurven,
/// og tapper man en time, vises dens detaljer i højre kolonne.
/// </summary>
public partial class WeatherDayDetailPage : ContentPage
{
    /// <summary>
    /// Page width, in device-independent units, at which the two-column layout starts.
    /// </summary>
    private const double WideFrom = 1000;

    private readonly WeatherDayChartDrawable _chart = new();
    private readonly WindCompassDrawable _compass = new();
    private List<Models.WeatherHour> _hours = new();
    /// <summary>Hvor oversigtskortet står i den smalle kolonne (gendannes ved vending).</summary>
    private int _summaryIndex = 1;
    /// <summary>
    /// Starts false, so the narrow layout defined in XAML is used until the page first measures at
    /// 1000 or wider.
    /// </summary>
    private bool _wide;
    private bool _rowsShown;
    /// <summary>
    /// Row items in the same order as _hours, so a row's position in this list is also its hour
    /// index.
    /// </summary>
    private List<WeatherHourRowItem> _rows = new();

    public WeatherDayDetailPage()
    {
        InitializeComponent();
        DayChart.Drawable = _chart;
        WindCompass.Drawable = _compass;
        SizeChanged += (_, _) => ApplyWidth();
    }

    private void ApplyWidth()
    {
        // Before layout Width is still negative, so this counts as narrow and returns early while
        // _wide is false.
        var wide = Width >= WideFrom;
        if (wide == _wide) return;
        _wide = wide;

        PageStack.MaximumWidthRequest = wide ? 1600 : 900;
        PlaceLabel.FontSize = wide ? 36 : 28;
        PlaceDayLabel.FontSize = wide ? 17 : 15;
        if (wide && SummaryCard.Parent == PageStack)
        {
            // The card's position is remembered so the narrow layout can put it back in the same
            // place.
            _summaryIndex = PageStack.Children.IndexOf(SummaryCard);
            PageStack.Children.Remove(SummaryCard);
            DetailStack.Children.Add(SummaryCard);
            // På den brede skærm står oversigten fladt i detaljekortet.
            SummaryCard.Background = Colors.Transparent;
            SummaryCard.StrokeThickness = 0;
            SummaryCard.Shadow = null;
            SummaryCard.Padding = new Thickness(0, 4, 0, 0);
        }
        else if (!wide && SummaryCard.Parent == DetailStack)
        {
            DetailStack.Children.Remove(SummaryCard);
            // Math.Min keeps the insert index in range if PageStack now has fewer children than
            // when the card was removed.
            PageStack.Children.Insert(Math.Min(_summaryIndex, PageStack.Children.Count),
                SummaryCard);
            // This is the weather-based brush from SetDay. ClearValue returns stroke and shadow to
            // their XAML or style values instead of guessing them.
            SummaryCard.Background = _summaryBackground;
            SummaryCard.ClearValue(Border.StrokeThicknessProperty);
            SummaryCard.ClearValue(VisualElement.ShadowProperty);
            SummaryCard.Padding = new Thickness(18, 14);
        }
        ChartCard.IsVisible = wide;
        DetailCard.IsVisible = wide;
        // A 3:2 split gives a 1200-wide page columns of 720 and 480.
        MainGrid.ColumnDefinitions = wide
            ? new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)))
            : new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star));

        // Selects the first hour on entering wide mode only when nothing is selected yet, so an
        // existing selection is kept.
        if (wide && _hours.Count > 0 && _chart.SelectedIndex < 0) Select(0);
    }

    private void Select(int index)
    {
        // Out-of-range indexes, including -1, are ignored, so callers can pass an unchecked index.
        if (index < 0 || index >= _hours.Count) return;
        // Setting the flag on every row leaves exactly one row marked, and each row's trigger
        // repaints it.
        for (var i = 0; i < _rows.Count; i++)
            _rows[i].IsSelected = i == index;
        _chart.SelectedIndex = index;
        _chart.IsDark = IsDark;
        DayChart.Invalidate();
        ShowDetail(_hours[index]);
    }

    // Højre kolonne: detaljer for den valgte time, med vindkompasset.
    private void ShowDetail(Models.WeatherHour hour)
    {
        var (symbol, description) = WeatherCodeMapper.Describe(hour.WeatherCode);
        var compass = WeatherCodeMapper.CompassAbbreviation(hour.WindDirectionDeg);
        DetailTimeLabel.Text = hour.TimeLocal.ToString("HH\\:mm");
        DetailEmojiIcon.Emoji = symbol;
        DetailTempLabel.Text = $"{hour.TempC:0}°";
        DetailTempLabel.TextColor = WeatherColors.Temperature(hour.TempC);
        DetailDescriptionLabel.Text = description;
        DetailWindLabel.Text = $"{hour.WindSpeedMs:0.#} m/s {compass}";
        DetailWindLabel.TextColor = WeatherColors.Wind(hour.WindSpeedMs);
        DetailBeaufortLabel.Text = $"{Beaufort(hour.WindSpeedMs)} Bft";
        DetailRainLabel.Text = $"{hour.PrecipitationProbabilityPercent} %";
        DetailRainLabel.TextColor =
            WeatherColors.Precipitation(hour.PrecipitationProbabilityPercent);

        DetailExtraGrid.Children.Clear();
        DetailExtraGrid.RowDefinitions.Clear();
        var items = new List<(string Caption, string Value)>();
        // Optional readings are added only when present, so the grid can hold anywhere from zero
        // to five cells.
        if (hour.WindGustsMs is { } gusts)
            items.Add((Strings.Get("WeatherDetail_Gusts"), $"{gusts:0.#} m/s"));
        if (hour.PressureHpa is { } pressure)
            items.Add((Strings.Get("WeatherDetail_Pressure"), $"{pressure:0} hPa"));
        if (hour.HumidityPercent is { } humidity)
            items.Add((Strings.Get("WeatherDetail_Humidity"), $"{humidity:0} %"));
        if (hour.CloudCoverPercent is { } cloud)
            items.Add((Strings.Get("WeatherDetail_Cloud"), $"{cloud:0} %"));
        if (hour.VisibilityM is { } visibility) items.Add((Strings.Get("WeatherDetail_Visibility"),
            Strings.Format("WeatherDetail_VisibilityNm",
                (visibility / 1852).ToString(visibility < 18520 ? "0.#" : "0"))));
        for (var i = 0; i < items.Count; i++)
        {
            // The cells fill two columns, and a new row is added at each even index. Three items
            // land at (0,0), (1,0) and (0,1).
            if (i % 2 == 0)
                DetailExtraGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var cell = new VerticalStackLayout { Spacing = 2 };
            cell.Children.Add(new Label
            {
                Text = items[i].Caption,
                Style = Application.Current?.Resources["SectionLabel"] as Style,
                FontSize = 12,
                TextTransform = TextTransform.Uppercase
            });
            cell.Children.Add(new Label
                { Text = items[i].Value, FontFamily = "Outfit", FontSize = 20 });
            DetailExtraGrid.Add(cell, i % 2, i / 2);
        }

        _compass.FromDeg = hour.WindDirectionDeg;
        _compass.SpeedMs = hour.WindSpeedMs;
        _compass.IsDark = IsDark;
        WindCompass.Invalidate();
    }

    /// <summary>
    /// Counts the BeaufortLimits thresholds from the start that ms reaches, stopping at the first
    /// one above it. With ascending limits, the grade runs from 0 to the array length.
    /// </summary>
    private static int Beaufort(double ms)
    {
        var grade = 0;
        while (grade < BeaufortLimits.Length && ms >= BeaufortLimits[grade])
            grade++;
        return grade;
    }

    private void OnChartTapped(object sender, TappedEventArgs e)
    {
        var point = e.GetPosition(DayChart);
        // GetPosition can return null, and then the tap is ignored.
        if (point is not { } point2) return;
        // The chart maps the x position to an hour index; Select ignores any index outside the
        // list.
        Select(_chart.IndexAt((float)point2.X, (float)DayChart.Width));
    }

    /// <summary>
    /// Stays null until SetDay runs, and is applied to the card only in the narrow layout.
    /// </summary>
    private Brush? _summaryBackground;

    public void SetDay(Models.WeatherDay day, string dateLabel, string locationLabel,
        IReadOnlyList<Models.MaritimeWarning>? warnings = null)
    {
        var dayStart = day.DateLocal.ToDateTime(TimeOnly.MinValue);
        // Advarslerne der rører dagen – overlap med dagens vindue, ikke kun
        // dem der starter her.
        WarningsView.SetWarnings(warnings
            ?.Where(w => w.Overlaps(dayStart, dayStart.AddDays(1))).ToList());
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var dateTime = day.DateLocal.ToDateTime(TimeOnly.MinValue);
        // I dag og i morgen står dagens betegnelse i overskriften, ellers
        // ugedagen. Den fulde dato står nedenunder.
        var relative = Capitalise(
            dateTime.ToString("dddd", culture));
        var dayOffset = day.DateLocal.DayNumber - DateOnly.FromDateTime(DateTime.Now).DayNumber;
        // Offsets 0 and 1 use the supplied label. For other days, including past ones with a
        // negative offset, the weekday name is used.
        TitleLabel.Text = dayOffset is <= 1 and >= 0
            ? Capitalise(dateLabel.ToLower(culture))
            : relative;
        DetailLocationLabel.Text = locationLabel;
        // Stednavne skrevet med versaler vises med stort begyndelsesbogstav.
        PlaceLabel.Text = locationLabel.Length > 0 &&
                          locationLabel == locationLabel.ToUpperInvariant()
            ? System.Globalization.CultureInfo.CurrentCulture.TextInfo
                .ToTitleCase(locationLabel.ToLowerInvariant())
            : locationLabel;
        PlaceDayLabel.Text = relative + " " + dateTime.ToString("M", culture);
        SummaryLabel.Text = WeatherSummaryText.Day(day);
        HeaderRow.Background =
            WeatherColors.HeaderBackground(day.WeatherCode, Color.FromArgb(IsDark ? "#0D1024" : "#FFFFFF"));
        // Baggrunden bruges kun i den smalle udgave – på den brede side står
        // oversigten fladt.
        _summaryBackground = WeatherColors.CardBackground(day.WeatherCode, 1.5f);
        if (!_wide) SummaryCard.Background = _summaryBackground;
        DetailLabel.Text = day.SunriseLocal is { } riseTime && day.SunsetLocal is { } setTime
            ? Strings.Format("WeatherDay_SunAndRain",
                riseTime.ToString("HH\\:mm"), setTime.ToString("HH\\:mm"),
                day.PrecipitationSumMm.ToString("0.#"))
            : Strings.Format("WeatherDay_RainOnly",
                day.PrecipitationSumMm.ToString("0.#"));

        // Kun timer fra den aktuelle time og frem; er dagen forbi, vises den
        // sidste time.
        var fromHour = DateTime.Now.Date.AddHours(DateTime.Now.Hour);
        var shown = day.Hours.Where(h => h.TimeLocal >= fromHour).ToList();
        // For a day that is already over, only its last hour is shown. A day with no hours leaves
        // the list empty.
        if (shown.Count == 0)
            shown = day.Hours.TakeLast(1).ToList();
        _rows = shown.Select((hour, index) => WeatherHourRowItem.From(hour, index, fromHour))
            .ToList();
        // Resetting the flag lets the next OnAppearing bind the new rows.
        _rowsShown = false;
        _hours = shown;
        _chart.Hours = shown;
        _chart.Sunrise = day.SunriseLocal;
        _chart.Sunset = day.SunsetLocal;
        // Clears any earlier selection, so ApplyWidth or the wide-mode branch below starts again
        // from the first hour.
        _chart.SelectedIndex = -1;
        // På den brede side markeres den første time straks.
        if (_wide) Select(0);
    }

    // Rækkerne lægges ind først når siden vises, og først næste runde –
    // så vises modalen straks, mens timerækkerne bygges bagefter.
    public Stopwatch? OpenedClock { get; set; }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_rowsShown) return;
        _rowsShown = true;
        // Binding happens on a later turn so the page can appear before the rows are built. The
        // log call is queued behind the binding, so the elapsed time includes building the rows.
        Dispatcher.Dispatch(() =>
        {
            BindableLayout.SetItemsSource(HoursList, _rows);
            if (OpenedClock is { } clock)
                Dispatcher.Dispatch(() => DebugLog.Write("Vejr",
                    $"Dagens {_rows.Count} timer bygget efter {clock.ElapsedMilliseconds} ms"));
        });
    }

    private void OnHourTapped(object sender, TappedEventArgs e)
    {
        // The sender is the tapped row, and its BindingContext is the row item.
        if ((sender as BindableObject)?.BindingContext is not WeatherHourRowItem item) return;
        if (_wide)
        {
            // In the wide layout a tap selects that hour and updates the chart and the detail
            // column.
            Select(_rows.IndexOf(item));
            return;
        }
        // In the narrow layout a tap toggles the row: at most one row is open, and tapping the
        // open row closes it.
        var open = !item.IsSelected;
        foreach (var row in _rows)
            row.IsSelected = false;
        item.IsSelected = open;
    }

    /// <summary>
    /// Any theme other than Light counts as dark, including when there is no current application.
    /// </summary>
    private static bool IsDark =>
        Application.Current?.RequestedTheme != AppTheme.Light;

    private async void OnCloseClicked(object sender, TappedEventArgs e) =>
        await Navigation.PopModalAsync(false);

    protected override bool OnBackButtonPressed()
    {
        _ = Navigation.PopModalAsync(false);
        // Returning true stops the default back handling; the modal is popped without waiting for
        // the pop to finish.
        return true;
    }
}
