using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Views;

public partial class InstrumentsPage : ContentView
{
	/// <summary>
	/// Any size other than the four named ones is shown as Fill.
	/// </summary>
	private static string SizeName(CardSize size) => size switch
	{
		CardSize.Small => Strings.Get("SizeChoice_Small"),
		CardSize.Medium => Strings.Get("SizeChoice_Medium"),
		CardSize.Large => Strings.Get("SizeChoice_Large"),
		CardSize.ExtraLarge => Strings.Get("SizeChoice_ExtraLarge"),
		_ => Strings.Get("SizeChoice_Fill"),
	};

	private int CardWidth(CardSlot slot)
	{
		var width = BoxFor(slot).Item1;
		// Dimmable lights need room for their brightness slider.
		if (slot.Type == InstrumentCardType.Light && IsDimmerRef(slot.Ref))
			width = 2;
		// Compact mode runs after the dimmer rule, so it overrides the two-column width of
		// dimmable lights.
		if (CompactCards && !IsMapCard(slot.Type) && !IsRowCard(slot.Type))
			width = 1;
		// Full-width cases come after the compact rule, so they win over it.
		if (PhoneFullCard(slot))
			return Columns;
		if (slot.Type == InstrumentCardType.MapWide)
			return Columns;
		if (slot.Type == InstrumentCardType.Container)
			return BoxFor(slot).Item1;
		return Math.Min(width, Columns);
	}

	// A card wider than half the grid leaves a gap beside it. Stretch it to the
	// full row unless the next card would actually be placed in that gap.
	private int WidenOverHalf(List<bool[]> occupancy, int row, int col, int w, int h, CardSlot? next)
	{
		// Width stays as given when compact, one column, at most half the grid, or already full.
		// With 4 columns, w=2 is returned unchanged and w=3 is considered for widening.
		if (CompactCards || w <= 1 || w * 2 <= Columns || w >= Columns)
			return w;
		if (next is not { } following)
			return Columns;

		var nextWidth = CardWidth(following);
		var nextHeight = BoxFor(following).Item2;
		// Fill-sized cards other than containers are tried as 1×1, the smallest space they could
		// take.
		if (SizeOf(following) == CardSize.Fill && following.Type != InstrumentCardType.Container)
			nextWidth = nextHeight = 1;

		// Trial placement runs on a copy so the real grid stays untouched. Each row is cloned
		// because the arrays are shared references and a shallow list copy would still mark them.
		var trial = occupancy.Select(r => (bool[])r.Clone()).ToList();
		MarkOccupied(trial, row, col, w, h);
		// If the next card can only land at or below this card's bottom row, it will never use the
		// gap beside it. Widening to the full row then costs nothing.
		if (FindFreeSlot(trial, nextWidth, nextHeight, row).Item1 >= row + h)
			return Columns;
		return w;
	}

	private static bool IsRowCard(InstrumentCardType type) => type switch
	{
		InstrumentCardType.Navigation or InstrumentCardType.Climate
			or InstrumentCardType.Temperatures or InstrumentCardType.Motion
			or InstrumentCardType.Charger or InstrumentCardType.Drive
			or InstrumentCardType.Windlass or InstrumentCardType.Switches
			or InstrumentCardType.BusInfo or InstrumentCardType.Solar => true,
		_ => false,
	};

	// Lights and media always count; other types once they have carried
	// data, and engine-bound cards only once their engine has been seen.
	private bool HasEverBeenSeen(CardSlot slot) =>
		slot.Type is InstrumentCardType.Light or InstrumentCardType.LightWide
				  or InstrumentCardType.Media or InstrumentCardType.MediaWide
				  or InstrumentCardType.MediaMini
		    || (_everSeen.Contains(slot.Type) && EngineSourceSeen(slot));

	/// <summary>
	/// Only Current and Monitor cards are gated by an engine. A reference that does not parse is
	/// not gated either.
	/// </summary>
	private bool EngineSourceSeen(CardSlot slot) =>
		slot.Type is not (InstrumentCardType.Current or InstrumentCardType.Monitor)
		    || !CardSource.TryParse(slot.Ref, out var address)
		    || _seenEngines.Contains(address);

	// A light reference is a dimmer when its Shelly component is of kind "light".
	private bool IsDimmerRef(string reference)
	{
		if (!LightInstrumentCard.TryParseRef(reference, out var device, out var componentId))
			return false;
		var shelly = _store.ShellyDevices.FirstOrDefault(d =>
			string.Equals(d.Name, device, StringComparison.OrdinalIgnoreCase));
		// A missing device, component list or component makes this false.
		return shelly?.Components?.FirstOrDefault(c => c.Id == componentId)?.Kind == "light";
	}

	// Whether the store holds data for a card type right now. The clock and the
	// layout cards always do; chart and marina cards need a position.
	private bool HasLiveData(InstrumentCardType type) => type switch
	{
		InstrumentCardType.Speed => _store.Speed is not null,
		InstrumentCardType.Depth => _store.Depth is not null,
		InstrumentCardType.Wind => _store.Wind is not null,
		InstrumentCardType.Autopilot => _store.Autopilot is not null,
		InstrumentCardType.Rudder => _store.Rudder is not null,
		InstrumentCardType.ShorePower => _store.ShorePower is not null,
		InstrumentCardType.Position or InstrumentCardType.Anchor or InstrumentCardType.Map or InstrumentCardType.MapWide
			or InstrumentCardType.Marina or InstrumentCardType.MarinaWide => _store.Position is not null,
		InstrumentCardType.Alarms => _store.AlarmSettings is not null,
		InstrumentCardType.Clock or InstrumentCardType.ClockWide or InstrumentCardType.ClockLarge
			or InstrumentCardType.Spacer or InstrumentCardType.Container => true,
		InstrumentCardType.Battery => _store.Batteries.Count > 0,
		InstrumentCardType.Fuel => _store.Tanks.Count > 0,
		InstrumentCardType.EngineRpm or InstrumentCardType.EngineTemp => _store.Engines.Count > 0,
		InstrumentCardType.Weather => _weatherCache.Forecast is not null,
		InstrumentCardType.Navigation => _store.Navigation is not null || _store.BusData?.PlotterNavigation is not null,
		InstrumentCardType.BusInfo => _store.BusData is not null,
		InstrumentCardType.Climate or InstrumentCardType.Temperatures or InstrumentCardType.Motion
			or InstrumentCardType.DistanceLog or InstrumentCardType.Solar or InstrumentCardType.Charger
			or InstrumentCardType.Drive or InstrumentCardType.Windlass or InstrumentCardType.Switches => GetDataStamp(type) is not null,
		_ => false,
	};

