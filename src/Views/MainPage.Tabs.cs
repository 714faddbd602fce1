using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using Colors = Microsoft.Maui.Graphics.Colors;
using Task = System.Threading.Tasks.Task;

namespace Seltabex.Display.Views;

public partial class MainPage : ContentPage
{
    private async void ShowRouteOnChart(RouteBetweenRequest rute)
    {
        // Lukker eventuelle overlays først — pushes ellers ovenpå
        // destinations-kortet, der derfor ikke var synligt længere.
        await CloseOverlayPagesAsync();
        // Passing true stores the map as the last tab.
        SwitchTab(MainTab.Map, true);
        _mapPage.StartAutoRouteBetween(rute);
    }

    private async void OnAssistantRequested(object? sender, EventArgs e)
    {
        var page = _services.GetRequiredService<AssistantPage>();
        var kort = new NavigationPage(page);
        NavigationPage.SetHasNavigationBar(page, false);
        await Navigation.PushModalAsync(kort);
    }

    private async Task CloseOverlayPagesAsync()
    {
        var nav = Navigation;
        // At most 10 pops, modal pages first, so a stack that refuses to shrink cannot loop
        // forever.
        for (var forsoeg = 0; forsoeg < 10 &&
            (nav.NavigationStack.Count > 1 || nav.ModalStack.Count > 0); forsoeg++)
        {
            try
            {
                if (nav.ModalStack.Count > 0)
                    await nav.PopModalAsync(false);
                else
                    await nav.PopAsync(false);
            }
            catch (InvalidOperationException ex)
            {
                DebugLog.Write("Navigation", $"Kunne ikke lukke en side før kortet: {ex.Message}");
                // Stop at the first refusal; later pops would fail the same way.
                break;
            }
        }
    }

    private void GenskabSidsteFane()
    {
        // A missing or unparsable preference (TryParse of null fails) starts on Boat.
        var sidste = Enum.TryParse<MainTab>(Preferences.Default.Get<string?>(LastTabKey, null), out var t) ? t : MainTab.Boat;
        SwitchTab(sidste, remember: false);
        // Kunne den sidste fane ikke vælges endnu, står den som ventende
        // og vælges, når den bliver tilgængelig.
        if (_activeTab != sidste) _ventendeFane = sidste;
    }

    private void ProevVentendeFane(MainTab tab)
    {
        // Only switches while the user is still on the Boat fallback. If they moved to another tab
        // meanwhile, the pending tab is ignored.
        if (_ventendeFane != tab || _activeTab != MainTab.Boat) return;
        _ventendeFane = null;
        SwitchTab(tab, remember: false);
    }

    private void SwitchTab(MainTab tab, bool remember = true)
    {
        if (remember)
        {
            // Vælger man selv en fane, er der ikke længere nogen ventende.
            _ventendeFane = null;
            // The tab is stored before the fallbacks below. A remembered Weather, Lights or Media
            // tab survives even when Boat is shown for now, so GenskabSidsteFane can wait for it.
            Preferences.Default.Set(LastTabKey, tab.ToString());
        }
        // Weather needs both: enabled in settings and a known position.
        if (tab == MainTab.Weather && (!_weatherTabVisible || !_weatherTabReady))
            tab = MainTab.Boat;
        // Lys- og medie-fanerne findes kun, når der er noget at vise — kaldes
        // der efter dem, kan de blive stående som et tomt sort felt.
        if (tab == MainTab.Lights && !_lightsTabEnabled) tab = MainTab.Boat;
        if (tab == MainTab.Media && !_mediaTabEnabled) tab = MainTab.Boat;
        // Forlader man kortfanen, må kortet ikke blive stående i fuldskærm.
        if (tab != MainTab.Map) _mapPage.SetFullscreen(false);
        _activeTab = tab;
        InstrumentsHost.IsVisible = tab == MainTab.Boat;
        LightsHost.IsVisible = tab == MainTab.Lights;
        if (tab == MainTab.Lights) _lightsPage.RefreshScenes();
        MediaHost.IsVisible = tab == MainTab.Media;
        WeatherHost.IsVisible = tab == MainTab.Weather;
        MarinaHost.IsVisible = tab == MainTab.Marina;
        MapHost.IsVisible = tab == MainTab.Map;
        _mapPage.IsActiveTab = tab == MainTab.Map;
        if (tab == MainTab.Map) _mapPage.OnTabActivated();
        UpdateTopBarBack();
        UpdateTabBarColumnWidths();
        _marinasPage.IsActiveTab = tab == MainTab.Marina;
        if (tab == MainTab.Marina) _marinasPage.OnTabActivated();
        if (_mediaView != null) _mediaView.IsActiveTab = tab == MainTab.Media;
        UpdateTabBarHighlight();
        UpdateTopBarTitle();
        ResetIdle();
        // The map tab handles idling itself, so the page timer stays stopped there.
        if (tab == MainTab.Map) _idleTimer?.Stop(); // Kort-fanen har sin egen timer
        UpdateKeepScreenOn();
    }

