/*
 * Shows live shore-power readings from a shared live-data store on a card that picks a small,
 * medium or large layout from its allocated size. Refresh reads the store's shore-power snapshot,
 * fills the labels of the visible layout, redraws the load bars only when their fraction changes,
 * and builds a compact reading for other views. While the card is loaded, a one-second timer keeps
 * the freshness dot current. Tapping the breaker badge opens dialogs to pick a breaker size or a
 * meter channel, saves the choice through the API client and applies the returned settings to the
 * store.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Shore-power instrument card: current, voltage, drawn power and the
/// breaker limit the shore supply is held to. Switches between small,
/// medium and large layouts on its allocated size.
/// </summary>
public partial class ShorePowerInstrumentCard : ContentView, IInstrumentCard
{
    // Breaker sizes offered when the breaker badge is tapped.
    private static readonly double[] BreakerChoices = [6, 10, 13, 16, 25, 32];

    private readonly IApiClient _api;
    private readonly LiveDataStore _store;
    private readonly IDispatcherTimer _ageTimer;
    /// <summary>
    /// Last-seen time handed by reference to the freshness-dot helper, so it persists between timer
    /// ticks.
    /// </summary>
    private DateTime? _lastSeen;
    private const double MediumMinHeight = 160;
    private const double LargeMinSize = 240;
    private enum Mode { Small, Medium, Large }
    private Mode _mode;
    private readonly LoadBarDrawable _bar = new();
    private readonly LoadBarDrawable _barMed = new() { ShowPercent = false };
    /// <summary>
    /// Sentinel so that the first gauge update with any non-negative limit builds the scale and
    /// zones.
    /// </summary>
    private double _gaugeLimit = -1;

    public ShorePowerInstrumentCard(IApiClient api, LiveDataStore store)
    {
        _api = api;
        _store = store;
        InitializeComponent();
        LoadBar.Drawable = _bar;

        _ageTimer = Dispatcher.CreateTimer();
        _ageTimer.Interval = TimeSpan.FromSeconds(1);
        _ageTimer.Tick += (_, _) => ShowAge();
        Loaded += (_, _) => { ShowAge(); _ageTimer.Start(); };
        Unloaded += (_, _) => _ageTimer.Stop();
    }

    private void ShowAge()
    {
        var s = _store.ShorePower;
        // The dot is hidden in the small layout and whenever there is no shore-power data.
        LiveDot.IsVisible = _mode != Mode.Small && s is not null;
        if (s is not null && LiveDot.IsVisible)
        {
            ShorePowerAge.ShowDot(LiveDot, s, ref _lastSeen,
                Application.Current?.RequestedTheme == AppTheme.Dark);
        }
    }

    public CompactReading? Compact { get; private set; }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Large needs both sides at least 240; otherwise height alone decides, e.g. 300×200 gives
        // Medium and 100×300 also gives Medium because width fails the large test.
        var mode = width >= LargeMinSize && height >= LargeMinSize ? Mode.Large
            : height >= MediumMinHeight ? Mode.Medium
            : Mode.Small;
        // _mode starts at Small, the enum default, so a first allocation that is still small
        // returns here without touching visibility or refreshing.
        if (mode == _mode) return;
        _mode = mode;
        SmallLayout.IsVisible = mode == Mode.Small;
        MediumLayout.IsVisible = mode == Mode.Medium;
        LargeLayout.IsVisible = mode == Mode.Large;
        ShowAge();
        Refresh(_store);
    }

    private static string Watts(double w, System.Globalization.CultureInfo c)
        => w >= 1000 ? $"{(w / 1000).ToString("0.00", c)} kW" : $"{w.ToString("0", c)} W";

    public event EventHandler? FullscreenRequested;
    private void OnReadingTapped(object? sender, TappedEventArgs e)
        => FullscreenRequested?.Invoke(this, EventArgs.Empty);

    public void Refresh(LiveDataStore store)
    {
        var sp = store.ShorePower;
        ShowAge();
        var c = System.Globalization.CultureInfo.CurrentCulture;
        AmpsLabel.Text = sp?.CurrentA is { } amps ? amps.ToString("0.0", c) : "--";

        var chips = new List<string>();
        if (sp?.VoltageV is { } v) chips.Add($"{v.ToString("0", c)} V");
        if (sp?.PowerW is { } pw) chips.Add($"{pw.ToString("0", c)} W");
        DetailLabel.Text = string.Join("  ·  ", chips);

        SourceBadge.Text = (sp?.Source ?? "").ToUpperInvariant();
        // A missing limit falls back to 16 A; when the limit source is "default" the badge reads
        // "16 A?" to mark it as assumed.
        var limit = sp?.LimitA ?? 16;
        BreakerLabel.Text = sp?.LimitSource == "default"
            ? $"{limit.ToString("0", c)} A?" : $"{limit.ToString("0", c)} A";

        // Load fraction is current over limit, e.g. 8 A on a 16 A breaker gives 0.5; it stays null
        // without a current reading or with a non-positive limit.
        var fraction = sp?.CurrentA is { } a && limit > 0 ? a / limit : (double?)null;
        // Invalidating only on change avoids a redraw on every refresh.
        if (fraction != _bar.Fraction)
        {
            _bar.Fraction = fraction;
            LoadBar.Invalidate();
        }

        var volts = sp?.VoltageV is { } vv ? $"{vv.ToString("0", c)} V" : "--";
        var watts = sp?.PowerW is { } wv ? Watts(wv, c) : "--";
        var hz = sp?.FrequencyHz is { } f ? $"{f.ToString("0.0", c)} Hz" : "--";
        if (_mode == Mode.Medium)
        {
            // The medium bar's drawable is attached on first use in medium mode.
            if (LoadBarMed.Drawable is null) LoadBarMed.Drawable = _barMed;
            AmpsMed.Text = $"{AmpsLabel.Text} A";
            // Strips " A" from the badge text, so an assumed limit shows as "16?"; a fraction of
            // 0.5 appends "50 %".
            AmpsOfMed.Text = Strings.Format("ShorePowerFs_OfLimit", BreakerLabel.Text.Replace(" A", ""))
                + (fraction is { } fv ? $" · {Math.Round(fv * 100):0} %" : "");
            if (_barMed.Fraction != fraction)
            {
                _barMed.Fraction = fraction;
                LoadBarMed.Invalidate();
            }
            VoltsMed.Text = volts;
            WattsMed.Text = watts;
            HzMed.Text = hz;
        }
        else if (_mode == Mode.Large)
        {
            // Only the layout that is visible gets its detailed labels updated; the small layout
            // relies on the shared labels set above.
            UpdateGauge(sp, limit);
            VoltsBig.Text = volts;
            WattsBig.Text = watts;
            HzBig.Text = hz;
            BreakerBig.Text = BreakerLabel.Text;
        }

        var parts = new[]
        {
            sp?.PowerW is { } w ? Watts(w, c) : null,
            sp?.CurrentA is { } a2 ? $"{a2.ToString("0.0", c)} A" : null
        };
        // The secondary line joins power and current when present and becomes null when both are
        // missing.
        Compact = new CompactReading(
            Strings.Get("ShorePowerInstrumentCard_LANDSTROeM"),
            sp?.VoltageV is { } vtxt ? $"{vtxt.ToString("0", c)}" : "--",
            "V",
            string.Join(" · ", parts.Where(s => s is not null)) is { Length: > 0 } line ? line : null);
    }

    // The large layout's gauge runs from 0 to the breaker limit; its scale and
    // bands are only rebuilt when the limit changes.
    private void UpdateGauge(ShorePowerInfo? sp, double limit)
    {
        if (limit != _gaugeLimit)
        {
            _gaugeLimit = limit;
            Gauge.MaxValue = limit;
            // A limit of 32 gives major steps of 10 and minor steps of 5; 16 gives 5 and 1.
            Gauge.MajorStep = limit > 20 ? 10 : 5;
            Gauge.MinorStep = limit > 20 ? 5 : 1;
            // Warning covers 70–90 % of the limit and alarm runs from 90 % to ten times the limit;
            // for 16 A that is 11.2–14.4 and 14.4–160.
            Gauge.Zones = [new GaugeZone(limit * 0.7, limit * 0.9, InstrumentZones.Warn), new GaugeZone(limit * 0.9, limit * 10, InstrumentZones.Alarm)];
        }
        Gauge.HasValue = sp?.CurrentA is not null;
        Gauge.Value = sp?.CurrentA ?? 0;
    }

    private async void OnBreakerTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // Dialogs are shown on the first window's page; without one the tap does nothing.
            var page = Application.Current?.Windows.Count > 0
                ? Application.Current.Windows[0].Page : null;
            if (page is null) return;
            var current = _store.ShorePower?.Settings ?? new ShorePowerSettings();
            var channels = _store.ShorePower?.ShellyChannels ?? [];
            var options = BreakerChoices
                .Select(b => $"{b.ToString("0", System.Globalization.CultureInfo.CurrentCulture)} A").ToList();
            // The meter choice is only offered when there is more than one channel.
            var chooseMeter = Strings.Get("ShorePowerInstrumentCard_VaelgMaaler");
            if (channels.Count > 1) options.Add(chooseMeter);
            var choice = await page.DisplayActionSheetAsync(
                Strings.Get("ShorePowerInstrumentCard_SikringTitel"), Strings.Get("Common_Cancel"), null,
                options.ToArray());
            // The action sheet returns the cancel label or null when dismissed, so both end
            // without saving.
            if (choice is null || choice == Strings.Get("Common_Cancel")) return;

            ShorePowerSettings next;
            if (choice == chooseMeter)
            {
                var auto = Strings.Get("ShorePowerInstrumentCard_Automatisk");
                // One labelled entry per channel; duplicate labels get a
                // running number so they can be told apart.
                var labels = channels
                    .GroupBy(c => c.Label)
                    .SelectMany(g => g.Count() == 1
                        ? g.Select(c => (c.Label, c.Key))
                        : g.Select((c, i) => (Label: $"{c.Label} #{i + 1}", c.Key)))
                    .ToList();
                var meter = await page.DisplayActionSheetAsync(
                    Strings.Get("ShorePowerInstrumentCard_Maaler"), Strings.Get("Common_Cancel"), null,
                    labels.Select(l => l.Label).Append(auto).ToArray());
                if (meter is null || meter == Strings.Get("Common_Cancel")) return;
                next = new ShorePowerSettings
                {
                    BreakerAmps = current.BreakerAmps,
                    ShellySource = meter == auto ? null : labels.First(l => l.Label == meter).Key,
                };
            }
            else
            {
                // The first six options follow BreakerChoices in order, so the option index maps
                // directly to the breaker size; the current channel selection is kept.
                var index = options.IndexOf(choice);
                next = new ShorePowerSettings
                {
                    BreakerAmps = BreakerChoices[index],
                    ShellySource = current.ShellySource,
                };
            }
            var saved = await _api.SetShorePowerSettingsAsync(next);
            // A null result means the save did not succeed; the store keeps its old settings and
            // an alert is shown.
            if (saved is null)
            {
                await page.DisplayAlertAsync(
                    Strings.Get("ShorePowerInstrumentCard_LANDSTROeM"), Strings.Get("ShorePowerInstrumentCard_KunneIkkeGemme"), Strings.Get("Common_Ok"));
                return;
            }
            _store.ApplyShorePowerSettings(saved);
        }
        catch (Exception)
        {
        }
    }
}
