using System.Globalization;
using System.Linq;
using System.Text.Json;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Microsoft.Maui.Networking;
namespace Seltabex.Display.Views;

public partial class MapPage : ContentView
{
	private async Task PushSafetyMarkersAsync()
	{
		// Nothing is pushed before a page has loaded, because the script would have no map to
		// call.
		if (_loadedBaseUrl is null) return;
		var man = _store.ManOverboard;
		// The JSON literal null clears the man-overboard marker whenever no position is known.
		var manJson = man is { HasPosition: true }
			? JsonSerializer.Serialize(new { lat = man.Latitude, lon = man.Longitude, utc = man.DeclaredUtc }, AisJsonOptions)
			: "null";
		var alarm = _store.AlarmSettings;
		// A fence is sent only in anchored mode and only when both centre coordinates exist;
		// otherwise null removes it.
		var fenceJson = alarm?.Mode == BoatMode.Anchored && alarm.Geofence is { CenterLatitude: not null, CenterLongitude: not null } fence
			? JsonSerializer.Serialize(new { lat = fence.CenterLatitude, lon = fence.CenterLongitude, radius = fence.RadiusMeters }, AisJsonOptions)
			: "null";
		await Browser.EvaluateJavaScriptAsync($"window.SeltabexMap && window.SeltabexMap.setSafetyMarkers({manJson}, {fenceJson});");

		// DSC calls without a latitude are dropped. An acknowledged call is sent as cancelled, and
		// the MMSI serves as both id and title.
		var dsc = _store.DscCalls.Where(d => d.Latitude is not null).Select(d => new
		{
			id = d.Mmsi,
			lat = d.Latitude,
			lon = d.Longitude,
			cancelled = d.Acknowledged,
			title = d.Mmsi.ToString(),
        });
		await Browser.EvaluateJavaScriptAsync("window.SeltabexMap && window.SeltabexMap.setDscCalls && window.SeltabexMap.setDscCalls(" + JsonSerializer.Serialize(dsc, AisJsonOptions) + ");");
	}

	private async Task PushAisTargetsAsync()
	{
		if (_loadedBaseUrl is null) return;
		// When AIS is off, an empty list is pushed so the page clears its targets.
		var targets = _aisEnabled ? _store.AisTargets : new List<AisTarget>();
		// If the store still holds the same list object as the last successful push, serialization
		// is skipped and only an open detail view is refreshed.
		if (_aisEnabled && ReferenceEquals(targets, _lastPushedAis))
		{
			RefreshOpenAisDetail();
			return;
		}
		var json = JsonSerializer.Serialize(targets, AisJsonOptions);
		try
		{
			await Browser.EvaluateJavaScriptAsync($"window.SeltabexMap && window.SeltabexMap.refreshAisTargets({json});");
			// Stored only after the script call succeeds. It is stored as null when AIS is off, so
			// turning AIS back on always forces a fresh push.
			_lastPushedAis = _aisEnabled ? targets : null;
		}
		catch
		{
			// Kortet ikke klar endnu — næste runde prøver igen, for _lastPushedAis er ikke sat.
		}
		RefreshOpenAisDetail();
	}

	private void OnAisToggleTapped(object? sender, TappedEventArgs e)
	{
		ShowIconMenu(AisToggleBorder,
			new IconMenuOption("🚢", Seltabex.Display.Core.Strings.Get("MapPage_MenuAisTil"), _aisEnabled, () => SetAisVisibleAsync(true)),
			new IconMenuOption("🚫", Seltabex.Display.Core.Strings.Get("MapPage_MenuAisFra"), !_aisEnabled, () => SetAisVisibleAsync(false)));
	}

	private Task SetAisVisibleAsync(bool visible)
	{
		_aisEnabled = visible;
		// At 0.4 opacity the button shows that AIS is hidden.
		AisToggleBorder.Opacity = _aisEnabled ? 1.0 : 0.4;
		// An AIS detail view left open would show a target that is no longer on the map.
		if (!_aisEnabled) CloseAisDetail();
		ShowActionStatus(_aisEnabled ? "MapPage_StatusAisTil" : "MapPage_StatusAisFra");
		return PushAisTargetsAsync();
	}

	private static bool IsOnWifi() =>
		Connectivity.Current.ConnectionProfiles.Contains(ConnectionProfile.WiFi);

