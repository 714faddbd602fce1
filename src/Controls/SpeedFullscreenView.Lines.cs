using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

public partial class SpeedFullscreenView
{
	/// <summary>
	/// Returns null when there is no application, the key is missing, or the resource is not a
	/// Style.
	/// </summary>
	static Style? FindStyle(string key)
		=> Application.Current?.Resources.TryGetValue(key, out var value) is true ? value as Style : null;

	static Border CardFrame(View content) => new() { Style = FindStyle("InstrumentCardBorder"), Content = content };
	static Microsoft.Maui.Controls.Label Title(string text) => new() { Text = text, Style = FindStyle("SectionLabel") };

	// Per Tema wechseln — Konstanten sind im Light-Theme auf weissem Grund unlesbar.
	static Color Muted(bool dark) => Color.FromArgb(dark ? "#8A9AB8" : "#5A6480");

	readonly DepthPositionSmallCard _depthPosition = new() { InputTransparent = true };
	readonly EngineRpmInstrumentCard _rpm = new() { MaxGaugeSize = 420 };
	readonly EngineTempInstrumentCard _temp = new() { MaxGaugeSize = 420 };
	readonly TanksSmallCard _tanks = new() { InputTransparent = true };
	readonly SpeedCompassSmallCard _speedCompassSmall = new() { InputTransparent = true };
	readonly Dictionary<View, ContentView> _slots = new();

	readonly DepthInstrumentCard _bigDepth = new() { InputTransparent = true };
	readonly PositionInstrumentCard _bigPosition = new() { InputTransparent = true };
	readonly TankPanel _tankLeft = new();
	readonly TankPanel _tankRight = new();
	readonly EnginePanel _engineLeft = new();
	readonly EnginePanel _engineRight = new();
	readonly ContentView _leftHost = new();
	readonly ContentView _rightHost = new();

	void WireBaseCards()
	{
		// The speed/compass card gets a slot too, because it takes the place of a focused card in
		// the bottom row.
		foreach (var card in _baseCards.Append(_speedCompassSmall))
		{
			card.InputTransparent = true;
			// Ein Tap auf die Fahrt-/Kompasskarte hebt den Fokus auf; jede andere Karte holt sich selbst nach oben.
			var focus = card == _speedCompassSmall ? null : card;
			_slots[card] = FullscreenTapGuard.Guard(new ContentView
			{
				Content = card,
				Background = Colors.Transparent,
				GestureRecognizers =
				{
					new TapGestureRecognizer { Command = new Command(() =>
					{
						FullscreenTapGuard.Mark();
						SetFocus(focus);
					}) },
				},
			});
		}
		_leftHost.InputTransparent = _rightHost.InputTransparent = true;
		FocusGrid.Add(_leftHost, 0, 0);
		FocusGrid.Add(_rightHost, 1, 0);
		// Landscape is the starting layout. A later real size that is also Landscape changes
		// nothing because of the early return in ApplyLayout.
		ApplyLayout(Layout.Landscape);
	}

	/// <summary>
	/// Kürzere Bildschirmseite in dip, unterhalb der das Gerät als Handy gilt.
	/// </summary>
	const double PhoneShortSideDip = 500;

	/// <summary>
	/// Null until the first ApplyLayout; while null, PlaceBottom leaves the bottom grid empty.
	/// </summary>
	Layout? _layout;

	void SetFocus(View? card)
	{
		// Tapping the card that is already focused does not toggle the focus off.
		if (ReferenceEquals(_focus, card)) return;
		_focus = card;
		PlaceBottom();
		var (left, right) = card switch
		{
			null => ((View?)null, (View?)null),
			DepthPositionSmallCard => ((View?)_bigDepth, (View?)_bigPosition),
			TanksSmallCard => (_tankLeft.View, _tankRight.View),
			_ => (_engineLeft.View, _engineRight.View),
		};
		_leftHost.Content = left;
		_rightHost.Content = right;
		// The tank span and the hidden right host are reset here; RefreshFocus widens the left
		// host again for a single tank.
		Grid.SetColumnSpan(_leftHost, 1);
		_rightHost.IsVisible = true;
		SpeedPanel.IsVisible = CompassPanel.IsVisible = card is null;
		FocusGrid.IsVisible = card is not null;
		// An immediate refresh fills the new panels instead of leaving them empty until the next
		// data tick.
		if (_store != null) Refresh(_store);
	}

	protected override void OnPropertyChanged(string? propertyName = null)
	{
		base.OnPropertyChanged(propertyName);
		// Eine geschlossene Fullscreen-Seite hebt ihre Fenster nicht ueber die
		// Toolbar-Schaltflaechen der naechsten Seite. Ein spaeterer Tap auf diese
		// alte Instanz wuerde den Fokus veraendern.
		if (propertyName == nameof(IsVisible) && !IsVisible && _focus is not null)
			SetFocus(null);
	}

	/// <summary>
	/// With one engine both engine cards move up, because the two panels then show rpm and
	/// temperature of that engine.
	/// </summary>
	View[] TopCards() => _focus switch
	{
		DepthPositionSmallCard or TanksSmallCard => [_focus],
		null => [],
		// Bei zwei Motoren wandert nur die fokussierte Motorkarte nach oben.
		_ when _twoEngines => [_focus],
		_ => [_rpm, _temp],
	};

