/*
 * A fullscreen shore-power view: the live reading as text and a load bar, a history chart with six
 * statistic cards, and daily usage bars. Refresh(store) is the entry point. It rewrites the live
 * labels from store.ShorePower on every call, and at most once a minute it starts FetchAsync,
 * which loads history for _hours plus 30 days of usage and then redraws chart, stats and usage on
 * the main thread. Chip taps change _series or _hours. Every card and caption is registered in
 * lists so ApplyTheme can recolour them. AttachApi must be called before fetching or changing the
 * breaker does anything.
 */
using System.Linq;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Shapes = Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Controls;

/// <summary>"Strøm fra land"-visningen: prosent av sikringen som stor bar, sist målt spenning/effekt/frekvens, et kurvediagram over amper, watt eller volt og et effektstatistikk-kort.
/// Den er også et <see cref="IInstrumentCard"/>.</summary>
public sealed class ShorePowerFullscreenView : ContentView, IInstrumentCard
{
	/// <summary>Sikringsstørrelsene en landstrømmåler kan settes til.</summary>
	static readonly double[] BreakerChoices = [6, 10, 13, 16, 25, 32];

	/// <summary>
	/// Stays null until AttachApi runs, and while it is null FetchAsync and ChooseBreakerAsync
	/// return at once.
	/// </summary>
	private IApiClient? _api;
	/// <summary>
	/// Remembered from the last Refresh so the range chips and the breaker choice can refresh the
	/// view on their own.
	/// </summary>
	private LiveDataStore? _store;
	/// <summary>
	/// MinValue makes the next Refresh fetch immediately; code sets it back to MinValue whenever
	/// new data must be fetched at once.
	/// </summary>
	private DateTime _lastFetchUtc = DateTime.MinValue;
	/// <summary>
	/// Stops a second FetchAsync from starting while one is still awaiting the server.
	/// </summary>
	private bool _fetching;
	/// <summary>
	/// Hours of history to request: 24 or 168. Any value above 24 selects the 7-day chart title and
	/// chip.
	/// </summary>
	private int _hours = 24;
	/// <summary>Hvilken rekke diagrammet og statistikken følger: "a" = strøm, "w" = effekt, "v" = spenning.</summary>
	private string _series = "a";

	// Hva serveren melder om landstrømmen akkurat nå: hvor mye av sikringen som er tatt, med spenning, effekt og frekvens.
	private readonly Label _amps = new() { FontFamily = "DMMonoLight", FontSize = 64 };
	/// <summary>
	/// Placed at the bottom with a bottom margin so the "of N A" text sits near the baseline of the
	/// big amp number.
	/// </summary>
	private readonly Label _ampsOf = new() { FontFamily = "Outfit", FontSize = 15, VerticalOptions = LayoutOptions.End, Margin = new(0, 0, 0, 12) };
	private readonly LoadBarDrawable _barDrawable = new();
	private readonly GraphicsView _bar = new() { HeightRequest = 44 };
	private readonly Label _volts = Value();
	private readonly Label _watts = Value();
	private readonly Label _hz = Value();
	/// <summary>Kilden serveren oppgir for målingen.</summary>
	private readonly Label _source = new() { FontFamily = "Outfit", FontSize = 12 };
	/// <summary>Sikringsstørrelsen serveren bruker som 100 %, og der man endrer den.</summary>
	private readonly Button _breaker = new() { HeightRequest = 38, Padding = new(14, 0), CornerRadius = 8 };
	/// <summary>En liten prikk som viser hvor lenge det er siden landstrømmåleren svarte.</summary>
	private readonly Shapes.Ellipse _dot = new() { WidthRequest = 9, HeightRequest = 9, VerticalOptions = LayoutOptions.Center, Opacity = 0.25 };
	/// <summary>
	/// Passed by ref to ShorePowerAge.ShowDot, so the value it keeps survives from one timer tick
	/// to the next.
	/// </summary>
	private DateTime? _lastSeen;
	private readonly IDispatcherTimer _ageTimer;