	private async Task PushWifiStateAsync()
	{
		if (_loadedBaseUrl is null) return;
		var wifi = IsOnWifi();
		// A failed script call is ignored; the next push sends the current Wi-Fi state again.
		try { await Browser.EvaluateJavaScriptAsync($"window.SeltabexMap && window.SeltabexMap.setWifiAvailable({(wifi ? "true" : "false")});"); } catch { }
	}

	private async void OnSatelliteToggleTapped(object? sender, TappedEventArgs e)
	{
		// If the phone toggle layer reactivates this button, satellite mode is switched on
		// directly and no menu is shown.
		if (_phoneToggles?.TryReactivate(SatelliteToggleBorder) == true)
		{
			await SetSatelliteAsync(true);
			return;
		}
		bool aktiv;
		// The menu's check mark comes from the map's own state. If the query throws, no menu
		// opens.
		try { aktiv = Clean(await Browser.EvaluateJavaScriptAsync("window.SeltabexMap && window.SeltabexMap.getManualSatellite ? window.SeltabexMap.getManualSatellite() : false")) == "true"; }
		catch { return; }
		ShowIconMenu(SatelliteToggleBorder,
			new IconMenuOption("🛰️", Seltabex.Display.Core.Strings.Get("MapPage_MenuSatellitTil"), aktiv, () => SetSatelliteAsync(true)),
			new IconMenuOption("🗺️", Seltabex.Display.Core.Strings.Get("MapPage_MenuSatellitFra"), !aktiv, () => SetSatelliteAsync(false)));
	}

	/// <summary>
	/// Remembers each button's original stroke the first time it is toggled, so deactivating
	/// restores the look defined in the layout.
	/// </summary>
	private readonly Dictionary<Border, (Brush Brush, double Thickness)> _knapKanter = new();

	private void SetToggleActive(Border knap, Microsoft.Maui.Controls.Shapes.Path ikon, bool aktiv)
	{
		// The cache is filled on the first call only. Later calls must not capture the highlighted
		// stroke as the original.
		if (!_knapKanter.TryGetValue(knap, out var oprindeligKant))
			oprindeligKant = _knapKanter[knap] = (knap.Stroke, knap.StrokeThickness);
		knap.Stroke = aktiv ? new SolidColorBrush(AktivRing) : oprindeligKant.Brush;
		knap.StrokeThickness = aktiv ? 3 : oprindeligKant.Thickness;
		_phoneToggles?.SetActive(knap, aktiv);
	}

	private async Task SetSatelliteAsync(bool on)
	{
		// The displayed state is whatever the map reports back, not the requested value, so a map
		// that refuses or lacks the function leaves the button off.
		var manuelSatellit = Clean(await Browser.EvaluateJavaScriptAsync(
			$"window.SeltabexMap && window.SeltabexMap.setManualSatellite ? window.SeltabexMap.setManualSatellite({(on ? "true" : "false")}) : false")) == "true";
		_satelliteOn = manuelSatellit;
		SetToggleActive(SatelliteToggleBorder, SatelliteToggleIcon, manuelSatellit);
		ShowActionStatus(manuelSatellit ? "MapPage_StatusSatellitTil" : "MapPage_StatusSatellitFra");
	}

	private void OnFollowBoatTapped(object? sender, TappedEventArgs e)
	{
		var foelger = _foelgerBaad;
		ShowIconMenu(FollowBoatBorder,
			new IconMenuOption("🎯", Seltabex.Display.Core.Strings.Get("MapPage_MenuFoelgBaad"), foelger, () => SetFollowBoatAsync(true)),
			new IconMenuOption("🗺️", Seltabex.Display.Core.Strings.Get("MapPage_MenuFoelgIkke"), !foelger, () => SetFollowBoatAsync(false)));
	}

	private async Task SetFollowBoatAsync(bool follow)
	{
		var foelger = _foelgerBaad;
		// toggleFollowBoat flips the mode, so it is called only when the wanted state differs.
		// Calling it with an equal state would invert it.
		if (foelger != follow)
		{
			foelger = Clean(await Browser.EvaluateJavaScriptAsync("window.SeltabexMap && window.SeltabexMap.toggleFollowBoat ? window.SeltabexMap.toggleFollowBoat() : false")) == "true";
			_foelgerBaad = foelger;
			SetToggleActive(FollowBoatBorder, FollowBoatIcon, foelger);
		}
		ShowActionStatus(foelger ? "MapPage_StatusFoelgerBaad" : "MapPage_StatusFoelgerIkke");
	}

