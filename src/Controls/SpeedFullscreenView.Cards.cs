/*
 * Nested card and panel classes for the fullscreen speed view. Each small card builds its view
 * tree once in its constructor: a title row above a body, wrapped in the shared card frame. Its
 * `Refresh(LiveDataStore)` then copies the current store values into labels, gauges or tank
 * drawables. `TankPanel` and `EnginePanel` are the large focus-area versions; the caller picks one
 * tank or engine and passes it to their `Show` method. The tank card and the tank panels share the
 * heel angle from `TanksSmallCard.Heel`. Size-change handlers scale fonts to the slot or swap
 * between the gauge and number layouts.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

public partial class SpeedFullscreenView
{
	/// <summary>
	/// Tiefe und Position als kleine Karte: Tiefe in Metern unter Kiel, daneben Breite und Laenge.
	/// </summary>
	sealed class DepthPositionSmallCard : ContentView, IInstrumentCard
	{
		/// <summary>
		/// Shows the "--" placeholder until the first `Refresh` supplies a depth.
		/// </summary>
		readonly Label _depth = new() { Text = "--", FontFamily = "DMMonoLight", FontSize = 34, LineHeight = 1 };
		readonly Label _lat = new() { FontFamily = "DMMonoLight", FontSize = 16, MaxLines = 1 };
		readonly Label _lon = new() { FontFamily = "DMMonoLight", FontSize = 16, MaxLines = 1 };

		public DepthPositionSmallCard()
		{
			// In Form: hell gesuchte Tiefe ist im Licht-Thema auf weissem Grund unlesbar.
			_depth.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#2E7EA8"), Color.FromArgb("#7EB8D4"));
			foreach (var label in new[] { _lat, _lon })
				label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));

			var depthRow = new HorizontalStackLayout
			{
				Spacing = 3,
				Children = { _depth, new Microsoft.Maui.Controls.Label { Text = "m", Style = FindStyle("UnitLabel"), FontSize = 13, VerticalOptions = LayoutOptions.End } },
			};
			var depthStatus = new VerticalStackLayout
			{
				Spacing = 2,
				VerticalOptions = LayoutOptions.Center,
				Children =
				{
					depthRow,
					new Microsoft.Maui.Controls.Label { Text = Strings.Get("DepthInstrumentCard_UnderKoelen"), Style = FindStyle("CaptionLabel"), FontSize = 12 },
				},
			};
			var position = new VerticalStackLayout
			{
				Spacing = 2,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.End,
				Children = { _lat, _lon },
			};
			// The depth column is only as wide as its content, and the position column, aligned
			// right, takes the rest.
			var body = new Grid { ColumnSpacing = 12 };
			body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
			body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
			body.Add(depthStatus, 0, 0);
			body.Add(position, 1, 0);

			var grid = new Grid { RowSpacing = 8 };
			grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
			grid.Add(Title(Strings.Get("DepthInstrumentCard_DYBDE") + " · " + Strings.Get("PositionInstrumentCard_POSITION")), 0, 0);
			grid.Add(body, 0, 1);
			Content = CardFrame(grid);

			// Die Textgroesse folgt der Hoehe des Slots.
			SizeChanged += (_, _) =>
			{
				// Before layout the height is zero, and scaling from zero would just clamp every
				// font to its minimum.
				if (Height <= 0) return;
				// For a 300 dip slot the depth font is 51 and the coordinates 21; for 100 dip they
				// are clamped up to 34 and 16.
				_depth.FontSize = Math.Clamp(Height * 0.17, 34, 72);
				_lat.FontSize = _lon.FontSize = Math.Clamp(Height * 0.07, 16, 30);
			};
		}

		public void Refresh(LiveDataStore store)
		{
			// A missing depth reading shows "--"; otherwise one decimal is shown, so 3.46 becomes
			// "3.5".
			_depth.Text = store.Depth?.DepthMeters is { } d ? d.ToString("0.0") : "--";
			var pos = store.Position;
			// With no position, only the latitude shows "--" and the longitude stays empty, so a
			// single placeholder appears. A coordinate of exactly zero counts as N or E.
			_lat.Text = pos is null ? "--" : GeoMath.FormatCoordinate(pos.LatitudeDegrees, pos.LatitudeDegrees >= 0 ? "N" : "S");
			_lon.Text = pos is null ? "" : GeoMath.FormatCoordinate(pos.LongitudeDegrees, pos.LongitudeDegrees >= 0 ? "E" : "W");
		}
	}

	/// <summary>
	/// Alle Tanks nebeneinander als Balken mit Prozentangabe, geneigt um die Kraengung.
	/// </summary>
	sealed class TanksSmallCard : ContentView, IInstrumentCard
	{
		/// <summary>
		/// Roll is clamped to ±45°, so a roll of 60 draws as 45. The result is null if bus data,
		/// motion or roll is missing. `RefreshFocus` reuses this for the tank panels.
		/// </summary>
		public static double? Heel(LiveDataStore store) => store.BusData?.Motion?.RollDegrees is { } roll
			? Math.Clamp(roll, -45, 45)
			: null;

		readonly Grid _body = new() { ColumnSpacing = 14, HorizontalOptions = LayoutOptions.Center };
		/// <summary>
		/// There is one entry per tank column, and entry i belongs to the i-th tank in ascending
		/// `Instance` order used by `Refresh`.
		/// </summary>
		readonly List<(TankDrawable Drawable, GraphicsView View, Microsoft.Maui.Controls.Label Percent)> _items = new();

		public TanksSmallCard()
		{
			var grid = new Grid { RowSpacing = 8 };
			grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
			grid.Add(Title(Strings.Get("EngineRpmFullscreenView_TANKE")), 0, 0);
			grid.Add(_body, 0, 1);
			Content = CardFrame(grid);
			// Die Balkenbreite folgt der Kartengroesse.
			_body.SizeChanged += (_, _) => FitTanks();
		}

		/// <summary>Nach der Kartengröße: alle Balken erhalten dieselbe (gemeinsam noch passende) Breite.</summary>
		void FitTanks()
		{
			// The check also prevents a division by zero in `fit` when there are no tanks.
			if (_body.Height <= 0 || _items.Count == 0) return;
			var budgeted = Math.Clamp((_body.Height - 30) * 0.38, 26, 120); // Höhe + Luft für %
			var fit = (_body.Width - _body.ColumnSpacing * (_items.Count - 1)) / _items.Count;
			// Example: body 300×230 with three tanks gives budgeted (230−30)·0.38 = 76 and fit
			// (300−28)/3 ≈ 90.7, so w = 76 and the percent font is 22.8. Bars are never narrower
			// than 26.
			var w = Math.Min(budgeted, Math.Max(26, fit));
			foreach (var (_, view, percent) in _items)
			{
				// Breite nur bei merklicher Aenderung neu setzen.
				if (Math.Abs(view.WidthRequest - w) > 1) view.WidthRequest = w;
				percent.FontSize = Math.Clamp(w * 0.3, 13, 26);
			}
		}

		public void Refresh(LiveDataStore store)
		{
			// Sorting keeps the column order stable no matter what order the store lists the tanks
			// in.
			var tanks = store.Tanks.OrderBy(t => t.Instance).ToList();
			// Farben je Thema, damit die Fuellfarben im hellen Thema lesbar bleiben.
			var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
			// The columns are rebuilt only when the count changes; with the same count the
			// existing views are reused and filled in order.
			if (_items.Count != tanks.Count)
			{
				// Tankanzahl geaendert: Spalten neu aufbauen.
				_body.Children.Clear();
				_body.ColumnDefinitions.Clear();
				_items.Clear();
				_body.RowDefinitions.Clear();
				// Row 0 (star) holds the bar, and row 1 (auto) holds the percent label under it.
				_body.RowDefinitions.Add(new RowDefinition(GridLength.Star));
				_body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
				for (var i = 0; i < tanks.Count; i++)
				{
					_body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
					var drawable = new TankDrawable();
					// Startbreite; FitTanks passt sie an die Kartengroesse an.
					var view = new GraphicsView { Drawable = drawable, WidthRequest = 34, InputTransparent = true, HorizontalOptions = LayoutOptions.Center };
					var percent = new Microsoft.Maui.Controls.Label { FontFamily = "DMMonoLight", FontSize = 14, HorizontalOptions = LayoutOptions.Center };
					_body.Add(view, i, 0);
					_body.Add(percent, i, 1);
					_items.Add((drawable, view, percent));
				}
				// New bars start at 34 wide, and the body size may not change, so `SizeChanged`
				// would not rerun the fit. Dispatching it runs the fit after the current rebuild
				// instead.
				Dispatcher.Dispatch(FitTanks);
			}
			var heel = Heel(store);
			for (var i = 0; i < tanks.Count; i++)
			{
				var (drawable, view, percent) = _items[i];
				// One colour, taken from the level and theme, fills the bar and colours its
				// percent text.
				var color = TankDrawable.FuelColorFor(tanks[i].LevelPercent, dark);
				drawable.Percent = tanks[i].LevelPercent;
				drawable.FuelColor = color;
				drawable.IsDark = dark;
				drawable.HeelDegrees = heel;
				// Changing properties on the drawable does not redraw the view by itself;
				// `Invalidate` does.
				view.Invalidate();
				// The level is rounded to a whole number, so 47.6 shows as "48 %".
				percent.Text = $"{tanks[i].LevelPercent:0} %";
				percent.TextColor = color;
			}
		}
	}

	/// <summary>Ein Tank als Fokuspanel — der Tank-Balken gross, mit Name, Prozent und Litern.</summary>
	sealed class TankPanel
	{
		public View View => _grid;

		readonly TankDrawable _drawable = new();
		readonly Label _name = new() { FontFamily = "Outfit", FontSize = 18, HorizontalOptions = LayoutOptions.Center };
		readonly Label _percent = new() { FontFamily = "DMMonoLight", FontSize = 36, LineHeight = 1, HorizontalOptions = LayoutOptions.Center };
		readonly Label _litres = new() { FontFamily = "Outfit", FontSize = 14, HorizontalOptions = LayoutOptions.Center };
		readonly GraphicsView _view;
		readonly Grid _grid;

		public TankPanel()
		{
			// The bar's width is fixed; only its height follows the star row.
			_view = new GraphicsView { Drawable = _drawable, WidthRequest = 130, HorizontalOptions = LayoutOptions.Center, InputTransparent = true };
			_grid = new Grid { RowSpacing = 8 };
			_grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			_grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
			_grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			_grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			_grid.Add(_name, 0, 0);
			_grid.Add(_view, 0, 1);
			_grid.Add(_percent, 0, 2);
			_grid.Add(_litres, 0, 3);
		}

		public void Show(LiveDataStore store, FluidLevelValue? tank, double? heel)
		{
			// A null tank hides the whole panel and leaves its old values untouched. This is how
			// the right panel disappears when there is a single tank.
			_grid.IsVisible = tank is not null;
			if (tank is null) return;
			var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
			var color = TankDrawable.FuelColorFor(tank.LevelPercent, dark);
			// The sensor name is preferred. Otherwise instance 0 shows "Tank 1" when there are
			// several tanks, and just "Tank" when there is one.
			_name.Text = store.FindSensorName("tank", tank.Instance.ToString())
				?? (store.Tanks.Count > 1 ? $"Tank {tank.Instance + 1}" : "Tank");
			_name.TextColor = Muted(dark);
			_drawable.Percent = tank.LevelPercent;
			_drawable.FuelColor = color;
			_drawable.IsDark = dark;
			_drawable.HeelDegrees = heel;
			_view.Invalidate();
			_percent.Text = $"{tank.LevelPercent:0} %";
			_percent.TextColor = color;
			// Litres are truncated, so a capacity of 200 at 47.6 % shows "95 / 200 L".
			_litres.Text = tank.CapacityLitres is { } cap
				? $"{(int)(cap * tank.LevelPercent / 100)} / {cap:0} L"
				: Strings.Get("Fuel_CapacityUnknown");
			_litres.TextColor = Muted(dark);
		}
	}

	/// <summary>Ein Motor als Fokuspanel: ein Rundinstrument mit Skala.</summary>
	sealed class EnginePanel
	{
		public View View { get; }

		readonly Microsoft.Maui.Controls.Label _title = new() { FontSize = 18, HorizontalOptions = LayoutOptions.Center };
		readonly ArcGaugeView _gauge = new() { ShowScaleLabels = true, Decimals = 0, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill, InputTransparent = true };
		/// <summary>
		/// This starts as null, so the first `Show` always configures the gauge.
		/// </summary>
		bool? _configuredRpm; // zuletzt gesetztes Profil: nicht bei jedem Tick neu wischen

		public EnginePanel()
		{
			if (Application.Current?.Resources.TryGetValue("SectionLabel", out var style) is true)
				_title.Style = style as Style;
			var grid = new Grid { RowSpacing = 8 };
			grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
			grid.Add(_title, 0, 0);
			grid.Add(_gauge, 0, 1);
			View = grid;
		}

		public void Show(LiveDataStore store, EngineSummary? engine, bool rpm)
		{
			// The scale, title and colour are reset only when the mode flips. A raised RPM maximum
			// therefore stays until the panel switches to temperature and back.
			if (_configuredRpm != rpm)
			{
				_configuredRpm = rpm;
				_title.Text = Strings.Get(rpm ? "EngineRpmInstrumentCard_MOTOR" : "EngineTempInstrumentCard_MOTOR")
					+ " · " + Strings.Get(rpm ? "EngineRpmInstrumentCard_RPM" : "EngineTempInstrumentCard_TEMP");
				if (rpm)
				{
					_gauge.MinValue = 0; _gauge.MaxValue = 4000; _gauge.MajorStep = 1000; _gauge.MinorStep = 250;
					// The RPM scale has no zones. The temperature zones are assigned on every
					// `Show` further down.
					_gauge.LabelDivisor = 1000; _gauge.Unit = "o/min"; _gauge.Zones = [];
					_gauge.SetAppThemeColor(ArcGaugeView.GaugeColorProperty, Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
				}
				else
				{
					_gauge.MinValue = 40; _gauge.MaxValue = 120; _gauge.MajorStep = 20; _gauge.MinorStep = 10;
					_gauge.LabelDivisor = 1; _gauge.Unit = "°C";
					_gauge.SetAppThemeColor(ArcGaugeView.GaugeColorProperty, Color.FromArgb("#2E7EA8"), Color.FromArgb("#7EB8D4"));
				}
			}
			var value = rpm
				? engine?.Rapid?.Rpm
				: engine?.Dynamic?.CoolantTempK is { } kelvin ? kelvin - 273.15 : null;
			if (rpm)
			{
				// Skala waechst mit hoher Drehzahl mit, schrumpft aber nicht zurueck.
				var redline = value is > 4800 ? 6000 : value > 3800 ? 5000 : 4000;
				if (redline > _gauge.MaxValue) _gauge.MaxValue = redline;
			}
			else _gauge.Zones = InstrumentZones.Coolant();
			// With no value the gauge is marked empty and its previous `Value` is left as it was.
			_gauge.HasValue = value is not null;
			if (value is { } v) _gauge.Value = v;
			// Sensorname, sonst Motor 1/2.
			var name = engine is null ? ""
				: store.FindSensorName("engine", engine.Instance.ToString())
					?? (store.Engines.Count > 1 ? $"Motor {engine.Instance + 1}" : "Motor");
			if (_gauge.Caption != name) _gauge.Caption = name;
		}
	}

	/// <summary>
	/// Fahrt und Kurs als kleine Karte. Breit: Speed-Bogen links, Kompass rechts.
	/// Schmal: dieselben Werte als Zahlen.
	/// </summary>
	sealed class SpeedCompassSmallCard : ContentView, IInstrumentCard
	{
		/// <summary>
		/// Below this card width, in dip, the gauges are replaced by plain numbers.
		/// </summary>
		const double NumbersBelowWidth = 300;

		readonly View _gauges;
		readonly View _numbers;
		/// <summary>
		/// The speed scale is capped at 20 knots, with major ticks every 5 and minor ticks every 1.
		/// </summary>
		readonly ArcGaugeView _speed = new() { InputTransparent = true, MaxValue = 20, MajorStep = 5, MinorStep = 1, Decimals = 1, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
		readonly CompassView _compass = new() { InputTransparent = true, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
		readonly Label _speedText = new() { Text = "--", FontFamily = "DMMonoLight", FontSize = 26, LineHeight = 1 };
		readonly Label _headingText = new() { Text = "--", FontFamily = "DMMonoLight", FontSize = 26, LineHeight = 1 };

		public SpeedCompassSmallCard()
		{
			_speed.Unit = Strings.Get("SpeedInstrumentCard_Knob");
			_speed.SetAppThemeColor(ArcGaugeView.GaugeColorProperty, Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));

			var gauges = new Grid { ColumnSpacing = 8 };
			gauges.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
			gauges.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
			gauges.Add(_speed, 0, 0);
			gauges.Add(_compass, 1, 0);
			_gauges = gauges;

			foreach (var label in new[] { _speedText, _headingText })
				label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
			// The number view starts hidden and shares grid row 1 with the gauges; `SizeChanged`
			// decides which of the two is visible.
			var numbers = new VerticalStackLayout
			{
				Spacing = 6,
				VerticalOptions = LayoutOptions.Center,
				IsVisible = false,
				Children = { Reading(_speedText, Strings.Get("SpeedInstrumentCard_Kn")), Reading(_headingText, "") },
			};
			_numbers = numbers;

			var grid = new Grid { RowSpacing = 4 };
			grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
			var title = Title(Strings.Get("SpeedFullscreenView_FART") + " · " + Strings.Get("SpeedFullscreenView_KOMPAS"));
			grid.Add(title, 0, 0);
			grid.Add(gauges, 0, 1);
			grid.Add(numbers, 0, 1);
			Content = CardFrame(grid);
			// Beide Ansichten teilen sich denselben Slot: nur je Breite eine einblenden.
			SizeChanged += (_, _) =>
			{
				// A width of zero, before layout, counts as wide, so the gauges show first.
				var narrow = Width > 0 && Width < NumbersBelowWidth;
				_gauges.IsVisible = !narrow;
				_numbers.IsVisible = narrow;
			};
		}

		/// <summary>
		/// Places a value label beside an optional smaller unit label. The heading passes an empty
		/// unit because its text already carries the degree sign.
		/// </summary>
		static View Reading(Microsoft.Maui.Controls.Label value, string unit)
		{
			var row = new HorizontalStackLayout { Spacing = 4 };
			row.Children.Add(value);
			if (unit.Length > 0)
				row.Children.Add(new Microsoft.Maui.Controls.Label
				{
					Text = unit,
					Style = Application.Current?.Resources.TryGetValue("UnitLabel", out var style) is true ? style as Style : null,
					FontSize = 12,
					VerticalOptions = LayoutOptions.End,
					Margin = new Thickness(0, 0, 0, 3),
				});
			return row;
		}

		public void Refresh(LiveDataStore store)
		{
			// A missing speed is treated as 0 and shows "0.0", not a placeholder. The heading
			// falls back from compass heading to course over ground.
			var speed = store.Speed?.SpeedOverGroundKnots ?? 0;
			var heading = store.Course?.HeadingDegrees ?? store.Course?.CourseOverGroundDegrees;
			SpeedInstrumentCard.ApplySpeed(_speed, speed);
			_compass.HeadingDegrees = heading;
			_speedText.Text = speed.ToString("0.0");
			// The heading is padded to three digits, so 7.4° shows as "007°"; with no heading at
			// all it shows "---°".
			_headingText.Text = heading is { } h ? $"{h:000}°" : "---°";
		}
	}

}