	// Kurven over det som er målt, med tidsrom-knapper og effektstatistikk.
	private readonly ShoreChartDrawable _chartDrawable = new();
	/// <summary>
	/// Draws _chartDrawable, whose History and Series are set by FetchAsync and UpdateChart.
	/// </summary>
	private readonly GraphicsView _chart = new() { HeightRequest = 240 };
	private readonly HorizontalStackLayout _seriesButtons = new() { Spacing = 8 };
	private readonly HorizontalStackLayout _rangeButtons = new() { Spacing = 8 };
	private readonly Label _chartTitle = new() { FontFamily = "Outfit", FontSize = 13 };
	/// <summary>
	/// Three star columns and two auto rows are added in the constructor, one cell for each of the
	/// six statistics.
	/// </summary>
	private readonly Grid _stats = new() { ColumnSpacing = 12, RowSpacing = 12 };

	// Et stolpediagram med hvor mye man har tappet per dag.
	private readonly UsageBarsDrawable _usageDrawable = new();
	private readonly GraphicsView _usage = new() { HeightRequest = 150 };
	private readonly Label _usageTitle = new() { FontFamily = "Outfit", FontSize = 13 };

	/// <summary>
	/// Visible only when the last history fetch returned null.
	/// </summary>
	private readonly Label _status = new() { FontFamily = "Outfit", FontSize = 12, IsVisible = false };

	/// <summary>Rammen rundt hvert kort, og etiketten øverst: visningen husker disse og oppdaterer dem når temaet bytter.</summary>
	private readonly List<Border> _cards = [];
	private readonly List<Label> _captions = [];
	/// <summary>Kortene og etikettene i statistikk-raden er laget på nytt hver gang statistikken vises: derfor husker visningen dem, og temaet må kunne oppdatere dem òg.</summary>
	private readonly List<Border> _statCards = [];
	private readonly List<Label> _statCaptions = [];
	/// <summary>
	/// The theme the chart and stats were last drawn for. It starts as null, so the first
	/// ApplyTheme always redraws.
	/// </summary>
	private bool? _tegnetMoerk;
	/// <summary>
	/// Becomes true after the first ShowStats, so ApplyTheme rebuilds the stat cards only once they
	/// exist.
	/// </summary>
	private bool _statsShown;