	private async Task CheckMapUiStateAsync()
	{
		if (_loadedBaseUrl is null) return;
		string raw;
		// An empty string means the page offers no UI state yet; any script failure also leaves
		// the current values alone.
		try { raw = await Browser.EvaluateJavaScriptAsync("window.SeltabexMap && window.SeltabexMap.getUiState ? window.SeltabexMap.getUiState() : ''"); }
		catch { return; }
		if (string.IsNullOrEmpty(raw)) return;
		bool banner, chase;
		double hoejde;
		// All three properties must parse before any field changes. A missing or mistyped property
		// discards the whole reading.
		try
		{
			using var doc = JsonDocument.Parse(raw);
			banner = doc.RootElement.GetProperty("harborBanner").GetBoolean();
			chase = doc.RootElement.GetProperty("chaseCamera").GetBoolean();
			hoejde = doc.RootElement.GetProperty("harborBannerHeight").GetDouble();
		}
		catch (Exception) { return; }
		_harborBannerActive = banner;
		_harborBannerHeight = hoejde;
		ApplyNavPanelHarborMargin();
		ApplyMarinaTitleVisibility();
		// The orientation button is hidden while the chase camera is active.
		OrientationToggleBorder.IsVisible = !chase;
	}

	public void Reload()
	{
		if (_loadedBaseUrl is null) return;
		// Clearing reachability and the split toggle before the new source is set avoids carrying
		// state over from the old page.
		_mapToldReachable = null;
		ResetSplitToggle();
		Browser.Source = Seltabex.Display.Services.MapPageUrl.Build(_loadedBaseUrl, "maps-app/index.html", null, _api.BearerTokenValue, true);
		_chartToken.PageLoaded();
		// Track MMSIs are cleared because the reloaded page starts without any drawn tracks.
		_shownTrackMmsis.Clear();
	}

	private void OnRefreshTapped(object? sender, TappedEventArgs e) => Reload();

	private void OnCenterOnBoatTapped(object? sender, TappedEventArgs e)
	{
		Browser.EvaluateJavaScriptAsync("window.SeltabexMap && window.SeltabexMap.centerOnBoat();");
		ShowActionStatus("MapPage_StatusCentreret");
	}

	private void ShowActionStatusText(string text)
	{
		// Lifts the status text above the route action bar when it is visible and laid out. For
		// example, a browser 800 high with the bar at Y 700 gives 100 + 8 = 108.
		var topAfUdlæg = RouteActionBar.IsVisible && RouteActionBar.Height > 0 && Browser.Height > 0
			? Math.Max(0, Browser.Height - RouteActionBar.Y) + 8
			: 0.0;
		// The text is JSON-serialized so quotes and line breaks stay valid inside the script. The
		// offset is formatted invariantly so a comma decimal separator cannot break the call.
		CallMapAsync($"showActionStatus({JsonSerializer.Serialize(text)}, {Math.Round(topAfUdlæg).ToString(CultureInfo.InvariantCulture)});");
	}

	private void ShowActionStatus(string key) => ShowActionStatusText(Seltabex.Display.Core.Strings.Get(key));

	/// <summary>
	/// IsCurrent makes the label bold and adds a check mark. Disabled only dims the row; its tap
	/// still runs the action.
	/// </summary>
	private sealed record IconMenuOption(string Icon, string Text, bool IsCurrent, Func<Task> Action, bool Disabled = false);

	private enum IconMenuPlacement { LeftOfButton, BelowButton }

	/// <summary>
	/// The button whose menu is open, or null when the menu is closed. Tapping the same button
	/// again closes the menu instead of rebuilding it.
	/// </summary>
	private View? _iconMenuAnchor;

	private void ShowIconMenu(View anchor, params IconMenuOption[] options) =>
		ShowIconMenu(anchor, IconMenuPlacement.LeftOfButton, options);

	private void ShowIconMenuBelow(View anchor, params IconMenuOption[] options) =>
		ShowIconMenu(anchor, IconMenuPlacement.BelowButton, options);