	// Record server-side change stamps and which card types currently carry
	// data, along with the addresses of engines that have reported.
	private void RecordLiveData()
	{
		var now = DateTime.UtcNow;
		// Engine instances are stored as text so they can be compared with the address parsed from
		// a card reference.
		foreach (var engine in _store.Engines) _seenEngines.Add(engine.Instance.ToString());
		foreach (var type in Enum.GetValues<InstrumentCardType>())
		{
			if (!HasLiveData(type)) continue;
			_everSeen.Add(type);

			// Without a stamp, live data alone counts as a change.
			if (GetDataStamp(type) is not { } stamp)
			{
				// Types without a stamp get a fresh change time on every pass while data is
				// present, so they never fade.
				_lastChangeUtc[type] = now;
				continue;
			}
			// The first stamp seen for a type also counts as a change.
			if (!_lastStamp.TryGetValue(type, out var last) || stamp != last)
			{
				_lastStamp[type] = stamp;
				_lastChangeUtc[type] = now;
			}
		}
	}

	// Fades instruments whose data has not changed within the configured
	// threshold. Types that have never recorded a change stay fully visible.
	private void ApplyStaleState()
	{
		var now = DateTime.UtcNow;
		var threshold = CurrentStaleAfter;
		foreach (var (slot, card) in _activeCards)
		{
			// A type missing from _lastChangeUtc has never changed and keeps full opacity.
			var opacity = _lastChangeUtc.TryGetValue(slot.Type, out var last) && now - last > threshold ? 0.45 : 1.0;
			// Opacity is only assigned when it differs, so unchanged cards are not touched on
			// every pass.
			if (Math.Abs(card.Opacity - opacity) > 0.01)
				card.Opacity = opacity;
		}
	}

	// Reuses a card built earlier for the same home and slot, re-registering
	// its badges and catchers; otherwise builds the card with its overlays.
	private BuiltCard GetOrBuildCard(CardSlot slot, string home)
	{
		var type = slot.Type;
		var key = new CardKey(home, slot);
		// A cached card is re-registered in the active lists. Its labels are refreshed because
		// size or source may have changed since it was built.
		if (_builtCards.TryGetValue(key, out var built))
		{
			_activeCards.Add((slot, built.Card));
			_removeBadges.Add(built.Badge);
			_sizeBadges[built.SizeBadge] = slot;
			built.SizeLabel.Text = SizeBadgeText(slot);
			_sourceBadges[built.SourceBadge] = slot;
			built.SourceLabel.Text = SourceBadgeText(slot);
			_touchTargets.Add(built.TouchTarget);
			if (built.EditOnlyCatcher is { } catcher)
				_editOnlyCatchers.Add(catcher);
			return built;
		}

		var card = CreateCard(slot);
		var host = new Grid();
		host.Children.Add(card);
		var removeSlot = slot;
		var badge = BuildRemoveBadge(() => RemoveCardAsync(removeSlot));

		View touchTarget;
		View editOnlyCatcher = null;
		// Interactive cards keep their own input; their catcher lets touches
		// through and only takes part while editing.
		if (type is InstrumentCardType.Autopilot
			or InstrumentCardType.Light or InstrumentCardType.LightWide
			or InstrumentCardType.Marina or InstrumentCardType.MarinaWide
			or InstrumentCardType.Map or InstrumentCardType.MapWide
			or InstrumentCardType.Alarms or InstrumentCardType.Container)
		{
			// InputTransparent lets touches reach the interactive card underneath.
			var catcher = new BoxView { Color = Colors.Transparent, InputTransparent = true };
			AttachLongPress(catcher, host, removeSlot, null);
			host.Children.Add(catcher);
			_editOnlyCatchers.Add(catcher);
			touchTarget = catcher;
			editOnlyCatcher = catcher;
		}
		else
		{
			var catcher = new BoxView { Color = Colors.Transparent };
			AttachLongPress(catcher, host, removeSlot, null);
			host.Children.Add(catcher);
			touchTarget = catcher;
		}

		host.Children.Add(badge);
		_removeBadges.Add(badge);

		var (sizeBadge, sizeLabel) = BuildSizeBadge();
		sizeLabel.Text = SizeBadgeText(slot);
		host.Children.Add(sizeBadge);
		_sizeBadges[sizeBadge] = slot;

		var (sourceBadge, sourceLabel) = BuildSourceBadge();
		sourceLabel.Text = SourceBadgeText(slot);
		host.Children.Add(sourceBadge);
		_sourceBadges[sourceBadge] = slot;

		_activeCards.Add((slot, card));
		var result = new BuiltCard(card, host, badge, touchTarget, editOnlyCatcher,
			sizeBadge, sizeLabel, CardVariant(slot), sourceBadge, sourceLabel);
		_builtCards[key] = result;
		return result;
	}
}