	public ShorePowerFullscreenView()
	{
		// The bar starts with no fraction; Refresh sets one only when a current reading exists.
		_barDrawable.Fraction = null;
		_bar.Drawable = _barDrawable;
		_chart.Drawable = _chartDrawable;
		_usage.Drawable = _usageDrawable;
		_breaker.Clicked += async (_, _) => await ChooseBreakerAsync();

		// sekunddelene «sist svart for 12 s siden» kommer ikke av at dataene endret seg, så noe må snu dem underveis
		_ageTimer = Dispatcher.CreateTimer();
		// Ticks every second, but only between Loaded and Unloaded, so a hidden view does not keep
		// updating the age dot.
		_ageTimer.Interval = TimeSpan.FromSeconds(1);
		_ageTimer.Tick += (_, _) => ShowAge();
		Loaded += (_, _) => { ShowAge(); _ageTimer.Start(); };
		Unloaded += (_, _) => _ageTimer.Stop();
		// Theme-change events are moved onto the main thread before ApplyTheme touches any
		// controls.
		if (Application.Current is not null)
			Application.Current.RequestedThemeChanged += (_, _) => MainThread.BeginInvokeOnMainThread(ApplyTheme);

		(string key, string label)[] series =
		[
			("a", "ShorePowerFs_SeriesAmps"),
			("w", "ShorePowerFs_SeriesWatts"),
			("v", "ShorePowerFs_SeriesVolts"),
		];
		// Chips are added in the order "a", "w", "v". UpdateChart looks up the selected chip by
		// this same order, so the two lists must stay in step.
		foreach (var (key, label) in series)
			_seriesButtons.Add(Chip(Strings.Get(label), () =>
			{
				// A series change only redraws from the history already loaded; no fetch is made.
				_series = key;
				UpdateChart();
			}));
		(int hours, string label)[] ranges =
		[
			(24, "ShorePowerFs_Range24h"),
			(24 * 7, "ShorePowerFs_Range7d"),
		];
		// A range tap forces a fetch for the new hours. Without a store yet, the new range is used
		// on the first Refresh instead.
		foreach (var (h, label) in ranges)
			_rangeButtons.Add(Chip(Strings.Get(label), () =>
			{
				_hours = h;
				_lastFetchUtc = DateTime.MinValue; // hent det nye tidsrommet med én gang
				if (_store is not null) Refresh(_store);
			}));

		// ShowStats places cell i at column i % 3, row i / 3.
		for (int i = 0; i < 3; i++) _stats.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		for (int i = 0; i < 2; i++) _stats.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

		// Live values sit on the left in the star column; the age dot, source and breaker button
		// sit on the right.
		var head = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 16 };
		head.Add(new VerticalStackLayout
		{
			Spacing = 6,
			Children =
			{
				Caption("ShorePowerInstrumentCard_LANDSTROeM"),
				new HorizontalStackLayout { Spacing = 8, Children = { _amps, _ampsOf } },
				_bar,
				new HorizontalStackLayout { Spacing = 20, Children = { Pair("ShorePowerFs_Voltage", _volts), Pair("ShorePowerFs_Power", _watts), Pair("ShorePowerFs_Frequency", _hz) } },
			},
		}, 0, 0);
		head.Add(new VerticalStackLayout
		{
			Spacing = 8,
			VerticalOptions = LayoutOptions.Start,
			Children = { new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.End, Children = { _dot, _source } }, _breaker },
		}, 1, 0);

		Content = new ScrollView
		{
			Content = new VerticalStackLayout
			{
				Padding = new Thickness(20, 16),
				Spacing = 14,
				MaximumWidthRequest = 1100,
				Children =
				{
					Card(head),
					Card(new VerticalStackLayout
					{
						Spacing = 10,
						Children =
						{
							new Grid
							{
								ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
								Children = { _chartTitle, Col(_rangeButtons, 1) },
							},
							_seriesButtons,
							_chart,
						},
					}),
					_stats,
					Card(new VerticalStackLayout { Spacing = 10, Children = { _usageTitle, _usage } }),
					_status,
				},
			},
		};
	}

	/// <summary>
	/// Sets the Grid column as an attached property and returns the same view, so it can be used
	/// inside a collection initializer.
	/// </summary>
	private static View Col(View v, int col)
	{
		Grid.SetColumn(v, col);
		return v;
	}

	/// <summary>Prikken og hvor lenge det er siden landstrømmåleren svarte.</summary>
	private void ShowAge()
	{
		// Without a shore-power reading the dot is hidden; otherwise ShorePowerAge decides how it
		// looks from the reading and _lastSeen.
		var sp = _store?.ShorePower;
		if (sp is null)
		{
			_dot.IsVisible = false;
			return;
		}
		_dot.IsVisible = true;
		var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
		ShorePowerAge.ShowDot(_dot, sp, ref _lastSeen, dark);
	}

	/// <summary>
	/// Only stores the client. The first fetch waits for the next Refresh.
	/// </summary>
	public void AttachApi(IApiClient api) => _api = api;

	public CompactReading? Compact => null;

	/// <summary>
	/// Example: CurrentA 12.3 with LimitA 16 gives "12.3", "of 16" and a bar fraction of 0.76875.
	/// With no reading the limit falls back to 16 and the values show "--". A "?" is added when the
	/// server reports the limit as "default".
	/// </summary>
	public void Refresh(LiveDataStore store)
	{
		_store = store;
		ApplyTheme();
		var sp = store.ShorePower;
		var inv = System.Globalization.CultureInfo.CurrentCulture;
		var limitA = sp?.LimitA ?? 16;
		_amps.Text = sp?.CurrentA is { } a ? a.ToString("0.0", inv) : "--";
		_ampsOf.Text = Strings.Format("ShorePowerFs_OfLimit", limitA.ToString("0", inv)) + (sp?.LimitSource == "default" ? "?" : "");
		var fraction = sp?.CurrentA is { } cur && limitA > 0 ? cur / limitA : (double?)null;
		// The bar is invalidated only when the fraction actually changes, not on every reading.
		if (_barDrawable.Fraction != fraction)
		{
			_barDrawable.Fraction = fraction;
			_bar.Invalidate();
		}
		_volts.Text = sp?.VoltageV is { } v ? $"{v:0} V" : "--";
		// Example: 1500 W shows as "1.50 kW" and 950 W as "950 W".
		_watts.Text = sp?.PowerW is { } w ? (w >= 1000 ? $"{w / 1000:0.00} kW" : $"{w:0} W") : "--";
		_hz.Text = sp?.FrequencyHz is { } hz ? $"{hz:0.0} Hz" : "--";
		_source.Text = sp?.Source?.ToUpperInvariant() ?? "";
		ShowAge();
		_breaker.Text = Strings.Format("ShorePowerFs_Breaker", limitA.ToString("0", inv));
		// Refresh may be called often, but history is fetched at most once a minute unless
		// _lastFetchUtc has been reset.
		if (DateTime.UtcNow - _lastFetchUtc > TimeSpan.FromMinutes(1)) _ = FetchAsync();
	}

	/// <summary>
	/// The fetch time is stored before the awaits, so a failed call still waits a minute before the
	/// next try, and finally always clears _fetching.
	/// </summary>
	private async Task FetchAsync()
	{
		if (_api is null || _fetching) return;
		_fetching = true;
		_lastFetchUtc = DateTime.UtcNow;
		try
		{
			// History and usage are requested one after the other; usage does not depend on
			// _hours.
			var history = await _api.GetShorePowerHistoryAsync(_hours);
			var usage = await _api.GetShorePowerUsageAsync(30); // hva hver dag har forbrukt, alltid 30 dager
			// The results are applied on the main thread because the awaits may resume elsewhere.
			MainThread.BeginInvokeOnMainThread(() =>
			{
				_status.IsVisible = history is null;
				_status.Text = history is null ? Strings.Get("ShorePowerFs_NoHistory") : "";
				_chartDrawable.History = history;
				UpdateChart();
				ShowStats(history);
				_usageDrawable.Usage = usage;
				_usageTitle.Text = usage is null
					? Strings.Get("ShorePowerFs_UsageTitle")
					: Strings.Format("ShorePowerFs_UsageTitleTotal", usage.TotalKWh.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture));
				_usage.Invalidate();
			});
		}
		finally
		{
			_fetching = false;
		}
	}

	/// <summary>
	/// Only pushes the current series and range into the drawable, the title and the chip
	/// highlights, then asks the chart to redraw.
	/// </summary>
	private void UpdateChart()
	{
		_chartDrawable.Series = _series;
		_chartTitle.Text = Strings.Get(_hours <= 24 ? "ShorePowerFs_Chart24h" : "ShorePowerFs_Chart7d");
		// An unknown series key gives index -1, and then no series chip is highlighted.
		MarkChips(_seriesButtons, new[] { "a", "w", "v" }.ToList().IndexOf(_series));
		MarkChips(_rangeButtons, _hours > 24 ? 1 : 0);
		_chart.Invalidate();
	}

	/// <summary>
	/// Rebuilds all six cards from scratch. The old cards are first removed from the theme lists,
	/// or those lists would grow with every fetch.
	/// </summary>
	private void ShowStats(ShorePowerHistory? h)
	{
		var inv = System.Globalization.CultureInfo.CurrentCulture;
		string Or(double? v, string fmt, string unit) => v is { } d ? d.ToString(fmt, inv) + " " + unit : "--";
		_stats.Children.Clear();
		// De gamle statistikk-kortene skal ikke lenger få temafarger.
		foreach (var c in _statCards) _cards.Remove(c);
		foreach (var c in _statCaptions) _captions.Remove(c);
		_statCards.Clear();
		_statCaptions.Clear();
		_statsShown = true;
		// Each cell holds a caption key, a value text and an optional note. The peak note shows
		// the time for a 24-hour range and the weekday plus time for 7 days. The near-limit note
		// appears only when MinutesOverLimit is above zero. The voltage range needs both the
		// minimum and the maximum.
		var cells = new[]
		{
			("ShorePowerFs_StatEnergy", Or(h?.EnergyKWh, "0.00", "kWh"), (string?)null),
			("ShorePowerFs_StatPeak", Or(h?.PeakA, "0.0", "A"), h?.PeakUtc is { } t ? t.ToLocalTime().ToString(_hours <= 24 ? "HH:mm" : "ddd HH:mm", inv) : null),
			("ShorePowerFs_StatAverage", Or(h?.AverageW, "0", "W"), (string?)null),
			("ShorePowerFs_StatNearLimit", h is null ? "--" : Minutes(h.MinutesOver80), h is { MinutesOverLimit: > 0 } ? Strings.Format("ShorePowerFs_StatOverLimit", Minutes(h.MinutesOverLimit)) : null),
			("ShorePowerFs_StatVoltage", h?.MinVoltageV is { } lo && h.MaxVoltageV is { } hi ? $"{lo:0}–{hi:0} V" : "--", (string?)null),
			("ShorePowerFs_StatOutages", h is null ? "--" : h.Outages.ToString(inv), (string?)null),
		};
		for (int i = 0; i < cells.Length; i++)
		{
			var (key, value, note) = cells[i];
			var cap = Caption(key);
			_statCaptions.Add(cap);
			var body = new VerticalStackLayout
			{
				Spacing = 2,
				Children = { cap, new Label { Text = value, FontFamily = "DMMonoLight", FontSize = 24, TextColor = TextColor } },
			};
			if (note is not null) body.Add(new Label { Text = note, FontFamily = "Outfit", FontSize = 12, TextColor = MutedColor });
			var card = Card(body);
			_statCards.Add(card);
			// Example: cell 4, the voltage range, lands in column 1, row 1.
			_stats.Add(card, i % 3, i / 3);
		}
	}

	/// <summary>
	/// Example: 45 gives "45 min" and 135 gives "2 t 15 min".
	/// </summary>
	private static string Minutes(int m) => m < 60 ? $"{m} min" : $"{m / 60} t {m % 60} min";

	/// <summary>Velger sikringsstørrelsen serveren regner 100 % ut fra.</summary>
	private async Task ChooseBreakerAsync()
	{
		// Needs both the API and a store. The picker is shown on the page of the first window.
		if (_api is null || _store is null) return;
		if (Application.Current?.Windows.FirstOrDefault()?.Page is not { } page) return;
		var choices = BreakerChoices.Select(b => $"{b:0} A").ToArray();
		var picked = await page.DisplayActionSheetAsync(Strings.Get("ShorePowerInstrumentCard_SikringTitel"), Strings.Get("Common_Cancel"), null, choices);
		// Cancel or dismissing the sheet returns text that is not in choices, so the index is -1
		// and nothing is saved. Because choices is built in BreakerChoices order, the index maps
		// straight back to an amp value.
		int index = Array.IndexOf(choices, picked);
		if (index < 0) return;
		// The other settings are copied from the current ones so that saving only changes
		// BreakerAmps.
		var current = _store.ShorePower?.Settings ?? new ShorePowerSettings();
		var saved = await _api.SetShorePowerSettingsAsync(new ShorePowerSettings
		{
			BreakerAmps = BreakerChoices[index],
			ShellySource = current.ShellySource,
			RelayInitialState = current.RelayInitialState,
		});
		// If saving returns null, the store and the view stay as they were.
		if (saved is not null)
		{
			_store.ApplyShorePowerSettings(saved);
			// ellers venter prosenten til neste henting
			_lastFetchUtc = DateTime.MinValue;
			Refresh(_store);
		}
	}

	/// <summary>
	/// The theme is read again on every access, so each colour property below follows the current
	/// theme.
	/// </summary>
	private static bool Dark => Application.Current?.RequestedTheme == AppTheme.Dark;
	private static Color TextColor => Dark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#1A2433");
	private static Color MutedColor => Dark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6A80");
	private static Color CardColor => Dark ? Color.FromArgb("#111A33") : Color.FromArgb("#FFFFFF");
	private static Color StrokeColor => Dark ? Color.FromArgb("#1E2A4A") : Color.FromArgb("#D8E0EC");
	private static Color Accent => Dark ? Color.FromArgb("#7EB8D4") : Color.FromArgb("#2E7EA8");

	/// <summary>
	/// Called from every Refresh. The cheap colour updates run each time, but the chart, stats,
	/// usage and bar are redrawn only when dark or light actually flips.
	/// </summary>
	private void ApplyTheme()
	{
		_amps.TextColor = Accent;
		_ampsOf.TextColor = _source.TextColor = MutedColor;
		_chartTitle.TextColor = _usageTitle.TextColor = TextColor;
		_status.TextColor = MutedColor;
		foreach (var v in new[] { _volts, _watts, _hz }) v.TextColor = TextColor;
		foreach (var c in _captions) c.TextColor = MutedColor;
		foreach (var c in _cards) { c.BackgroundColor = CardColor; c.Stroke = StrokeColor; }
		_breaker.BackgroundColor = Dark ? Color.FromArgb("#16203D") : Color.FromArgb("#EEF3F9");
		_breaker.TextColor = Dark ? Color.FromArgb("#C8A96E") : Color.FromArgb("#B07A1E");
		_chartDrawable.Dark = _usageDrawable.Dark = Dark;
		// Diagrammet og statistikken tegnes bare på nytt når temaet bytter, ikke ved hver måling.
		var moerk = Dark;
		if (_tegnetMoerk == moerk) return;
		_tegnetMoerk = moerk;
		UpdateChart();
		// The stats are rebuilt from the history the chart drawable holds, so no fetch is needed.
		if (_statsShown) ShowStats(_chartDrawable.History);
		_usage.Invalidate();
		_bar.Invalidate();
	}

	private static Label Value() => new() { FontFamily = "DMMonoLight", FontSize = 20 };

	/// <summary>
	/// Every caption made here is added to _captions so that ApplyTheme can recolour it later.
	/// </summary>
	private Label Caption(string key)
	{
		var l = new Label { Text = Strings.Get(key), FontFamily = "Outfit", FontSize = 12, CharacterSpacing = 1, TextColor = MutedColor };
		_captions.Add(l);
		return l;
	}

	private View Pair(string key, Label value) => new VerticalStackLayout
	{
		Spacing = 0,
		Children = { Caption(key), value },
	};

	/// <summary>
	/// Every card is added to _cards for theme updates; ShowStats removes its own cards from the
	/// list again.
	/// </summary>
	private Border Card(View content)
	{
		var card = new Border
		{
			Padding = new Thickness(16, 14),
			StrokeThickness = 1,
			StrokeShape = new Shapes.RoundRectangle { CornerRadius = 14 },
			BackgroundColor = CardColor,
			Stroke = StrokeColor,
			Content = content,
		};
		_cards.Add(card);
		return card;
	}

	/// <summary>
	/// FullscreenTapGuard.Mark() is called before each chip's action.
	/// </summary>
	private static Border Chip(string text, System.Action onTap) => new()
	{
		Padding = new Thickness(12, 5),
		StrokeThickness = 1,
		StrokeShape = new Shapes.RoundRectangle { CornerRadius = 8 },
		Content = new Label { Text = text, FontFamily = "Outfit", FontSize = 13 },
		GestureRecognizers = { new TapGestureRecognizer { Command = new Command(() => { FullscreenTapGuard.Mark(); onTap(); }) } },
	};

	/// <summary>Gull bakgrunn og kant på valget.</summary>
	private static void MarkChips(HorizontalStackLayout chips, int selected)
	{
		// The highlight colours are set only here. A theme change recolours the chips because
		// ApplyTheme calls UpdateChart, which calls this method.
		for (int i = 0; i < chips.Count; i++)
		{
			// Children that are not Border chips are skipped.
			if (chips[i] is not Border b) continue;
			bool on = i == selected;
			b.BackgroundColor = on
				? (Dark ? Color.FromArgb("#1F1810") : Color.FromArgb("#F5EDD8"))
				: Colors.Transparent;
			b.Stroke = on
				? (Dark ? Color.FromArgb("#C8A96E") : Color.FromArgb("#D97706"))
				: StrokeColor;
			if (b.Content is Label l) l.TextColor = TextColor;
		}
	}
}