    /// <summary>
    ///     Den hvide topbar viser hvilken båd man har forbindelse til og hvilken
    ///     enhed man bruger — den var tom før, så man ikke kunne se det med et
    ///     hurtigt blik.
    /// </summary>
    private void UpdateTopBarIdentity()
    {
        // Fjernadgang viser det rigtige bådnavn; findes det ikke, bruges
        // det navn, appen selv kender.
        string? bagagerum;
        string? nummerplade;
        if (_remoteState.IsRemote)
        {
            // A remote name is only used when it is non-empty. Otherwise the locally known boat
            // name is shown.
            bagagerum = LiveDataStore.RigtigtBaadnavn(_remoteState.BoatName)
                is { Length: > 0 } rigtigt ? rigtigt : _store.BoatName;
            // No local network info leaves the plate empty.
            nummerplade = _remoteState.LocalNetwork?.DeviceName;
        }
        else
        {
            bagagerum = _store.BoatName;
            // Navnet på netværkets enhed hentes fra forbindelsen. İndtil det
            // er der, skal pladen ikke vises — ellers blinker den, mens siden
            // åbnes.
            nummerplade = _identityDeviceFor == _api.BaseUrl ? _identityDeviceName : null;
            _ = RefreshIdentityDeviceAsync();
        }
        AppTopBar.SetIdentity(bagagerum, nummerplade);

        // Samme identitet gøres tilgængelig for resten af appen.
        ConnectionIdentity.Set(bagagerum, nummerplade);
    }

    /// <summary>
    ///     Spørger forbindelsen efter enhedens navn. Et kald pr. forbindelse er
    ///     nok. Lykkes det ikke, prøves det igen efter en stund.
    /// </summary>
    private async Task RefreshIdentityDeviceAsync()
    {
        var url = _api.BaseUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        // Skip the call when this URL already has a name, or when the last try for it was less
        // than 30 seconds ago. Fields are set before the await, so a second call during the
        // request returns here.
        if (url == _identityDeviceFor &&
            (_identityDeviceName != null || DateTime.UtcNow - _identityTriedUtc < TimeSpan.FromSeconds(30))) return;
        _identityDeviceFor = url;
        _identityDeviceName = null;
        _identityTriedUtc = DateTime.UtcNow;

        (string DisplayUrl, string? DeviceName)? id = null;
        try { id = await _api.GetAccessIdentityAsync(); }
        catch { /* navnet er pynt — kan det ikke hentes, står pladen bare */ }
        // The result is dropped if the connection changed while waiting. The name would belong to
        // another box.
        if (string.IsNullOrWhiteSpace(id?.DeviceName) || _api.BaseUrl != url) return;

        _identityDeviceName = id.Value.DeviceName!.Trim();
        // Marshalled to the main thread because the continuation may not run there. The nested
        // call into this method returns at the guard above, because the name is now set.
        MainThread.BeginInvokeOnMainThread(UpdateTopBarIdentity);
    }

