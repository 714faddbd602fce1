/*
 * Shows speed over ground on the speed gauge and heading on the compass, then passes the same
 * store to the four base cards and to the small speed/compass card while a card is focused. When
 * the engine count crosses zero or two, bottom placement is redone, and focus is cleared if it sat
 * on an engine card after the last engine is gone.
 */
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

public partial class SpeedFullscreenView : ContentView, IInstrumentCard
{
	readonly View[] _baseCards;

	View? _focus;
	LiveDataStore? _store;

	public SpeedFullscreenView()
	{
		InitializeComponent();
		_baseCards = [_depthPosition, _rpm, _temp, _tanks];
		WireBaseCards();
	}

	bool _twoEngines;

	/// <summary>Uebertraegt den aktuellen Datenstand auf alle Instrumente.</summary>
	public void Refresh(LiveDataStore store)
	{
		_store = store;
		SpeedInstrumentCard.ApplySpeed(SpeedGauge, store.Speed?.SpeedOverGroundKnots ?? 0);
		// Heading takes precedence; course over ground is only used when heading is null, and the
		// compass gets null when no course data exists.
		Compass.HeadingDegrees = store.Course?.HeadingDegrees ?? store.Course?.CourseOverGroundDegrees;
		_depthPosition.Refresh(store);
		_rpm.Refresh(store);
		_temp.Refresh(store);
		_tanks.Refresh(store);
		if (_focus is not null) _speedCompassSmall.Refresh(store);
		// Motorenzahl geaendert: untere Karten neu verteilen.
		var twoEngines = store.Engines.Count >= 2;
		var hasEngines = store.Engines.Count > 0;
		if (twoEngines != _twoEngines || hasEngines != _hasEngines)
		{
			_twoEngines = twoEngines;
			_hasEngines = hasEngines;
			// Letzter Motor weg: die fokussierte Motorkarte gibt es nicht mehr.
			if (!hasEngines && _focus is EngineRpmInstrumentCard or EngineTempInstrumentCard)
				SetFocus(null);
			PlaceBottom();
		}
		RefreshFocus(store);
	}

	/// <summary>
	/// Starting true, unlike _twoEngines, means the first Refresh with one engine changes nothing,
	/// while zero engines (hasEngines false) or two (twoEngines true) trigger PlaceBottom right
	/// away.
	/// </summary>
	bool _hasEngines = true;
}
