/*
 * Hosts the app's main screen: the constructor places the injected pages and overlays into their
 * hosts and subscribes UI refresh handlers to the data store, remote connection state, polling,
 * settings and chart-focus events. Handlers raised by these services mostly go through
 * MainThread.BeginInvokeOnMainThread before touching controls. Several flags coordinate the
 * handlers, such as SetupInProgress, which the wizard's visibility sets and the admin remote
 * handler reads, and _firstRun, which factory reset and remote connection change. The page also
 * docks or floats the top bar from the display size, sizes the tab bar columns from the enabled
 * tabs and width, and sends tab taps and chart requests to SwitchTab and the map page.
 */
namespace Seltabex.Display.Views;

using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Settings = Seltabex.Display.Pages.SettingsPage;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Starts true; the weather column gets width only while this is true and WeatherSqueezedOut
    /// has not hidden it.
    /// </summary>
    private bool _weatherTabVisible = true;
    private readonly HashSet<string> _shownRouteWeather = new();

    private readonly ShellyBleProvisioner _ble = new();

    // Shellys that could not be configured automatically
    private readonly HashSet<string> _skippedShellys = new(StringComparer.OrdinalIgnoreCase);

    // Shelly problems already reported, so they are not repeated
    private readonly HashSet<string> _reportedShellyProblems = new(StringComparer.OrdinalIgnoreCase);

    // Sensors the user has already answered the name prompt for
    private readonly HashSet<string> _answeredSensors = new();

    /// <summary>
    /// InitializeComponent runs first so the named controls exist before any handler or host
    /// assignment uses them, and each group of subscriptions is followed by an initial Refresh or
    /// Update call so the screen matches the store before the first event arrives.
    /// </summary>
    public MainPage(
        InstrumentsPage instrumentsPage,
        LightsPage lightsPage,
        WeatherPage weatherPage,
        MarinasPage marinasPage,
        MapPage mapPage,
        DataPollingService polling,
        LiveDataStore store,
        AlarmSoundService alarmSound,
        IApiClient api,
        ISettingsService settings,
        ChartFocusService chartFocus,
        IServiceProvider services
    )
    {
        InitializeComponent();
        _instrumentsPage = instrumentsPage;
        _lightsPage = lightsPage;
        _weatherPage = weatherPage;
        _marinasPage = marinasPage;
        _mapPage = mapPage;
        _polling = polling;
        _store = store;
        _alarmSound = alarmSound;
        _api = api;
        // Subscribes through the parameter before it is stored in _settings, so the handler is
        // attached as soon as construction reaches this point.
        settings.KeepScreenOnChanged += (_, _) => MainThread.BeginInvokeOnMainThread(UpdateKeepScreenOn);
        _settings = settings;
        _services = services;
        _chartFocus = chartFocus;
        // Marina and route requests share ShowMarinaOnChart and differ only in the flag: false
        // reveals the marina, true starts auto routing to it.
        chartFocus.MarinaRequested += (_, marina) => MainThread.BeginInvokeOnMainThread(() => ShowMarinaOnChart(marina, false));
        chartFocus.RouteRequested += (_, marina) => MainThread.BeginInvokeOnMainThread(() => ShowMarinaOnChart(marina, true));
        chartFocus.LocationRequested += (_, position) =>
            MainThread.BeginInvokeOnMainThread(() => ShowLocationOnChart(position.Item1, position.Item2));
        chartFocus.RouteBetweenRequested += (_, request) => MainThread.BeginInvokeOnMainThread(() => ShowRouteOnChart(request));

        // The settings overlay comes from the service container and lives in SettingsHost; on
        // close the host is made input transparent so taps reach the page beneath, the idle timer
        // restarts and the menu resumes if needed.
        _settingsOverlay = _services.GetRequiredService<Settings>();
        _settingsOverlay.Closed += (_, _) =>
        {
            SettingsHost.InputTransparent = true;
            ResetIdle();
            ResumeMenuIfBack();
        };
        SettingsHost.Content = _settingsOverlay;
        // When a modal closes, resume the menu if needed
        if (Application.Current is { } app)
        {
            // Only subscribes when an Application instance exists; otherwise modal pops do not
            // resume the menu.
            app.ModalPopped += (_, _) => MainThread.BeginInvokeOnMainThread(ResumeMenuIfBack);
        }

        // The host's input transparency follows the overlay's IsVisible, so a hidden overlay never
        // swallows touches meant for the page.
        _mapDataUpdate = new MapDataUpdateOverlay(api);
        _mapDataUpdate.Closed += (_, _) => ResetIdle();
        MapDataUpdateHost.Content = _mapDataUpdate;
        _mapDataUpdate.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Microsoft.Maui.Controls.VisualElement.IsVisible))
            {
                MapDataUpdateHost.InputTransparent = !_mapDataUpdate.IsVisible;
            }
        };
        // The update overlay is kept only in a local variable; afterwards it is reachable only
        // through UpdateFlowHost and the settings overlay's UpdateFlow property.
        var updateFlow = new UpdateFlowOverlay(api);
        updateFlow.Closed += (_, _) => ResetIdle();
        updateFlow.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Microsoft.Maui.Controls.VisualElement.IsVisible))
            {
                UpdateFlowHost.InputTransparent = !updateFlow.IsVisible;
            }
        };
        UpdateFlowHost.Content = updateFlow;
        _settingsOverlay.UpdateFlow = updateFlow;
        // Settings is closed without waiting for it to finish, and the map data overlay opens at
        // once with the status passed by the settings page.
        _settingsOverlay.MapDataUpdateRequested += (_, status) =>
        {
            _ = _settingsOverlay.CloseAsync();
            _mapDataUpdate.Show(status);
        };
        // Polling is stopped before the data is cleared and started again only after the in-app
        // state is reset; if Restart returns true the handler ends there, otherwise the page falls
        // back to first-run mode and shows the device search.
        _settingsOverlay.FactoryResetCompleted += async (_, _) =>
        {
            // Full reset: all data deleted — restart the app fresh
            await _settingsOverlay.CloseAsync();
            _polling.Stop();
            AppFactoryReset.ClearEverything();
            if (AppFactoryReset.Restart())
            {
                return;
            }

            _api.BaseUrl = null;
            _store.ForgetDevice();
            LicenseGate.HideGate();
            _firstRun = true;
            Welcome.ShowSearching();
            _polling.Start();
        };
        // Runs the wizard in preview mode, so the SetupInProgress handler below keeps
        // SetupInProgress false for it.
        _settingsOverlay.OnboardingPreviewRequested += (_, _) =>
        {
            // Demo walk-through, even if everything is already set up
            _ = _settingsOverlay.CloseAsync();
            _onboardingWizardActive = true;
            OnboardingWizard.ShowPreview();
            _ = PrefillOnboardingContactAsync();
        };
        // Refused while a real setup runs; a false result from AdminRemotePage counts as canceled,
        // and a false result from Connect shows the missing-login alert without leaving first-run
        // mode.
        _settingsOverlay.AdminRemoteRequested += async (_, _) =>
        {
            if (_remoteState.SetupInProgress)
            {
                await DisplayAlertAsync(Strings.Get("Main_Remote"), Strings.Get("Main_RemoteDuringSetup"), Strings.Get("Common_Ok"));
                return;
            }

            if (!await AdminRemotePage.ShowAsync(Navigation, _remote, OnlineApiBaseUrl))
            {
                return; // canceled
            }

            // Wait until the top modal is gone, then close Settings before connecting
            await VentTilModalErVaekAsync(Navigation.ModalStack.LastOrDefault() ?? this);
            _settingsOverlay.CloseAsync();
            if (!_remote.Connect(OnlineApiBaseUrl))
            {
                await DisplayAlertAsync(Strings.Get("Main_Remote"), Strings.Get("Main_MissingLogin"), Strings.Get("Common_Ok"));
                return;
            }

            _firstRun = false;
            UpdateRemoteBanner();
        };
        // Cancels the background setup download through its token source, if one exists, whenever
        // the wizard closes for any reason.
        OnboardingWizard.Closed += (_, _) =>
        {
            // Setup/wizard closed → cancel any download running in the background
            _setupDownloadCts?.Cancel();
            _onboardingWizardActive = false;
        };
        // After a 300 ms delay, the current local API URL is set as ignored so polling does not
        // reconnect to the local device while remote runs; if the remote connection fails the
        // ignore is cleared and the connection code is asked for at once.
        _services.GetRequiredService<AccessCodeService>().RemoteRequested += (_, _) =>
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(300);
                var codeService = _services.GetRequiredService<AccessCodeService>();
                _polling.IgnoredLocalUrl = _settings.GetApiBaseUrl(); // don't rediscover the local device
                if (!await ConnectRemoteAsync())
                {
                    // Remote connection failed → ask for the connection code right away
                    _polling.IgnoredLocalUrl = null;
                    await codeService.AskForConnectionCodeNowAsync();
                }

                UpdateRemoteBanner();
            });
        };
        _remote = _services.GetRequiredService<RemoteConnectionService>();
        _remoteState = _services.GetRequiredService<RemoteConnectionState>();
        // The banner is refreshed before the alert so it already shows the signed-out state while
        // the message is open.
        _remote.SignedOutByServer += async (_, _) =>
        {
            UpdateRemoteBanner();

            await DisplayAlert(
                Strings.Get("Main_Remote"),
                Strings.Get("Remote_SignedOutNotActivated"),
                Strings.Get("Common_Ok")
            );
        };
        // Shrinks the remote banner's padding and fonts on phones, such as 12 by 4 padding and
        // 11.5 point button text.
        if (ErTelefon)
        {
            // Phone: smaller remote banner to save space
            RemoteBanner.Padding = new Thickness(12, 4);
            RemoteBannerButton.Padding = new Thickness(10, 2);
            RemoteBannerButton.FontSize = 11.5;
            RemoteBannerDetail.FontSize = 11;
        }

        _remoteState.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(UpdateRemoteBanner);
        // Returns true, so the timer repeats every 30 s for the page's lifetime; it only redraws
        // the banner while remote so the elapsed time stays current.
        Dispatcher.StartTimer(
            TimeSpan.FromSeconds(30),
            () =>
            {
                if (_remoteState.IsRemote)
                {
                    UpdateRemoteBanner(); // refresh the "since" message
                }

                return true;
            }
        );
        _polling.OfferRemoteChanged += (_, _) => MainThread.BeginInvokeOnMainThread(UpdateRemoteBanner);
        UpdateRemoteBanner();

        // Repeats every 30 s until polling has started, then checks the version once, starts a
        // 30-minute repeating check and returns false to stop itself, so only one long timer is
        // ever created; for example, if polling starts at 70 s, checks run at 90 s and then every
        // 30 minutes.
        Dispatcher.StartTimer(
            TimeSpan.FromSeconds(30),
            () =>
            {
                if (!_pollingStarted)
                    return true;
                VersionGate.CheckAsync(_api);
                Dispatcher.StartTimer(TimeSpan.FromMinutes(30), () =>
                {
                    VersionGate.CheckAsync(_api);
                    return true;
                });
                return false;
            }
        );

        // Alarm changes refresh the banner, screensaver, man-overboard view, route weather alarm
        // and flow message together in one main-thread pass.
        _store.AlarmsUpdated += (_, _) =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                RefreshAlarmBanner();
                RefreshScreensaverStatus();
                RefreshManOverboard();
                CheckRouteWeatherAlarm();
                RefreshFlowMessage();
            });
        // DSC distress and incoming-call views receive the store's current call lists and position
        // on every update.
        _store.Updated += (_, _) =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                RefreshScreensaverStatus();
                RefreshManOverboard();
                CheckTripReady();
                DscDistress.Update(_store.DscCalls, _store.Position);
                IncomingCall.Update(_store.DscIncomingCalls);
            });
        // Initial pass so alarm, screensaver and man-overboard state is correct before the first
        // store event.
        RefreshAlarmBanner();
        RefreshScreensaverStatus();
        RefreshManOverboard();

        // The standby watcher also gets the remote state, while wake requests are forwarded to
        // WakeScreen with the reason the watcher gives.
        _screenWake = new ScreenWakeWatcher(_store);
        _screenStandby = new ScreenStandbyWatcher(_store, _remoteState);
        _screenWake.WakeRequested += (_, grund) => MainThread.BeginInvokeOnMainThread(() => WakeScreen(grund));
        _navigationMode = new NavigationModeService(_store);
        _store.ScanStatusChanged += (_, _) => RefreshScanBanner();
        RefreshScanBanner();
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(() => Screensaver.SetBoatName(_store.BoatName));
        Screensaver.SetBoatName(_store.BoatName);
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(UpdateTopBarIdentity);
        _remoteState.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(UpdateTopBarIdentity);
        UpdateTopBarIdentity();
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(RefreshLicenseGate);
        LicenseGate.ActivateRequested += OnActivateLicenseRequested;
        LicenseGate.RenewRequested += async (_, _) => await StartRenewalAsync();
        LicenseGate.TermsRequested += async (_, _) => await OpenAppTermsAsync();
        Welcome.LoginRequested += OnWelcomeLoginRequested;
        Welcome.CodeLoginRequested += OnWelcomeCodeLoginRequested;
        Welcome.HotspotConnected += OnWelcomeHotspotConnected;
        // _bleBusy is cleared in finally, so it is reset even if the search page throws; a null
        // result returns to the welcome choice screen.
        Welcome.BleSetupRequested += async (_, _) =>
        {
            // Mark BLE as busy while the setup search runs
            _bleBusy = true;
            BleSetupResult? result;
            try
            {
                result = await SeltabexBleSetupPage.ShowSearchAsync(Navigation, SendLoginCodeAsync);
            }
            finally
            {
                _bleBusy = false;
            }

            if (result == null)
            {
                Welcome.ShowChoice(); // canceled/failed → back to the choice screen
                return;
            }

            // New box configured → offer to set it up
            await OfferNewBoxAsync(result);
        };
        LicenseGate.CodeLoginRequested += OnLicenseGateCodeLoginRequested;
        LicenseGate.SignupRequested += OnLicenseGateSignupRequested;
        // Setup waits first for the device to finish preparing; if that wait fails, nothing
        // happens, and a failed setup returns to the license gate's choice screen.
        LicenseGate.SetupRequested += async (_, navn) =>
        {
            // Wait until the box is ready before setting it up
            if (!await WaitWhileSeltabexPreparingAsync())
            {
                return;
            }

            if (!await SeltabexBleSetupPage.ShowOverNetworkAsync(Navigation, _api, navn, SendLoginCodeAsync))
            {
                LicenseGate.ShowChoice(); // failed → back to the choice screen
                return;
            }

            // Fetch fresh data right away instead of waiting for the next poll
            await _polling.RefreshNowAsync();
        };
        LicenseGate.OtherSeltabexRequested += (_, _) => Welcome.ShowLoginFromGate();
        Welcome.BackToGateRequested += (_, _) => LicenseGate.ShowChoice();
        // Discovery failures reach the welcome screen only during first run and while no startup
        // notice is visible, and they carry the count of consecutive failed scans.
        _polling.DiscoveryFailed += (_, _) =>
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (_firstRun && !StartupNotice.IsVisible)
                    await Welcome.OnDiscoveryFailedAsync(_polling.ConsecutiveFailedScans);
            });
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(RefreshWelcome);
        // SetupInProgress is true only while the wizard is visible and not a preview; the admin
        // remote handler checks this flag.
        OnboardingWizard.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Microsoft.Maui.Controls.VisualElement.IsVisible))
            {
                _remoteState.SetupInProgress = OnboardingWizard.IsVisible && !OnboardingWizard.IsPreview;
            }
        };
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(RefreshOnboardingWizard);
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(RefreshDraftPrompt);
        _store.Updated += (_, _) =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_store.IsApiReachable)
                {
                    OnboardingWizard.NotifyApiReachable();
                }
            });
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(RefreshSensorNamePrompt);
        SensorNamePrompt.Responded += OnSensorNamePromptResponded;
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(RefreshWeatherTab);
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(RefreshLightsTab);
        _store.Updated += (_, _) =>
            MainThread.BeginInvokeOnMainThread(RefreshMediaTab);
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(UpdateScreensaverNowPlaying);
        _instrumentsPage.FullscreenModeChanged += OnInstrumentFullscreenModeChanged;
        _instrumentsPage.EditModeChanged += OnInstrumentEditModeChanged;
        _instrumentsPage.PageChanged += (_, _) => UpdateTopBarTitle();
        _mapPage.FullscreenModeChanged += OnMapFullscreenChanged;
        _mapPage.Menu = AppMenu;
        // The explicit call with false gives the menu tab its closed colours before the menu is
        // ever opened.
        AppMenu.OpenChanged += (_, open) => MainThread.BeginInvokeOnMainThread(() => OnMapSideMenuOpenChanged(this, open));
        OnMapSideMenuOpenChanged(this, false);
        _mapPage.BackTargetChanged += (_, _) => UpdateTopBarBack();
        AppTopBar.BackRequested += (_, _) => _mapPage.GoBack();
        AppTopBar.RemoteButtonClicked += (_, _) =>
        {
            OnRemoteBannerButtonClicked(null, EventArgs.Empty);
        };
        _mapPage.ChartPacksRequested += async (_, _) => await OpenChartPacksAsync();
        _instrumentsPage.MapCardTapped += (_, _) => SwitchTab(MainTab.Map);
        _instrumentsPage.SafetyRequested += async (_, _) => await OpenSafetyAsync();
        StartThemeSchedule();
        _settings.NightModeChanged += (_, _) => MainThread.BeginInvokeOnMainThread(ApplyNightMode);
        Loaded += (_, _) => ApplyNightMode(false);
        InstrumentsHost.Content = _instrumentsPage;

        TilpasNavbarTilSafeArea();
        // The width update is queued on the dispatcher instead of running inside the size-changed
        // callback.
        TabBarGrid.SizeChanged += (_, _) => Dispatcher.Dispatch(() => UpdateTabBarColumnWidths());
        UpdateTabBarColumnWidths();

        GenskabSidsteFane();

        // Top bar placement depends on screen size and orientation — re-evaluated on resize.
        SizeChanged += (_, _) => UpdateTopBarPlacement();
        UpdateTopBarPlacement();

        // Starts the idle timer last, after all hosts and handlers are in place.
        ResetIdle();
    }

    // ─── Top bar: docked or floating ────────────────────────────────
    // On a phone-sized screen in landscape the top bar floats in a corner;
    // otherwise it is docked as a full-width band.
    private void UpdateTopBarPlacement()
    {
        // Display sizes are in pixels; dividing by density gives device-independent units, for
        // example 2400 by 1080 px at density 2.625 is about 914 by 411.
        var display = DeviceDisplay.Current.MainDisplayInfo;
        // A density of zero or less means no usable display info, so placement is left unchanged
        // instead of dividing by it.
        if (display.Density <= 0)
        {
            return;
        }

        var width = display.Width / display.Density;
        var height = display.Height / display.Density;
        // Floats only when the short side is under PhoneShortSideDip and the screen is wider than
        // tall; in the example, 411 is compared with the threshold and 914 > 411 makes it
        // landscape.
        var floating = Math.Min(width, height) < PhoneShortSideDip && width > height;
        // Returns early when the mode has not changed, so repeated resizes do not reapply the
        // layout.
        if (floating == _topBarFloating)
        {
            return;
        }

        _topBarFloating = floating;
        // Floating moves the bar to grid row 2 and pins it top-right; docked returns it to row 0
        // stretched full width, and the back button state is reapplied afterwards.
        Grid.SetRow(AppTopBar, floating ? 2 : 0);
        AppTopBar.HorizontalOptions = floating ? LayoutOptions.End : LayoutOptions.Fill;
        AppTopBar.VerticalOptions = floating ? LayoutOptions.Start : LayoutOptions.Fill;
        AppTopBar.SetFloating(floating);
        UpdateTopBarBack();
    }

    // On iOS the tab bar's bottom padding is dropped.
    private void TilpasNavbarTilSafeArea()
    {
        // Other platforms keep the tab bar's padding unchanged.
        if (DeviceInfo.Current.Platform != DevicePlatform.iOS)
            return;

        var padding = TabBarGrid.Padding;
        TabBarGrid.Padding = new Thickness(padding.Left, padding.Top, padding.Right, 0);
    }

    /// <summary>
    /// Weather is only squeezed out when the media tab is enabled; a width of zero or less means
    /// the grid is not measured yet, so nothing is hidden.
    /// </summary>
    private bool WeatherSqueezedOut()
    {
        if (!_mediaTabEnabled || !_weatherTabVisible || TabBarGrid.Width <= 0)
        {
            return false;
        }

        // Counts columns as if weather stayed: the four fixed columns, lights if enabled, media
        // and weather; with lights on that is 7, so a 350-wide bar gives 50 per column to compare
        // with MinTabWidthDip.
        var equalColumns = 4 + (_lightsTabEnabled ? 1 : 0) + 1 + 1;
        return TabBarGrid.Width / equalColumns < MinTabWidthDip;
    }

    private void UpdateTabBarColumnWidths()
    {
        var squeezed = WeatherSqueezedOut();
        // Visibility is only changed when the squeezed result flips, but the column widths below
        // are applied on every call.
        if (squeezed != _weatherSqueezed)
        {
            // Too narrow: hide the weather tab
            _weatherSqueezed = squeezed;
            WeatherTabRoot.IsVisible = _weatherTabVisible && !squeezed;
        }

        // A zero-width column collapses a disabled tab; columns 0, 4, 5 and 6 always share the
        // width equally.
        var cols = TabBarGrid.ColumnDefinitions;
        cols[0].Width = GridLength.Star;
        cols[1].Width = _lightsTabEnabled ? GridLength.Star : new GridLength(0);
        cols[2].Width = _mediaTabEnabled ? GridLength.Star : new GridLength(0);
        cols[3].Width = _weatherTabVisible && !squeezed ? GridLength.Star : new GridLength(0);
        cols[4].Width = GridLength.Star;
        cols[5].Width = GridLength.Star;
        cols[6].Width = GridLength.Star;
    }

    // ─── Menu/top bar (menu corner) ───────────────────────────────────────────

    private void OnMapMenuTabTapped(object? sender, TappedEventArgs e)
    {
        ToggleAppMenu();
    }

    /// <summary>
    /// The indicator shows only while open; the icon and label use one accent colour when open,
    /// otherwise a muted colour that depends on the dark theme.
    /// </summary>
    private void OnMapSideMenuOpenChanged(object? sender, bool open)
    {
        MapMenuTabIndicator.IsVisible = open;
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        var color = open
            ? Color.FromArgb("#C8A96E")
            : dark ? Color.FromArgb("#5A6480") : Color.FromArgb("#8A9AB8");
        MapMenuTabIcon.Fill = new SolidColorBrush(color);
        MapMenuTabLabel.TextColor = color;
    }

    private void OnBoatTabTapped(object? sender, TappedEventArgs e)
    {
        SwitchTab(MainTab.Boat);
    }

    private void OnLightsTabTapped(object? sender, TappedEventArgs e)
    {
        SwitchTab(MainTab.Lights);
    }

    private void OnMediaTabTapped(object? sender, TappedEventArgs e)
    {
        SwitchTab(MainTab.Media);
    }

    private void OnWeatherTabTapped(object? sender, TappedEventArgs e)
    {
        // Taps are ignored until _weatherTabReady is set.
        if (!_weatherTabReady)
        {
            return; // tab not ready yet
        }

        SwitchTab(MainTab.Weather);
    }

    private void OnMarinaTabTapped(object? sender, TappedEventArgs e)
    {
        SwitchTab(MainTab.Marina);
    }

    private void OnMapTabTapped(object? sender, TappedEventArgs e)
    {
        SwitchTab(MainTab.Map);
    }

    // Shows a marina on the chart, or starts auto routing to it.
    private async void ShowMarinaOnChart(Marina marina, bool rute = false)
    {
        await CloseOverlayPagesAsync();
        SwitchTab(MainTab.Map);
        if (rute)
        {
            _mapPage.StartAutoRouteToMarina(marina);
        }
        else
        {
            _mapPage.RevealMarina(marina);
        }
    }

    // Shows a position on the chart.
    private async void ShowLocationOnChart(double latitude, double longitude)
    {
        await CloseOverlayPagesAsync();
        SwitchTab(MainTab.Map);
        _mapPage.RevealLocation(latitude, longitude);
    }
}
