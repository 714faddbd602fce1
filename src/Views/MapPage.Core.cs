/*
 * Builds part of the map view: the side-menu items that take over from the map's own buttons, the
 * route-plan panel header, the alternative-navigation toggle, dragging and clamping of the weather
 * panel, and the constructor that wires the store, API and layout events together. Menu items
 * carry lambdas for IsOn and Disabled, so anchor mode and the cached alt-nav state are read when
 * the menu evaluates them, not when the list is built. The constructor subscribes to events first
 * and then runs remote visibility, side-menu setup, a store refresh and the layout passes in that
 * order. The weather panel's offset is stored in preferences and clamped into its parent on every
 * drag step.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Seltabex.Display.Controls;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Seltabex.Display.Core;
using Plugin.Maui.Audio;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Readers;
using Microsoft.Maui.Controls.Shapes;
using Geometry = Microsoft.Maui.Controls.Shapes.Geometry;
using CommunityToolkit.Mvvm.Messaging;

namespace Seltabex.Display.Views;

public partial class MapPage :ContentView {
    // Ruteplanens titel i et bånd øverst i panelet, med en lukkeknap til højre.
    private View SailBandHeader() {
        // The title copies RoutePlanTitleLabel's text once, when the band is built; it is a plain
        // assignment, not a binding.
        _sailBandTitle = new Label {
            Text = RoutePlanTitleLabel.Text,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            MaxLines = 2,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center
        };
        // The first colour applies to the light theme and the second to the dark theme, following
        // the SetAppThemeColor argument order.
        _sailBandTitle.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
        var x = new Label {
            Text = "✕",
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(8, 0, 0, 0)
        };
        x.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6880"), Color.FromArgb("#8A9AB8"));
        x.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(CloseRoutePlanPanel) });
        var band = new Grid();
        // The star column takes the remaining width, so a long title is cut to two lines while the
        // auto-sized close glyph keeps its full width.
        band.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        band.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        band.Add(_sailBandTitle, 0, 0);
        band.Add(x, 1, 0);
        return band;
    }

    public Seltabex.Display.Controls.SideMenu Menu {
        get; set;
    }

    /// <summary>Lukker sidepanelet.</summary>
    private void CloseSideMenu()
        => Menu?.CloseAsync();

    private void InitSideMenu() {
        // Sidepanelet overtager kortknapperne — de skjules. Fuldskærm forbliver
        // en synlig genvej på kortet.
        foreach (var v in new View[] {
            MarkSoundingBorder, AisToggleBorder, AisListBorder, SatelliteToggleBorder,
            RoutePlanToggleBorder, AnchorToggleBorder, LaylinesToggleBorder,
            RefreshBorder, MapToolsMenuButton, WeatherToggleBorder, SoundingToggleBorder
        }) {
            v.IsVisible = false;
        }
        // Fullscreen is forced visible even though its sibling buttons are hidden, and the split
        // toggle is offered only when IsPhone is false.
        FullscreenToggleBorder.IsVisible = true;
        SplitToggleBorder.IsVisible = !IsPhone;
    }

    private static bool IsPhone {
        get {
            var display = DeviceDisplay.Current.MainDisplayInfo;
            // The shorter screen side in device-independent units must be under 600; for example
            // 1080 px at density 2.75 gives about 393, so it counts as a phone. A density of 0
            // returns false instead of dividing by zero.
            return display.Density > 0
                && System.Math.Min(display.Width, display.Height) / display.Density < 600;
        }
    }

    /// <summary>Kortpanelets indhold: visningsmuligheder og handlinger.</summary>
    public IReadOnlyList<SideMenuItem> MapSettingsItems() {
        // I remote-tilstand viser panelet kun visningsmuligheder, ikke kommandoerne.
        bool remote = _remote.IsRemote;
        // Layers and Routes have no action of their own; passing LayerItems and RouteItems as
        // Children makes them parent entries that open sub-lists.
        var items = new List<SideMenuItem> {
            new(Strings.Get("MapMenu_Layers"), IconLayers, Action: null,
                Children: LayerItems, Hint: Strings.Get("MapMenu_LayersHint")),
            new(Strings.Get("MapMenu_Routes"), IconRoute, Action: null,
                Children: RouteItems),
        };
        if (!remote) {
            // The toggle sets the opposite of the current anchored state. It is disabled only when
            // there is no position for anchor watch and the boat is not already anchored, so an
            // active watch can always be switched off.
            items.Add(new SideMenuItem(Strings.Get("MapMenu_AnchorWatch"), IconAnchor,
                () => SetAnchorWatchAsync(_store.AlarmSettings?.Mode != BoatMode.Anchored),
                IsOn: () => _store.AlarmSettings?.Mode == BoatMode.Anchored,
                Disabled: () => !HarPositionTilAnkervagt
                    && _store.AlarmSettings?.Mode != BoatMode.Anchored,
                Hint: Strings.Get("MapMenu_AnchorWatchHint")));
            items.Add(new SideMenuItem(Strings.Get("MapPage_MenuLavLodskud"), IconMarkDepth,
                MarkSoundingAsync, Hint: Strings.Get("MapMenu_MarkDepthHint")));
            // The alt-nav state is refreshed without waiting, so this item is built from the
            // cached _altNavOn. The hint key is chosen once here, while IsOn and Disabled are
            // re-read on each evaluation.
            _ = RefreshAltNavAsync();
            items.Add(new SideMenuItem(Strings.Get("MapMenu_AltNav"), IconSatellite,
                AltNavFromMenuAsync,
                IsOn: () => _altNavOn == true,
                Disabled: () => _altNavOn == null,
                Hint: Strings.Get(_altNavOn == null
                    ? "MapMenu_AltNavUnavailable" : "MapMenu_AltNavHint")));
        }
        // Fullscreen and reload are offered in both modes; the synchronous calls return a
        // completed task to fit the asynchronous action signature.
        items.Add(new SideMenuItem(Strings.Get("MapMenu_FullScreen"), IconFullscreen,
            () => { SetFullscreen(!IsFullscreen); return Task.CompletedTask; }));
        items.Add(new SideMenuItem(Strings.Get("MapMenu_Reload"), IconRefresh,
            () => { Reload(); return Task.CompletedTask; }));
        return items;
    }

    /// <summary>Laylines til og fra samt valg af vendevinkel.</summary>
    private IReadOnlyList<SideMenuItem> LaylineItems() => [
        new SideMenuItem(Strings.Get("MapMenu_Laylines"), null,
            () => SetLaylinesAsync(!LaylinesOn),
            IsOn: () => LaylinesOn),
        new SideMenuItem(Strings.Format("MapPage_MenuVendevinkel", 40), null,
            () => SetTackAngleAsync(40), null, null,
            () => TackAngle == 40),
        new SideMenuItem(Strings.Format("MapPage_MenuVendevinkel", 45), null,
            () => SetTackAngleAsync(45), null, null,
            () => TackAngle == 45),
        new SideMenuItem(Strings.Format("MapPage_MenuVendevinkel", 50), null,
            () => SetTackAngleAsync(50), null, null,
            () => TackAngle == 50),
    ];

    /// <summary>Opret en ny rute eller åbn rutearkivet.</summary>
    private IReadOnlyList<SideMenuItem> RouteItems() => [
        new SideMenuItem(Strings.Get("MapPage_MenuOpretRute"), IconNewRoute, OpretNyRuteAsync),
        new SideMenuItem(Strings.Get("MapPage_MenuRuteArkiv"), IconRouteArchive, AabnRuteArkivAsync),
    ];

    /// <summary>Henter om den alternative navigation er slået til, og opdaterer panelet ved ændring.</summary>
    private async Task RefreshAltNavAsync() {
        // A null result is handled as unavailable elsewhere in this code. The cache and the menu
        // are touched only when the value actually changes, and the refresh is posted to the main
        // thread.
        bool? aktiv = await _api.GetAltNavActiveAsync(default);
        if (aktiv == _altNavOn) {
            return;
        }
        _altNavOn = aktiv;
        MainThread.BeginInvokeOnMainThread(() => Menu?.Refresh());
    }

    /// <summary>Slår den alternative navigation til eller fra efter bekræftelse.</summary>
    private async Task AltNavFromMenuAsync() {
        // The state is read fresh rather than taken from _altNavOn, so the dialog matches the
        // current state. A null result shows the unavailable status and changes nothing.
        bool? aktiv = await _api.GetAltNavActiveAsync(default);
        if (aktiv == null) {
            ShowActionStatus("MapMenu_AltNavUnavailable");
            return;
        }
        // The requested state is the opposite of the current one: if it is active (true), tilSlaa
        // is false and the "Off" texts are shown.
        bool tilSlaa = !aktiv.Value;
        var side = VaertsSide();
        // Without a host page there is nowhere to show the confirmation, so the method returns
        // silently.
        if (side == null) {
            return;
        }
        bool bekraeftet = await side.DisplayAlertAsync(
            Strings.Get(tilSlaa ? "MapMenu_AltNavOnTitle" : "MapMenu_AltNavOffTitle"),
            Strings.Get(tilSlaa ? "MapMenu_AltNavOnText" : "MapMenu_AltNavOffText"),
            Strings.Get(tilSlaa ? "MapMenu_AltNavOnConfirm" : "MapMenu_AltNavOffConfirm"),
            Strings.Get("Common_Cancel"));
        if (!bekraeftet) {
            return;
        }
        // The cache changes only when the set call reports success; on failure a status is shown,
        // and the menu is refreshed in both cases.
        if (await _api.SetAltNavAsync(tilSlaa, default)) {
            _altNavOn = tilSlaa;
        } else {
            ShowActionStatus("MapMenu_AltNavFailed");
        }
        Menu?.Refresh();
    }

    private void OnWeatherPanelPanUpdated(object sender, PanUpdatedEventArgs e) {
        switch (e.StatusType) {
            case GestureStatus.Started:
                // The translation at the start of the gesture is kept as the base for platforms
                // that do not use the live value.
                _vejrPanelStartX = WeatherPanel.TranslationX;
                _vejrPanelStartY = WeatherPanel.TranslationY;
                break;
            case GestureStatus.Running:
                // On Android the current translation is used as the base, while other platforms
                // add the gesture's total movement to the value captured at Started; in both cases
                // the result passes through KlemVejrPanel.
                double basisX = DeviceInfo.Platform == DevicePlatform.Android
                    ? WeatherPanel.TranslationX : _vejrPanelStartX;
                double basisY = DeviceInfo.Platform == DevicePlatform.Android
                    ? WeatherPanel.TranslationY : _vejrPanelStartY;
                (double x, double y) = KlemVejrPanel(basisX + e.TotalX, basisY + e.TotalY);
                WeatherPanel.TranslationX = x;
                WeatherPanel.TranslationY = y;
                break;
            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                // The final offset is saved when the drag ends or is cancelled; a failing
                // preference write is ignored and leaves the panel where it is.
                try {
                    Preferences.Default.Set(VejrPanelXKey, WeatherPanel.TranslationX);
                    Preferences.Default.Set(VejrPanelYKey, WeatherPanel.TranslationY);
                } catch {
                }
                break;
        }
    }

    private void HoldVejrPanelInde() {
        // The flag makes the saved offset load only once per page instance, so later calls do not
        // overwrite the position of a panel that has been dragged since.
        if (!_vejrPanelPlaceringHentet) {
            // Den gemte placering hentes én gang.
            _vejrPanelPlaceringHentet = true;
            try {
                WeatherPanel.TranslationX = Preferences.Default.Get(VejrPanelXKey, 0d);
                WeatherPanel.TranslationY = Preferences.Default.Get(VejrPanelYKey, 0d);
            } catch {
            }
        }
        // Before the first measure the clamp is posted to the dispatcher once; if the panel is
        // still unmeasured when it runs, no clamp happens on that pass.
        if (WeatherPanel.Width <= 0) {
            // Panelet er endnu ikke målt — klemmes, når det er.
            Dispatcher.Dispatch(() => {
                if (WeatherPanel.Width > 0) {
                    ClampWeatherPanel();
                }
            });
            return;
        }
        ClampWeatherPanel();
    }

    /// <summary>Klemmer vejrpanelets forskydning, så panelet bliver inden for kortets ramme.</summary>
    private (double X, double Y) KlemVejrPanel(double x, double y) {
        // Without a measured parent or panel the limits cannot be computed, so the requested
        // offset is returned unchanged.
        if (WeatherPanel.Parent is not VisualElement veksel || veksel.Width <= 0 || WeatherPanel.Width <= 0) {
            return (x, y);
        }

        const double halvsværm = 4;
        // Example: with a parent 400 wide, panel X 100 and width 200, the left limit is 4 − 100 =
        // −96 and the right limit is 400 − 4 − 300 = 96, so x is clamped into [−96, 96].
        double grænsevenstre = halvsværm - WeatherPanel.X;
        double grænseHøjre = veksel.Width - halvsværm - (WeatherPanel.X + WeatherPanel.Width);
        double grænseOpad = halvsværm - WeatherPanel.Y;
        // The lower limit reserves PilotKnapHoejde at the bottom instead of the 4-unit margin, and
        // it is measured from the panel's top edge, not its bottom.
        double grænseNed = veksel.Height - WeatherPanel.Y - PilotKnapHoejde;
        // Min(…, 0) and Max(…, 0) keep zero inside each range, so the panel's laid-out position
        // stays allowed even when the panel is larger than its parent.
        return (Math.Clamp(x, Math.Min(grænsevenstre, 0), Math.Max(grænseHøjre, 0)),
                Math.Clamp(y, Math.Min(grænseOpad, 0), Math.Max(grænseNed, 0)));
    }

    // Visningsnavn for AIS-målenes kilder.
    private static string ProviderDisplayName(string providerName) => providerName switch {
        "local-vhf" => Strings.Get("Map_OwnVhf"),
        "local-aton" => Strings.Get("Map_AisAtoN"),
        "local-aton-virtual" => Strings.Get("Map_AisAtoNVirtual"),
        "local-radar" => Strings.Get("Map_RadarTarget"),
        "local-radar-track" => Strings.Get("Map_RadarTrackTarget"),
        _ => Strings.Get("Map_SeltabexOnline")
    };

    /// <summary>Sand når navnet er bådens eget navn (uden hensyn til store og små bogstaver).</summary>
    private bool IsOwnBoat(string? boatName) =>
        !string.IsNullOrWhiteSpace(boatName) &&
        string.Equals(boatName.Trim(), _store.BoatSettings?.BoatName?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>True når fanen er den synlige.</summary>
    public bool IsActiveTab { get; set; }

    /// <summary>Fanen blev synlig — viser det seneste Store-snapshot.</summary>
    public void OnTabActivated() => OnStoreUpdated();

    /// <summary>
    /// Each entry pairs a field key with its unit and value labels.
    /// </summary>
    private readonly List<(string Felt, Label Enhed, Label Værdi)> _dataBarCells = new();
    /// <summary>
    /// The set is read once from a comma-separated preference; empty entries are dropped, so an
    /// empty or missing value gives an empty set.
    /// </summary>
    private readonly HashSet<string> _navFieldsFlipped = new(
        (Preferences.Default.Get("nav.flippedFields", "") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));
    private string _udlignetFor = "";
    private bool _aisEnabled = true;
    // Sidste indsætning til plugin'en — kun ændringer sendes igen.
    private double _sidstSendtTopInset = -1, _sidstSendtBottomLift = -1, _sidstSendtScaleLeft = -1;
    private readonly CompassTapeDrawable _tape = new();
    private readonly ChartTokenRenewal _chartToken = new();
    private List<PlannedRoute> _routePlans = new();
    private string[] _weatherTimes = Array.Empty<string>();
    private string _weatherParam = "wind";
    private double _sailRate = 4.0; // knob

    private bool _depthGridOn = Preferences.Default.Get("MapPage.DepthGrid.Brugere", false);
    /// <summary>
    /// MinValue stands for "not changed yet".
    /// </summary>
    private DateTime _soundingsOwnOnlyChangedUtc = DateTime.MinValue;
    private string _sidstGemteRute = "";
    private string _sidsteTikRute = "";
    private bool _ruteRedigeres = true;
    private string _sidstTjekketRute = "";
    private string _navneforslagEnder = "";
    private readonly HashSet<long> _shownTrackMmsis = new();
    private readonly List<(AisTrackPoint Punkt, View Bred)> _aisHistoryRows = new();
    private List<AisPassageSummary> _wideTure = new();
    private readonly List<Border> _widePassageRows = new();
    private readonly HashSet<uint> _shownVesselMmsis = new();
    public MapPage(LiveDataStore store, IApiClient api, ISettingsService settings, System.IServiceProvider services) {
        // InitializeComponent has to run first, because every named element used below is created
        // by it.
        InitializeComponent();
        WeatherPickerSwitch.IsToggled = Preferences.Default.Get(WeatherPickerKey, true);
        _store = store;
        _api = api;
        _settings = settings;
        _services = services;
        (Application.Current)?.RequestedThemeChanged += (_, _) =>
            MainThread.BeginInvokeOnMainThread(OnWidePanelsThemeChanged);
        // Ruteknapperne lægges om, når en af dem vises eller skjules.
        foreach (var knap in RoutePlanButtons) {
            // The route-plan buttons are laid out again whenever one of them changes IsVisible;
            // the explicit call after the loop sets the starting layout, since the handler fires
            // only on changes.
            knap.PropertyChanged += (_, e) => {
                if (e.PropertyName == nameof(Button.IsVisible))
                    LayoutRoutePlanButtons();
            };
        }
        LayoutRoutePlanButtons();
        _sailing = services.GetRequiredService<SailingHistory>();
        InitCompassTape();
        Browser.Navigating += OnBrowserNavigating;
        Browser.Navigated += OnBrowserNavigated;
        // Reload runs whenever DuraSpeedGuard raises its static Restored event.
        Seltabex.Display.Services.DuraSpeedGuard.Restored += Reload;
        // AttachManOverboardHold runs both when the button gets a new native handler and when it
        // loads.
        ManOverboardButton.HandlerChanged += (_, _) => AttachManOverboardHold();
        ManOverboardButton.Loaded += (_, _) => AttachManOverboardHold();
        AttachNextWaypointMenu();
        // Store updates are posted to the main thread before OnStoreUpdated touches the view.
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(OnStoreUpdated);
        SizeChanged += (_, _) => {
            // Each layout step has its own try, so an exception in one does not skip the others;
            // LaegPanelerneUdIgen runs unguarded after them.
            try { ApplyNavPanelLayout(); } catch { }
            try { ApplyOverlayPanelsLayout(); } catch { }
            try { BegraensBundstakken(); } catch { }
            LaegPanelerneUdIgen();
        };
        NavDataLandscapeBand.SizeChanged += (_, _) => { try { BegraensBundstakken(); } catch { } };
        NavBandBottom.SizeChanged += (_, _) => { try { UpdateDataBar(); } catch { } };
        MapRoot.SizeChanged += (_, _) => { try { ApplyOverlayPanelsLayout(); } catch { } };
        // Several handlers share these size events: the top inset and the banner placement are
        // both recomputed whenever the portrait nav panel or the banner changes size.
        NavPanelPortraitScroller.SizeChanged += (_, _) => PushTopInsetAsync();
        BottomStack.SizeChanged += (_, _) => PushBottomLiftAsync();
        RouteActionBar.SizeChanged += (_, _) => PushBottomLiftAsync();
        NavPanelPortraitScroller.SizeChanged += (_, _) => PlaceNavigationBanner();
        NavigationBanner.SizeChanged += (_, _) => PlaceNavigationBanner();
        NavigationBanner.SizeChanged += (_, _) => PushTopInsetAsync();
        NavigationBanner.PropertyChanged += (_, e) => {
            if (e.PropertyName is nameof(View.IsVisible) or nameof(View.Margin))
                _ = PushTopInsetAsync();
        };
        NavPanelPortraitScroller.PropertyChanged += (_, e) => {
            if (e.PropertyName is nameof(View.IsVisible) or nameof(View.Margin))
                _ = PushTopInsetAsync();
        };
        // _remote must be set before ApplyRemoteVisibility and InitSideMenu run, because both read
        // it; Menu is normally still null here, so their refresh calls do nothing.
        _remote = services.GetRequiredService<Seltabex.Display.Services.RemoteConnectionState>();
        _remote.Changed += (_, _) =>
            MainThread.BeginInvokeOnMainThread(ApplyRemoteVisibility);
        ApplyRemoteVisibility();
        InitSideMenu();
        // An initial store refresh and layout pass show the current snapshot without waiting for
        // the first update or resize event.
        OnStoreUpdated();
        ApplyNavPanelLayout();
        ApplyOverlayPanelsLayout();
    }

    // I remote-tilstand skjules de handlinger, der styrer båden.
    private void ApplyRemoteVisibility() {
        bool remote = _remote.IsRemote;
        ManOverboardButton.IsVisible = !remote;
        PushBottomLiftAsync();
        UpdateRouteActionBar();
        FollowBoatBorder.IsVisible = !remote;
        // Entering remote mode also switches off follow-boat mode if it is on.
        if (remote && _foelgerBaad)
            SetFollowBoatAsync(false);
        Menu?.Refresh();
        // Vejret stoppes kun ved et faktisk skift af remote-tilstanden.
        bool? før = _varFjern;
        // _varFjern is null on the first call, so that call never stops the weather. A later
        // switch from false to true, or from true to false, while weather is on stops it.
        bool gentagRammen = før.HasValue && før.Value != remote;
        _varFjern = remote;
        if (gentagRammen && _weatherOn)
            StopWeatherAsync(null, "ApplyRemoteVisibility");
    }

}