    private void UpdateTopBarTitle()
    {
        var titel = Strings.Get(_activeTab switch
        {
            MainTab.Lights => "Nav_Lights",
            MainTab.Media => "Nav_Media",
            MainTab.Weather => "Nav_Weather",
            MainTab.Marina => "Nav_Marina",
            MainTab.Map => "Nav_Map",
            _ => "Nav_Instruments"
        });
        // På Båd-fanen gælder den viste skærms titel — ikke fanens navn og
        // heller ikke den seneste skærm man rørte ved, hvis man har skiftet
        // side i strimlen.
        if (_activeTab is not (MainTab.Lights or MainTab.Media or MainTab.Weather or MainTab.Marina or MainTab.Map))
            titel = _instrumentsPage.CurrentPageTitle ?? "";
        AppTopBar.Title = titel;
    }

    private void UpdateTabBarHighlight()
    {
        var lys = Application.Current?.RequestedTheme == AppTheme.Dark;
        var guld = Color.FromArgb("#C8A96E");
        // The dark theme uses the lighter grey for unselected tabs.
        var normal = lys ? Color.FromArgb("#A3AECB") : Color.FromArgb("#8A9AB8");
        // Only Weather can be unavailable here. Lights and Media are hidden through their roots
        // instead.
        foreach (var (indikator, ikon, etiket, tab, tilgaengelig) in new[]
        {
            (BoatTabIndicator, BoatTabIcon, BoatTabLabel, MainTab.Boat, true),
            (LightsTabIndicator, LightsTabIcon, LightsTabLabel, MainTab.Lights, true),
            (MediaTabIndicator, MediaTabIcon, MediaTabLabel, MainTab.Media, true),
            (WeatherTabIndicator, WeatherTabIcon, WeatherTabLabel, MainTab.Weather, _weatherTabReady),
            (MarinaTabIndicator, MarinaTabIcon, MarinaTabLabel, MainTab.Marina, true),
            (MapTabIndicator, MapTabIcon, MapTabLabel, MainTab.Map, true)
        })
        {
            var valgt = _activeTab == tab;
            indikator.IsVisible = valgt;
            // An unavailable tab is dimmed even when it is the selected one.
            ikon.Fill = new SolidColorBrush(!tilgaengelig ? normal.WithAlpha(0.45f) : valgt ? guld : normal);
            ikon.Opacity = tilgaengelig ? 1.0 : 0.6;
            etiket.TextColor = !tilgaengelig ? normal.WithAlpha(0.5f) : valgt ? guld : normal;
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        UpdateKeepScreenOn();
        if (!_pollingStarted)
        {
            StartupNotice.Show();
            // Forklaringen på, hvorfor appen vil søge på det lokale netværk,
            // vises én gang, før noget andet går i gang.
            if (NetworkAccessIntroOverlay.ShouldShow(_settings))
            {
                NetworkIntro.ShowIntro();
                // Returning here also skips ResetIdle. OnNetworkIntroAcknowledged starts
                // everything and resets idle once the intro is accepted.
                return;
            }
            StartPollingAndContent();
        }
        ResetIdle();
    }

    private void StartPollingAndContent()
    {
        // Set first, so an OnAppearing during startup does not start polling a second time.
        _pollingStarted = true;
        // Oplysningerne om de tyske søkort hentes med det samme.
        StartupNotice.RefreshGermanChartAsync(_api);
        WatchForNewBoxesAsync();
        
        // First run means no stored API address and no stored remote credentials.
        _firstRun = _settings.GetApiBaseUrl() == null && !_remote.HasStoredCredentials;
        if (_firstRun)
        {
            // Ingen forbindelse er gemt endnu. Vises der ingenting, står
            // appen bare stille — og det var det første brugeren så.
            Welcome.ShowSearching();
            // Står opstartsbeskeden fremme, skal den ligge øverst, så
            // Velkommen ikke dækker den.
            if (StartupNotice.IsVisible)
            {
                // Keeps the startup notice above the Welcome overlay.
                StartupNotice.ZIndex = 1;
                StartupNotice.Acknowledged += (_, _) => AskPermissionsNowAsync();
            }
        }

        _polling.Start();
        // Er enheden på bådens eget hotspot, forbindes der med det samme.
        if (SeltabexHotspot.IsOnSeltabexHotspot())
            ConnectHotspotAtStartupAsync();
        RefreshChartPacksVisibleAsync();
        // Har vi fjernadgangs-legitimation og er vi ikke allerede på
        // fjernadgang, går vi dertil, medmindre båden selv svarer.
        if (_remote.HasStoredCredentials && !_remoteState.IsRemote)
            ConnectRemoteUnlessBoatAnswersAsync();

        LightsHost.Content = _lightsPage;
        // Fanernes indhold sættes først nu, hvor opstarten er i gang.
        _mediaView = _services.GetRequiredService<MediaView>();
        MediaHost.Content = _mediaView;
        // SwitchTab may already have run while _mediaView was null, so the flag is set here for
        // the tab chosen before startup.
        _mediaView.IsActiveTab = _activeTab == MainTab.Media;
        WeatherHost.Content = _weatherPage;
        MarinaHost.Content = _marinasPage;
        MapHost.Content = _mapPage;
        // Spørger ikke om tilladelser, mens opstartsbeskeden stadig står
        // foran.
        if (StartupNotice.IsVisible)
        {
            StartupNotice.Acknowledged += (_, _) => { AskPermissionsNowAsync(); StartShellyScanning(); };
            return;
        }
        AskPermissionsNowAsync();

        // Smart-stikkene findes ved en skanning i baggrunden.
        StartShellyScanning();
    }

    /// <summary>
    ///     Sand, mens en af de blokerende beskeder står fremme.
    /// </summary>
    private bool BlokerendeOverlayFremme =>
        StartupNotice.IsVisible || LicenseGate.IsVisible || Welcome.IsVisible;

    private void OnNetworkIntroAcknowledged(object? sender, EventArgs e)
    {
        _settings.SetLocalNetworkIntroShown(true);
        StartPollingAndContent();
        ResetIdle();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _idleTimer?.Stop();
    }

    protected override bool OnBackButtonPressed()
    {
        // Back closes the innermost layer first: settings, then menu, then the map's own back
        // step, then fullscreen. Only then does the page handle it.
        if (_settingsOverlay.IsShown) { _ = _settingsOverlay.BackAsync(); return true; }
        if (AppMenu.IsOpen) { _ = AppMenu.CloseAsync(); return true; }
        // Samme vej som kortets tilbagepil, ikke hele siden.
        if (_activeTab == MainTab.Map && _mapPage.BackTitle != null)
        {
            _mapPage.GoBack();
            return true;
        }
        if (_mapPage.IsFullscreen) { _mapPage.SetFullscreen(false); return true; }
        return base.OnBackButtonPressed();
    }

    private void RefreshScanBanner()
    {
        var status = _store.ScanStatusText;
        ScanStatusBanner.IsVisible = !string.IsNullOrEmpty(status);
        ScanStatusLabel.Text = status;
    }

    private void RefreshAlarmBanner()
    {
        // Shore power alarms only count when their sound is enabled. All other alarms always
        // count.
        var aktive = _store.ActiveAlarms.Where(a => a.SoundEnabled || !a.Key.StartsWith("shorepower", StringComparison.Ordinal)).ToList();
        // The signature is the comma-joined keys in list order. Any added, removed or reordered
        // alarm gives a new one.
        var signatur = string.Join(",", aktive.Select(a => a.Key));
        if (signatur != _lastAlarmSignature)
        {
            // Nye alarmer skal igennem igen, uanset hvad du lukkede før.
            _lastAlarmSignature = signatur;
            _dismissedAlarmSignature = null;
        }
        // The banner stays hidden only while the exact dismissed set is still active.
        AlarmBanner.IsVisible = aktive.Count > 0 && signatur != _dismissedAlarmSignature;
        AlarmBannerLabel.Text = string.Join("   •   ", aktive.Select(a => $"{a.Type}: {a.Message}"));
    }

    private async Task TurnScreenOffAsync()
    {
        if (await ScreenPower.TryTurnOffAsync()) return;

        // Kan skærmen ikke slukkes, dækkes den af et sort overlay, og
        // lysstyrken skrues ned.
        ScreenOffOverlay.IsVisible = true;
        ScreenPower.SetDimmed(true);
    }

    private void OnScreenOffOverlayTapped(object? sender, TappedEventArgs e)
    {
        HideScreenOffOverlay();
    }

    private void HideScreenOffOverlay()
    {
        if (!ScreenOffOverlay.IsVisible) return;
        ScreenOffOverlay.IsVisible = false;
        ScreenPower.SetDimmed(false);
        ResetIdle();
    }

    /// <summary>
    /// Skærmene om bord kan kun tændes fra en telefon, der er på bådens
    /// eget netværk, og kun når der er skærme, der kan tændes.
    /// </summary>
    private bool CanWakeScreensFromHere =>
        DeviceInfo.Idiom == DeviceIdiom.Phone
        && !_remoteState.IsRemote
        && _store.IsApiReachable
        && _store.Screens is { Wakeable: > 0 };

    private async Task WakeScreensOnBoardAsync()
    {
        var woken = await _api.WakeScreensAsync(_settings.GetOrCreateDeviceId());
        // Null means the request failed. Exactly one screen uses the singular text.
        var tekst = woken is null ? Strings.Get("Screens_WakeFailed")
            : woken == 1 ? Strings.Get("Screens_WokenOne")
            : Strings.Format("Screens_WokenMany", woken);
        await DisplayAlertAsync(Strings.Get("Nav_WakeScreens"), tekst, Strings.Get("Common_Ok"));
    }

    private void WakeScreen(string grund)
    {
        DebugLog.Write("Skærm", $"Tænder skærmen: {grund}");
        HideScreenOffOverlay();
        ScreenPower.WakeUp();
    }

    private void RefreshManOverboard()
    {
        ManOverboard.Update(_store.ManOverboard, _store.Position);
    }

    private async void OnManOverboardCancelRequested(object? sender, EventArgs e)
    {
        await _api.ClearManOverboardAsync();
    }

    private async void OnIncomingCallDismissRequested(object? sender, string id)
    {
        ResetIdle();
        await _api.DismissDscCallAsync(id);
    }

    private async void OnDscDismissRequested(object? sender, long mmsi)
    {
        _alarmSound.MuteCurrent();
        await _api.DismissDscAsync(mmsi);
    }

    private void OnDscShowOnMapRequested(object? sender, DscDistressCall call)
    {
        // Both coordinates are needed; a call without a full position does nothing.
        if (call.Latitude is not double lat || call.Longitude is not double lon) return;
        SwitchTab(MainTab.Map, true);
        _mapPage.RevealLocation(lat, lon);
    }

    private void OnMuteAlarmSoundTapped(object? sender, TappedEventArgs e)
        => _alarmSound.MuteCurrent();

    private void RefreshFlowMessage()
    {
        // Wakes only on the change from hidden to visible, not on every refresh while the message
        // stays up.
        var foer = FlowMessage.IsVisible;
        FlowMessage.Update(_store.ActiveAlarms);
        if (FlowMessage.IsVisible && !foer)
        {
            // En ny fuldskærmsbesked skal kunne ses, så skærmen tændes.
            WakeScreen("fuldskærmsbesked fra et flow");
        }
    }

    private async void OnFlowMessageDismissRequested(object? sender, string key)
    {
        ResetIdle();
        try { await _api.DismissAlarmAsync(key); }
        catch { /* besked og alarm ryddes, uanset om kaldet når hen */ }
    }

    /// <summary>
    ///   Sand, mens vejrvagtens dialog står åben.
    /// </summary>
    private bool _routeWeatherOpen;

    private async void CheckRouteWeatherAlarm()
    {
        // Vejrvagtens alarm.
        var alarm = _store.ActiveAlarms.FirstOrDefault(a => a.Key.StartsWith("routeweather:", StringComparison.Ordinal));
        // Hver alarm vises kun én gang, og der står aldrig to dialoger
        // åbne på samme tid.
        if (alarm is null || _routeWeatherOpen || !_shownRouteWeather.Add(alarm.Key)) return;
        _routeWeatherOpen = true;
        try
        {
            var warning = await _api.GetRouteWeatherWarningAsync();
            // Warnings that already have an answer are not asked again.
            if (warning is null || warning.Answer is not null) return;

            var vil = await RouteWeatherDialog.ShowAsync(warning);
            if (vil is null) return;   // lukket udenfor: forslaget bliver stående

            await _api.AnswerRouteWeatherAsync(warning.Id, vil.Value);
            // Routing happens only on yes, with a harbour in the warning and a marina found for
            // it.
            if (vil.Value && warning.Harbour is { } h &&
                await _api.GetMarinaAsync(h.MarinaId) is { } marina)
                _chartFocus.RouteToMarina(marina);
        }
        catch (Exception ey)
        {
            // Nettet var væk over dialogen — skal ikke stoppe vejret.
            DebugLog.Write("Vejrvagt", $"dialogen fejlede: {ey.Message}");
        }
        finally { _routeWeatherOpen = false; }
    }

    private async void OnAlarmBannerTapped(object? sender, TappedEventArgs e)
    {
        ResetIdle();
        // Alarmerne vises samlet på alarmsiden.
        await AlarmsPage.ShowAsync(Navigation, _api, _remoteState.IsRemote);
    }

    private void OnCloseAlarmBannerTapped(object? sender, TappedEventArgs e)
    {
        // Dismissing records the current set. RefreshAlarmBanner shows the banner again as soon as
        // the set changes.
        _dismissedAlarmSignature = _lastAlarmSignature;
        AlarmBanner.IsVisible = false;
        // Alarmsoundet skal også stoppe — ellers fortsatte det i lommen,
        // mens grænsefladen var lukket.
        _alarmSound.MuteCurrent();
    }

    private void RefreshScreensaverStatus()
    {
        var mode = _store.AlarmSettings?.Mode ?? BoatMode.Home;
        double? distance = null;
        // Distance from the geofence centre is only computed when anchored with both centre
        // coordinates and a position. Otherwise it stays null.
        if (mode == BoatMode.Anchored &&
            _store.AlarmSettings?.Geofence.CenterLatitude is double lat &&
            _store.AlarmSettings?.Geofence.CenterLongitude is double lon &&
            _store.Position is { } p)
            distance = GeoMath.HaversineMeters(lat, lon, p.LatitudeDegrees, p.LongitudeDegrees);
        Screensaver.SetMode(mode, distance);
    }

    private void RefreshWeatherTab()
    {
        // Slået fra i administrationen betyder, at fanen er helt væk; uden
        // position kan den ikke vælges.
        var vejrVisning = _store.WeatherSettings is not { Enabled: false };
        var harGps = _store.Position is not null;
        // Nothing to do unless visibility or GPS readiness changed.
        if (vejrVisning == _weatherTabVisible && harGps == _weatherTabReady) return;
        _weatherTabVisible = vejrVisning;
        _weatherTabReady = harGps;
        // The tab root also stays hidden while _weatherSqueezed is set.
        WeatherTabRoot.IsVisible = vejrVisning && !_weatherSqueezed;
        UpdateTabBarHighlight();
        UpdateTabBarColumnWidths();
        if (!vejrVisning || !harGps)
        {
            // Fanen forsvinder under en — gå tilbage til Båd ellers forbliver siden usynlig.
            if (_activeTab == MainTab.Weather)
                SwitchTab(MainTab.Boat, remember: false);
        }
        // Bliver fanen først klar nu, vælges den, hvis den stod som ventende.
        if (vejrVisning && harGps) ProevVentendeFane(MainTab.Weather);
    }

    private bool _mediaTabEnabled;

    private void RefreshMediaTab()
    {
        // Medie-fanen kun, når der faktisk er mindst en medie kilde — ellers
        // står der et halvt tomt ikon i fanelinjen.
        var nu = _store.MediaPlayers.Count > 0;
        if (nu == _mediaTabEnabled) return;
        _mediaTabEnabled = nu;
        MediaTabRoot.IsVisible = nu;
        UpdateTabBarColumnWidths();
        if (!nu && _activeTab == MainTab.Media) { SwitchTab(MainTab.Boat, remember: false); return; }
        // Kommer medierne først nu, vælges fanen, hvis den stod som ventende.
        if (nu) ProevVentendeFane(MainTab.Media);
    }

    private void UpdateScreensaverNowPlaying()
    {
        // Kun den første kilde vises. Er den slukket eller lydløs, eller
        // spiller den ikke, vises intet.
        var kilde = _store.MediaPlayers.FirstOrDefault();
        // PowerOn and Muted are nullable. Unknown counts as on and not muted. A radio source is
        // shown even when not playing.
        if (kilde is null || kilde.PowerOn == false || kilde.Muted == true ||
            (!kilde.IsPlaying && !kilde.IsRadio))
        {
            Screensaver.SetNowPlaying(null, null, false);
            return;
        }

        if (kilde.IsRadio)
        {
            // Stationens navn vises øverst og frekvensen som undertekst.
            var frekvens = kilde.TunerFrequencyHz is { } hz
                ? (kilde.TunerBand == "AM" ? $"{hz / 1000.0:0} kHz" : $"{hz / 1000000.0:0.0} MHz")
                : null;
            // Heading falls back from title to source name to frequency. The frequency is only a
            // subtitle when a title exists, so it is never shown twice.
            Screensaver.SetNowPlaying(kilde.Title ?? kilde.CurrentSourceName ?? frekvens,
                kilde.Title is null ? null : frekvens, true);
        }
        else
        {
            Screensaver.SetNowPlaying(kilde.Title, kilde.Artist, true);
        }
    }

    private void RefreshLightsTab()
    {
        var nu = _store.ShellyDevices.Count > 0;
        if (nu == _lightsTabEnabled) return;
        _lightsTabEnabled = nu;
        LightsTabRoot.IsVisible = nu;
        UpdateTabBarColumnWidths();
        if (!nu && _activeTab == MainTab.Lights) SwitchTab(MainTab.Boat, remember: false);
        if (nu) ProevVentendeFane(MainTab.Lights);
    }

    private void RefreshLicenseGate()
    {
        var license = _store.License;
        // På fjernadgang, mens den lokale adresse ignoreres, kan licensen
        // stå som ikke aktiveret uden at være det — så vises spærringen ikke.
        bool hensat =
            _remoteState.IsRemote &&
            _polling.IgnoredLocalUrl != null &&
            license is { IsActivated: false };
        
        if (license is not null && !license.IsValid && !hensat)
        {
            LicenseGate.SetExpired(
                license.IsActivated &&
                license.ExpiresUtc is { } expires && expires <= DateTime.UtcNow);
            LicenseGate.ShowGate();
            _ = RefreshGateDeviceAsync();
        }
        else
        {
            LicenseGate.HideGate();
        }

        // Runs whether or not the gate is shown.
        RefreshRenewalBanner();
    }
}
