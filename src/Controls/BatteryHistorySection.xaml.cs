/*
 * Shows one battery's health card, an optional replacement suggestion and a history chart, all
 * fetched through IApiClient for the key passed to LoadAsync. LoadAsync stores the client and key,
 * then RefreshAsync reads history, health and suggestions one after another, picks the entries for
 * that key and applies them on the UI thread. The chips built in the constructor change the range
 * or series field and start a new refresh. Confirming a suggestion posts a replacement record and
 * then refreshes.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

/// <summary>
/// Battery block in BMS Details: the health card, below it the replacement suggestion with
/// its controls (only when there is one), and the voltage/charge/SoC history graph.
/// Used in the fullscreen speed-test view, so picker taps are marked through
/// FullscreenTapGuard or SpeedFullscreenView's catcher reads them as a tap outside.
/// </summary>
public partial class BatteryHistorySection : ContentView
{
    /// <summary>
    /// Stays null until LoadAsync runs, and so does _key; until then RefreshAsync and the confirm
    /// handler return without doing anything.
    /// </summary>
    private IApiClient? _api;
    private string? _key;
    private readonly BatteryHistoryChart _chart = new();
    /// <summary>
    /// Matches Ranges entry 1, which the constructor preselects. If one changes, the other must
    /// change with it.
    /// </summary>
    private int _rangeDays = 14;
    private BatteryChartSeries _series = BatteryChartSeries.Voltage;
    /// <summary>
    /// Kept from the last refresh so the confirm handler can read LikelyInstalledUtc.
    /// </summary>
    private BatteryReplacementSuggestion? _suggestion;

    public BatteryHistorySection()
    {
        InitializeComponent();
        ChartView.Drawable = _chart;

        // Index 1 only styles the "2 uger" chip as selected and does not call OnRangeSelected, so
        // _rangeDays must already hold 14.
        BuildPicker(
            RangePicker,
            Ranges.Select(r => r.Label),
            1,
            OnRangeSelected);

        // Index 0 is Voltage, which matches the default _series.
        BuildPicker(
            SeriesPicker,
            SeriesOptions.Select(s => s.Label),
            0,
            OnSeriesSelected);

        // Redraw on theme changes.
        if (Application.Current is { } app)
            app.RequestedThemeChanged += (_, _) => MainThread.BeginInvokeOnMainThread(ApplyTheme);
    }

    /// <summary>
    /// Chips tapped before this call update the fields, but nothing loads until both values are set
    /// here.
    /// </summary>
    public async Task LoadAsync(IApiClient api, string key)
    {
        _api = api;
        _key = key;
        await RefreshAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The three requests run one after another. ConfigureAwait(false) may resume off the UI
    /// thread, which is why all control updates go through BeginInvokeOnMainThread.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_api is null || _key is null)
            return;

        var to = DateTime.UtcNow;
        // For example, the 90-day range gives from = now minus 90 days, and since 90 > 14 the
        // daily endpoint is used.
        var from = to.AddDays(-_rangeDays);

        // Hourly buckets for the near range, daily for the long ones.
        var periodsTask = _rangeDays <= 14
            ? _api.GetBatteryHistoryHourlyAsync(_key, from, to)
            : _api.GetBatteryHistoryDailyAsync(_key, from, to);

        var periods = await periodsTask.ConfigureAwait(false);

        var healthTask = _api.GetBatteryHealthAsync();

        var healthAll = await healthTask.ConfigureAwait(false);
        // A null list or no matching key yields null, which hides the health card.
        var health = healthAll?.FirstOrDefault(h => h.Key == _key);

        var suggestionTask = _api.GetBatteryReplacementSuggestionsAsync();
        var suggestions = await suggestionTask.ConfigureAwait(false);
        _suggestion = suggestions?.FirstOrDefault(s => s.Key == _key);

        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyHealth(health);
            ApplySuggestion(_suggestion);

            // A null result becomes an empty list, so the chart draws with no data instead of
            // keeping the old periods.
            _chart.Periods = periods ?? new List<BatteryPeriodStats>();
            _chart.Series = _series;
            // Any theme other than Light counts as dark, Unspecified included.
            _chart.IsDark = Application.Current?.RequestedTheme != AppTheme.Light;
            ChartView.Invalidate();

            var count = periods?.Count ?? 0;
            // The label is chosen by range, not by data. For example, 48 periods with the 2-day
            // range give HoursOfData formatted with 48.
            ChartFooterLabel.Text = count == 0
                ? Strings.Get("BatteryHistory_NoData")
                : Strings.Format(
                    _rangeDays <= 14 ? "BatteryHistory_HoursOfData" : "BatteryHistory_DaysOfData",
                    count);
        });
    }

    private void ApplyTheme()
    {
        _chart.IsDark = Application.Current?.RequestedTheme != AppTheme.Light;
        ChartView.Invalidate();
    }

    // ── Health card ──────────────────────────────────────────────────────────

    private void ApplyHealth(BatteryHealth? health)
    {
        if (health is null)
        {
            HealthCard.IsVisible = false;
            return;
        }

        HealthCard.IsVisible = true;
        HealthExplanationLabel.Text = health.Explanation;

        // Format "0" rounds, so 87.6 shows as "88%". A missing percent shows a dash.
        HealthPercentLabel.Text = health.HealthPercent is { } pct
            ? $"{pct:0}%"
            : "–";
        HealthPercentLabel.TextColor = VerdictColor(health.Verdict);
        HealthVerdictLabel.Text = VerdictText(health.Verdict);

        // A null or unrecognised basis falls back to the insufficient-data text. With the nominal
        // basis and no capacity, null is passed to the format.
        HealthBasisLabel.Text = health.Basis switch
        {
            "ReportedByBms" => Strings.Get("BatteryHealth_BasisBms"),
            "MeasuredAgainstNominal" => Strings.Format(
                "BatteryHealth_BasisNominal",
                health.NominalCapacityAh is { } ah ? ah.ToString("0") : null),
            "TrendAgainstOwnStart" => Strings.Get("BatteryHealth_BasisTrend"),
            _ => Strings.Get("BatteryHealth_BasisInsufficient"),
        };
    }

    private void ApplySuggestion(BatteryReplacementSuggestion? suggestion)
    {
        // Visibility is set before the null check so that a card shown by an earlier refresh is
        // hidden.
        SuggestionCard.IsVisible = suggestion is not null;
        if (suggestion is null)
            return;

        // A blank line separates each reason.
        SuggestionReasonsLabel.Text = string.Join("\n\n", suggestion.Reasons);
    }

    /// <summary>
    /// Any unmatched verdict, null included, gets the same grey used for unselected chips.
    /// </summary>
    private static Color VerdictColor(string? verdict) => verdict switch
    {
        "Good" => Color.FromArgb("#6BC97A"),
        "Fair" => Color.FromArgb("#C8A96E"),
        "Worn" => Color.FromArgb("#D4874A"),
        "Failing" => Color.FromArgb("#D4374A"),
        _ => Color.FromArgb("#8A9AB8"),
    };

    private static string VerdictText(string? verdict) => verdict switch
    {
        "Good" => "SUND",
        "Fair" => "OK",
        "Worn" => "SLIDT",
        "Failing" => "UDTJENT",
        _ => "VED IKKE",
    };

    // ── Range / series pickers ───────────────────────────────────────────────

    private static readonly (string Label, int Days)[] Ranges =
    {
        ("48 timer", 2),
        ("2 uger", 14),
        (Strings.Get("Range_3Months"), 90),
        (Strings.Get("Range_1Year"), 365),
    };

    /// <summary>
    /// Chip indices follow array order, so the handlers index this array directly.
    /// </summary>
    private static readonly (string Label, BatteryChartSeries Series)[] SeriesOptions =
    {
        ("Volt", BatteryChartSeries.Voltage),
        ("Ah", BatteryChartSeries.Energy),
        ("SoC", BatteryChartSeries.StateOfCharge),
    };

    /// <summary>
    /// The host is cleared first so a rebuild does not add duplicate chips.
    /// </summary>
    private void BuildPicker(
        Layout host,
        IEnumerable<string> labels,
        int selectedIndex,
        Action<int> onSelected)
    {
        host.Children.Clear();
        var index = 0;
        foreach (var text in labels)
        {
            // A per-iteration copy, so each tap closure keeps its own index rather than the final
            // counter value.
            var captured = index;
            var chip = new Border
            {
                Padding = new Thickness(10, 4),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                StrokeThickness = 1,
                Content = new Label { Text = text, FontSize = 11, FontFamily = "Outfit" },
            };
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) =>
            {
                //  Stop SpeedFullscreenView's catcher reading this as a tap outside it.
                FullscreenTapGuard.Mark();
                // The guard is marked before the handler, so the tap is already flagged when the
                // selection work starts.
                onSelected(captured);
                // The handler's refresh is not awaited, so the restyle happens at once.
                StylePicker(host, captured);
            };
            chip.GestureRecognizers.Add(tap);
            host.Children.Add(chip);
            index++;
        }

        // Styles the initial selection without invoking onSelected.
        StylePicker(host, selectedIndex);
    }

    private static void StylePicker(Layout host, int selectedIndex)
    {
        var gold = Color.FromArgb("#C8A96E");
        var muted = Color.FromArgb("#8A9AB8");

        for (var i = 0; i < host.Children.Count; i++)
        {
            // Non-Border children are skipped but still advance i, so the indices stay aligned
            // with the Children positions used by BuildPicker.
            if (host.Children[i] is not Border chip)
                continue;

            var selected = i == selectedIndex;
            // Unselected chips get the muted colour at 35% alpha for the stroke and full muted for
            // the text.
            chip.Stroke = selected ? gold : muted.WithAlpha(0.35f);
            if (chip.Content is Label lbl)
                lbl.TextColor = selected ? gold : muted;
        }
    }

    private void OnRangeSelected(int index)
    {
        _rangeDays = Ranges[index].Days;
        // Started without awaiting, so the tap handler returns immediately.
        _ = RefreshAsync();
    }

    private void OnSeriesSelected(int index)
    {
        _series = SeriesOptions[index].Series;
        // Only the Voltage title comes from Strings. The other two titles are fixed text.
        ChartTitleLabel.Text = _series switch
        {
            BatteryChartSeries.Voltage => Strings.Get("BatteryChart_Voltage"),
            BatteryChartSeries.Energy => "LADET OG AFLADET",
            _ => "LADETILSTAND",
        };
        // Changing the series also refetches all data, even though only _series changed.
        _ = RefreshAsync();
    }

    // ── Suggestion actions ───────────────────────────────────────────────────

    private async void OnConfirmReplacementTapped(object? sender, EventArgs e)
    {
        if (_api is null || _key is null || _suggestion is null)
            return;

        // Records the change at the suggestion's likely install date.
        await _api
            .MarkBatteryReplacedAsync(new MarkBatteryReplacedRequest
            {
                Key = _key,
                InstalledUtc = _suggestion.LikelyInstalledUtc,
                FromSuggestion = true,
            })
            .ConfigureAwait(false);

        // The refresh re-reads suggestions and updates the card from the new result.
        await RefreshAsync().ConfigureAwait(false);
    }

    private void OnDismissSuggestionTapped(object? sender, EventArgs e)
    {
        // This only hides the card. _suggestion is kept, and the next refresh shows the card again
        // if the suggestion is still returned.
        SuggestionCard.IsVisible = false;
    }
}