	private void ShowIconMenu(View anchor, IconMenuPlacement placement, IconMenuOption[] options)
	{
		// Samme knap igen: klik lukker i stedet for at stable et nyt overlay ovenpå.
		if (_iconMenuAnchor == anchor)
		{
			CloseIconMenu();
			return;
		}

		// A menu opened from another button replaces the rows, so only one menu exists at a time.
		IconMenuOptions.Children.Clear();
		// Text and highlight colours follow the app's light or dark theme, read at the moment the
		// menu opens.
		var erLys = Application.Current?.RequestedTheme == AppTheme.Light;
		var tekstfarve = erLys ? Color.FromArgb("#0F1A2E") : Color.FromArgb("#E8EDF5");
		var markering = erLys ? Color.FromArgb("#D97706") : Color.FromArgb("#C8A96E");

		foreach (var valgmulighed in options)
		{
			var række = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = 30 }, new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = 24 } }, Padding = new Thickness(14, 12), ColumnSpacing = 8, BackgroundColor = Colors.Transparent, Opacity = valgmulighed.Disabled ? 0.4 : 1 };
			var ikon = new Label { Text = valgmulighed.Icon, FontSize = 18, TextColor = tekstfarve, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
			var tekst = new Label { Text = valgmulighed.Text, FontSize = 15, FontAttributes = valgmulighed.IsCurrent ? FontAttributes.Bold : FontAttributes.None, TextColor = tekstfarve, VerticalOptions = LayoutOptions.Center };
			var flueben = new Label { Text = valgmulighed.IsCurrent ? "✓" : "", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = markering, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
			Grid.SetColumn(ikon, 0);
			Grid.SetColumn(tekst, 1);
			Grid.SetColumn(flueben, 2);
			række.Children.Add(ikon);
			række.Children.Add(tekst);
			række.Children.Add(flueben);

			// Each row's action is captured in a local variable so each handler keeps its own
			// option.
			var handling = valgmulighed.Action;
			var tap = new TapGestureRecognizer();
			// The menu closes before the action is awaited, so a slow map call does not leave the
			// menu on screen.
			tap.Tapped += async (_, __) => { CloseIconMenu(); await handling(); };
			række.GestureRecognizers.Add(tap);
			IconMenuOptions.Children.Add(række);
		}

		_iconMenuAnchor = anchor;
		PlaceIconMenu(anchor, placement);
		IconMenuOverlay.IsVisible = true;
	}

	private void PlaceIconMenu(View anchor, IconMenuPlacement placement)
	{
		if (placement == IconMenuPlacement.BelowButton)
		{
			// The card is aligned so its right edge matches the button's right edge, plus 16. For
			// example, a parent 400 wide with the button at X 340 and width 44 gives 16 + 16 = 32.
			// Before layout the width is 0, so a plain 16 is used.
			var kortBredde = (anchor.Parent as VisualElement)?.Width ?? 0;
			var højreHjørnerOffset = kortBredde > 0
				? 16 + (kortBredde - (anchor.X + anchor.Width))
				: 16;
			// The card starts below the title overlay (at least 12) plus the button height and 10
			// of spacing.
			var titelOverlayOffset = Math.Max(12, MarinaSearchStack.Margin.Top);
			IconMenuCard.VerticalOptions = LayoutOptions.Start;
			IconMenuCard.Margin = new Thickness(0, titelOverlayOffset + anchor.Height + 10, højreHjørnerOffset, 0);
			return;
		}

		var hostHejde = FloatingButtonStack.Height;
		// The button's bottom edge is summed through each parent's Y up to the floating button
		// stack, giving its position inside that stack.
		var fraBundenAfKnapPanel = anchor.Y + anchor.Height;
		for (VisualElement? forælder = anchor.Parent as VisualElement; forælder is not null && forælder != FloatingButtonStack; forælder = forælder.Parent as VisualElement)
			fraBundenAfKnapPanel += forælder.Y;
		// The bottom margin puts the card's bottom level with the button's bottom. For example, a
		// stack 500 high and a button bottom of 120 give 16 + 380 = 396. The fixed right margin of
		// 70 keeps the card to the left of the buttons.
		var kasseBund = hostHejde > 0 ? 16 + (hostHejde - fraBundenAfKnapPanel) : 16;
		IconMenuCard.VerticalOptions = LayoutOptions.End;
		IconMenuCard.Margin = new Thickness(0, 0, 70, kasseBund);
	}

	private void CloseIconMenu()
	{
		IconMenuOverlay.IsVisible = false;
		_iconMenuAnchor = null;
	}

	private void OnIconMenuDismissTapped(object? sender, TappedEventArgs e) => CloseIconMenu();

	private async void OnOrientationToggleTapped(object? sender, TappedEventArgs e)
	{
		bool kursOp;
		// Only "course-up" counts as course-up. Any other reply shows north-up as current.
		try { kursOp = Clean(await Browser.EvaluateJavaScriptAsync("window.SeltabexMap && window.SeltabexMap.getOrientation ? window.SeltabexMap.getOrientation() : ''")) == "course-up"; }
		catch { return; }
		ShowIconMenu(OrientationToggleBorder,
			new IconMenuOption("🧭", Seltabex.Display.Core.Strings.Get("MapPage_MenuNordOp"), !kursOp, () => SetOrientationAsync(false)),
			new IconMenuOption("⬆️", Seltabex.Display.Core.Strings.Get("MapPage_MenuKursOp"), kursOp, () => SetOrientationAsync(true)));
	}

	private async Task SetOrientationAsync(bool courseUp)
	{
		// If the current orientation reads empty, a toggle is made to learn the state from its
		// return value. A second toggle follows whenever the result still differs from the wanted
		// mode.
		var nuværende = Clean(await Browser.EvaluateJavaScriptAsync("window.SeltabexMap ? window.SeltabexMap.getOrientation() : ''"));
		var næste = string.IsNullOrEmpty(nuværende)
			? Clean(await Browser.EvaluateJavaScriptAsync("window.SeltabexMap ? window.SeltabexMap.toggleOrientation() : ''"))
			: nuværende;
		if (næste != (courseUp ? "course-up" : "north-up"))
			næste = Clean(await Browser.EvaluateJavaScriptAsync("window.SeltabexMap ? window.SeltabexMap.toggleOrientation() : ''"));
		// The icon and status follow the orientation the map finally reports, which may differ
		// from the request.
		OrientationIcon.Data = næste == "course-up" ? MapIcons.PilOp : MapIcons.Kompas;
		ShowActionStatus(næste == "course-up" ? "MapPage_StatusKursOp" : "MapPage_StatusNordOp");
	}

	private void OnBrowserNavigated(object? sender, WebNavigatedEventArgs e)
	{
		if (e.Result == WebNavigationResult.Success)
		{
			_kortFejlede = false;
			Browser.IsVisible = true;
			WaitingForApiPanel.IsVisible = false;
			// A new page has none of the earlier layers or insets, so the remembered values are
			// reset and each push below sends again.
			_natVist = _fyrVist = _detaljerVist = null;
			_lastPushedAis = null;	// Ny side: første AIS-push skal altid faktisk ske.
			PushPositionAsync();
			PushAisTargetsAsync();
			// Setting the last-sent values to -1 makes the next inset and lift pushes differ from
			// any real value, so they are always sent.
			_sidstSendtTopInset = -1; PushTopInsetAsync();
			_sidstSendtBottomLift = -1; _sidstSendtScaleLeft = -1; PushBottomLiftAsync();
			PushSafetyMarkersAsync();
			_navigationRouteDrawn = null;
			return;
		}

		Browser.IsVisible = false;
		WaitingForApiPanel.IsVisible = true;
		// The flag keeps repeated failures from queuing more than one delayed reload.
		if (_kortFejlede) return;
		_kortFejlede = true;
		Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(10), () =>
		{
			// A successful load in the meantime clears the flag, so this reload is skipped.
			if (!_kortFejlede) return;
			_kortFejlede = false;
			Reload();
		});
	}

	private void OnBrowserNavigating(object? sender, WebNavigatingEventArgs e)
	{
		// Links with the app scheme are messages from the page. Each is cancelled so the web view
		// never tries to load it.
		if (e.Url.StartsWith("seamate-app://map-tapped", StringComparison.OrdinalIgnoreCase))
		{
			e.Cancel = true;
			// Tryk på kortet ovenpå et åbent søgepanel: skjul panelet.
			if (MarinaSearchPanel.IsVisible) CloseMarinaSearch();
			return;
		}

		if (e.Url.StartsWith("seamate-app://split-narrow", StringComparison.OrdinalIgnoreCase))
		{
			e.Cancel = true;
			OnSplitNarrowChanged(e.Url.EndsWith("on=1", StringComparison.Ordinal));
			return;
		}

		if (e.Url.StartsWith("seamate-app://marina", StringComparison.OrdinalIgnoreCase))
		{
			e.Cancel = true;
			OpenMarinaFromLinkAsync(e.Url);
			return;
		}

		if (e.Url.StartsWith("seamate-app://ais", StringComparison.OrdinalIgnoreCase))
		{
			e.Cancel = true;
			OpenAisTargetFromLinkAsync(e.Url);
			return;
		}

		if (e.Url.StartsWith("seamate-app://bridge", StringComparison.OrdinalIgnoreCase))
		{
			e.Cancel = true;
			OpenBridgeFromLinkAsync(e.Url);
			return;
		}

		// route-plan-edit must be tested before route-plan, because the shorter prefix also
		// matches the longer one.
		if (e.Url.StartsWith("seamate-app://route-plan-edit", StringComparison.OrdinalIgnoreCase))
		{
			e.Cancel = true;
			EnterRoutePlanEditingFromMap();
			return;
		}

		if (e.Url.StartsWith("seamate-app://route-plan", StringComparison.OrdinalIgnoreCase))
		{
			e.Cancel = true;
			StartRoutePlanFromLink(e.Url);
			return;
		}

		// Any other app-scheme link is cancelled and ignored.
		if (e.Url.StartsWith("seamate-app://", StringComparison.OrdinalIgnoreCase))
		{
			e.Cancel = true;
			return;
		}

		// Links til andre værter end kortets egen åbnes i systembrowseren.
		if (Uri.TryCreate(e.Url, UriKind.Absolute, out var url) &&
			(url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp) &&
			Uri.TryCreate(_loadedBaseUrl, UriKind.Absolute, out var forældretVært) &&
			!string.Equals(url.Host, forældretVært.Host, StringComparison.OrdinalIgnoreCase))
		{
			e.Cancel = true;
			Services.DebugLog.Write("Kort", "link ud: " + Services.DebugLog.Url(e.Url));
			MainThread.BeginInvokeOnMainThread(async () =>
			{
				try
				{
					// If the preferred browser cannot open the link, an external browser is tried.
					// A second failure is dropped silently.
					await Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(url, BrowserLaunchMode.SystemPreferred);
				}
				catch
				{
					try { await Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(url, BrowserLaunchMode.External); }
					catch { }
				}
			});
		}
	}

	// Åbner den bro, der står i et link i kortets tekst — "seamate-app://bridge?key=…".
	private async Task OpenBridgeFromLinkAsync(string url)
	{
		if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)) return;
		var query = ParseQueryString(parsed.Query);
		// A missing or empty key ends the handler without opening anything.
		if (!query.TryGetValue("key", out var key) || key.Length == 0) return;
		var detalje = await HentBroDetaljeAsync($"getBridgeDetail({JsonSerializer.Serialize(key)})");
		if (detalje is null) return;
		await MainThread.InvokeOnMainThreadAsync(() => VisBroSideAsync(detalje, fraKortet: true));
	}

	private async Task<Seltabex.Display.Models.BridgeDetail?> HentBroDetaljeAsync(string kald)
	{
		try
		{
			// The guard checks that getBridgeDetail exists, and the given call expression is
			// appended after window.SeltabexMap. The page returns URL-escaped JSON, which is
			// unescaped before deserializing. An empty reply or any failure gives null.
			var raw = Clean(await Browser.EvaluateJavaScriptAsync($"window.SeltabexMap && window.SeltabexMap.getBridgeDetail ? window.SeltabexMap.{kald} : ''"));
			if (raw.Length == 0) return null;
			return JsonSerializer.Deserialize<Seltabex.Display.Models.BridgeDetail>(Uri.UnescapeDataString(raw), Seltabex.Display.Models.BridgeDetail.Json);
		}
		catch { return null; }
	}

	private async Task VisBroSideAsync(Seltabex.Display.Models.BridgeDetail detalje, bool fraKortet)
	{
		// Blocks a second bridge page from opening while the modal push is still running. The flag
		// is cleared in finally once the push returns.
		if (_broSideAaben) return;
		_broSideAaben = true;
		try
		{
			var page = new BridgeDetailPage(detalje, fraKortet);
			// Showing a bridge on the map only asks the page to focus it by key; errors are
			// ignored.
			page.ShowOnMapRequested += async (_, d) =>
			{
				try { await Browser.EvaluateJavaScriptAsync($"window.SeltabexMap && window.SeltabexMap.focusBridge && window.SeltabexMap.focusBridge({JsonSerializer.Serialize(d.Key)});"); }
				catch { }
			};
			var NavigatorForKort = new NavigationPage(page);
			NavigationPage.SetHasNavigationBar(page, false);
			await Navigation.PushModalAsync(NavigatorForKort, animated: false);
		}
		finally
		{
			_broSideAaben = false;
		}
	}
}