	List<View> BottomCards()
	{
		// Engine cards are hidden entirely on boats without engines.
		List<View> allowed = [.. _baseCards.Where(c => _hasEngines || c is not (EngineRpmInstrumentCard or EngineTempInstrumentCard))];
		var top = TopCards();
		if (top.Length == 0) return allowed;
		List<View> rest = [];
		var placed = false;
		foreach (var card in allowed)
		{
			// The speed/compass card takes the slot of the first card that moved up; any further
			// top cards leave no gap. For example, [A, rpm, temp, B] becomes [A, speed/compass,
			// B].
			if (top.Contains(card)) { if (!placed) { rest.Add(_speedCompassSmall); placed = true; } }
			else rest.Add(card);
		}
		return rest;
	}

	void PlaceBottom()
	{
		SecondaryGrid.Children.Clear();
		SecondaryGrid.RowDefinitions.Clear();
		SecondaryGrid.ColumnDefinitions.Clear();
		// The grid is cleared first, so phone landscape and an unset layout leave it empty.
		if (_layout is null or Layout.PhoneLandscape) return;
		var cards = BottomCards();
		var rows = _layout == Layout.Portrait ? 2 : 1; // Hochkant 2×2, sonst eine Zeile
		// This rounds up. For example, 5 cards in 2 rows give 3 columns, filled row by row. With
		// no cards no columns are added.
		var columns = (cards.Count + rows - 1) / rows;
		for (var r = 0; r < rows; r++) SecondaryGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
		for (var c = 0; c < columns; c++) SecondaryGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		for (var i = 0; i < cards.Count; i++)
			PlaceSecondary(_slots[cards[i]], i / columns, i % columns);
	}

	/// <summary>
	/// Der fokussierte Bereich zeigt den Inhalt seiner kleinen Karte gross,
	/// mit je einer eigenen Instanz pro Hostspalte.
	/// </summary>
	void RefreshFocus(LiveDataStore store)
	{
		switch (_focus)
		{
			case null:
				return;
			case DepthPositionSmallCard:
				_bigDepth.Refresh(store);
				_bigPosition.Refresh(store);
				break;
			case TanksSmallCard:
				// Ein einzelner Tank spannt ueber beide Spalten.
				var fuels = store.Tanks.OrderBy(t => t.Instance).ToList();
				var heelF = TanksSmallCard.Heel(store);
				// Missing tanks come back as null, which hides that panel.
				_tankLeft.Show(store, fuels.ElementAtOrDefault(0), heelF);
				_tankRight.Show(store, fuels.ElementAtOrDefault(1), heelF);
				// Zero or one tank lets the left panel span both columns.
				var quer = fuels.Count <= 1;
				if (Grid.GetColumnSpan(_leftHost) != (quer ? 2 : 1))
					Grid.SetColumnSpan(_leftHost, quer ? 2 : 1);
				_rightHost.IsVisible = !quer;
				break;
			default:
				var rpmView = _focus is EngineRpmInstrumentCard;
				var engines = store.Engines.OrderBy(e => e.Instance).ToList();
				// Only the first two engines by instance are shown.
				if (engines.Count >= 2)
				{
					_engineLeft.Show(store, engines[0], rpmView);
					_engineRight.Show(store, engines[1], rpmView);
				}
				else
				{
					// Ein Motor: links die fokussierte Anzeige, rechts die jeweils andere.
					_engineLeft.Show(store, engines.FirstOrDefault(), rpmView);
					_engineRight.Show(store, engines.FirstOrDefault(), !rpmView);
				}
				break;
		}
	}

	enum Layout { PhoneLandscape, Landscape, Portrait }

	protected override void OnSizeAllocated(double width, double height)
	{
		base.OnSizeAllocated(width, height);
		// Vor der ersten Belegung ist ein layout 0 x 0
		// vorhanden. Das ist keine echte Hochkant-Geometrie.
		if (width <= 0 || height <= 0)
			return;
		// A square view counts as wide.
		var wide = width >= height;
		// Quer auf einem Handy: nur die grossen Instrumente, ohne untere Kartenzeile.
		ApplyLayout(!wide ? Layout.Portrait : DeviceDisplay.Current.MainDisplayInfo is var info && info.Density > 0 && Math.Min(info.Width, info.Height) / info.Density < PhoneShortSideDip ? Layout.PhoneLandscape : Layout.Landscape);
	}

	/// <remarks>
	/// Quer: grosse Instrumente und Kartenzeile im Verhaeltnis 3:2. Hochkant: 1:1 mit den
	/// Karten in 2×2. Handy quer: nur die grossen Instrumente, ohne Fokus.
	/// </remarks>
	void ApplyLayout(Layout layout)
	{
		// Repeated size events with the same layout do nothing.
		if (_layout == layout) return;
		_layout = layout;
		RootGrid.RowDefinitions.Clear();
		// This must run after _layout is set, because PlaceBottom reads it.
		PlaceBottom();
		SecondaryGrid.IsVisible = layout != Layout.PhoneLandscape;
		if (layout == Layout.PhoneLandscape)
		{
			// Focus is dropped because phone landscape has no bottom row to tap back out of it.
			SetFocus(null);
			RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
			RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			RootGrid.RowSpacing = 0;
			return;
		}
		RootGrid.RowSpacing = 20;
		if (layout == Layout.Landscape)
		{
			RootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(3, GridUnitType.Star)));
			RootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(2, GridUnitType.Star)));
		}
		else
		{
			RootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
			RootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
		}
	}

	/// <summary>Setzt einen Karten-Slot in das untere Raster.</summary>
	void PlaceSecondary(View view, int row, int col)
	{
		Grid.SetRow(view, row);
		Grid.SetColumn(view, col);
		SecondaryGrid.Children.Add(view);
	}
}
