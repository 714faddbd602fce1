/*
 * Shows marinas in four tabs (favourites, nearby, all and a web map) and keeps them current from
 * the live data store, a refresh timer and a list-cache staleness event. The all-marinas load is
 * started once from Loaded, and retried from store updates while it is not loaded. The map tab
 * loads a web page lazily and is marked ready only after it navigates to an http URL. After that,
 * the filtered marina list is sent into the page in numbered chunks. A generation counter and a
 * one-slot semaphore ensure that only the newest push finishes. Boat position is pushed separately
 * whenever the map is ready and showing.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

public partial class MarinasPage : ContentView
{
    private enum MarinaTab { Favorites, Nearby, All, Map }

    public bool IsActiveTab { get; set; } = true;
    private const double NearbyRadiusKm = 100;
    private const int NearbyLimit = 6;
    private readonly LiveDataStore _store;
    private readonly IApiClient _api;
    private readonly IServiceProvider _services;
    private System.Timers.Timer? _refreshTimer;
    private MarinaTab _activeTab = MarinaTab.Nearby;
    /// <summary>
    /// While false, every store update asks for a nearby refresh.
    /// </summary>
    private bool _nearbyResolved;
    /// <summary>
    /// Together with _allMarinasLoading, this lets only one all-marinas load start at a time; the
    /// list cache's staleness event clears it so the list is loaded again.
    /// </summary>
    private bool _allMarinasLoaded;
    private bool _allMarinasLoading;
    /// <summary>
    /// OnStoreUpdated retries the all-marinas load only once UtcNow has reached this; MinValue
    /// allows a retry at once.
    /// </summary>
    private DateTime _allMarinasRetryAfter = DateTime.MinValue;
    private List<Marina> _allMarinas = new();
    private List<Marina> _nearbyMarinas = new();
    private List<Marina> _favoriteMarinas = new();
    private List<Marina> _filteredMarinas = new();
    private readonly HashSet<string> _favoriteIds = new();
    private MarinaDetailPage? _detailPage;
    private NavigationPage? _detailNav;
    /// <summary>
    /// Set by a user tap or by VaelgStartfane; once true, the automatic start tab choice no longer
    /// applies.
    /// </summary>
    private bool _startfaneValgt;
    /// <summary>
    /// Base URL the map page was loaded from; EnsureMapLoaded reloads the page only when the API
    /// base URL differs from this.
    /// </summary>
    private string? _mapLoadedBaseUrl;
    /// <summary>
    /// False until the browser reports an http navigation; every map push is skipped while false.
    /// </summary>
    private bool _mapReady;
    private CancellationTokenSource? _mapPushCts;
    /// <summary>
    /// Number of marinas per JavaScript call; 450 marinas go over in (450 + 199) / 200 = 3 chunks.
    /// </summary>
    private const int MapChunkSize = 200;
    /// <summary>
    /// Bumped by each push request; a running push compares its own number with this and stops when
    /// a newer one exists.
    /// </summary>
    private int _mapPushGeneration;
    private readonly SemaphoreSlim _mapPushGate = new(1, 1);
    private bool _filterPanelAnimating;
    private readonly HashSet<string> _selectedServiceFilters = new();
    private readonly List<(string Label, Border Chip, Label Icon, Label Text)> _serviceFilterChips = new();
    private readonly HashSet<string> _selectedCountryFilters = new();
    private readonly List<(string Country, Border Chip, Label Icon, Label Text)> _countryFilterChips = new();
    private static HashSet<string>? _sidsteLandevalg;
    private const double DuplicateRadiusKm = 2;

    private const double WideFrom = 1000;   // bredde i px
    private const double WideListWidth = 460;

    private bool _wide;
    private MarinaDetailPage? _wideMarinaPage;
    private Marina? _wideMarina;
    private bool _themeHooked;

    public MarinasPage(LiveDataStore store, IApiClient api, IServiceProvider services)
    {
        InitializeComponent();

        if (DeviceInfo.Current.Idiom == DeviceIdiom.Phone)
            RootGrid.Padding = new Thickness(10, 16, 10, 0);

        ApplyPhoneTabs();
        ColorTabs();

        _store = store;
        _api = api;
        _services = services;

        SizeChanged += (_, _) => ApplyWideLayout();
        // The application-wide theme event is hooked on Loaded and unhooked on Unloaded, so a
        // detached view is not restyled.
        Loaded   += (_, _) => { if (Application.Current != null) Application.Current.RequestedThemeChanged += OnThemeChanged; RestyleAllChips(); };
        Unloaded += (_, _) => { if (Application.Current != null) Application.Current.RequestedThemeChanged -= OnThemeChanged; };

        // The cache event is marshalled to the main thread, and it only clears the loaded flag;
        // the next store update or Loaded event then starts the reload.
        _services.GetRequiredService<MarinaListCache>().ListeForaeldet += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
        {
            _allMarinasLoaded = false;
        });

        MapBrowser.Navigating += OnMapBrowserNavigating;
        MapBrowser.Navigated += (_, e) =>
        {
            // Only an http(s) navigation counts as the map page being ready; other URLs leave the
            // map hidden.
            if (!e.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
            _mapReady = true;
            MapBrowser.IsVisible = true;
            MapStatusLabel.IsVisible = false;
            // The first push keeps the page's own view (no fit), then the boat marker is placed.
            _ = PushMarinasToMapAsync(fitToResults: false);
            PushBoatPositionToMap();
        };

        // Nearby is shown until VaelgStartfane or a tap picks the real start tab.
        SwitchTab(MarinaTab.Nearby);

        Loaded += (_, _) =>
        {
            BuildCountryFilterChips();
            BuildServiceFilterChips();

            // The loading flag is set before the call so a store update arriving meanwhile does
            // not start a second load.
            if (!_allMarinasLoaded && !_allMarinasLoading)
            {
                _allMarinasLoading = true;
                LoadAllAsync();
            }
            RefreshFavoritesAsync();
            RefreshNearbyAsync();

            // A new timer is created on each Loaded and disposed on Unloaded, so reattaching the
            // view does not stack timers or store subscriptions.
            _refreshTimer = new System.Timers.Timer(RefreshInterval.TotalMilliseconds) { AutoReset = true };
            // Elapsed fires on a pool thread, so the refreshes are sent to the main thread.
            _refreshTimer.Elapsed += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
            {
                RefreshNearbyAsync();
                RefreshFavoritesAsync();
            });
            _refreshTimer.Start();
            _store.Updated += OnStoreUpdated;
        };
        Unloaded += (_, _) =>
        {
            _refreshTimer?.Stop(); _refreshTimer?.Dispose(); _refreshTimer = null;
            _mapPushCts?.Cancel(); _mapPushCts?.Dispose(); _mapPushCts = null;
            _store.Updated -= OnStoreUpdated;
        };
    }

    private void OnStoreUpdated(object? sender, EventArgs e)
    {
        // The store may raise Updated off the UI thread; all work here is therefore marshalled to
        // the main thread.
        if (!_nearbyResolved)
            MainThread.BeginInvokeOnMainThread(() => RefreshNearbyAsync());
        if (IsActiveTab)
            MainThread.BeginInvokeOnMainThread(PushBoatPositionToMap);
        // The retry also needs the API to be reachable and the retry time to have passed.
        if (!_allMarinasLoaded && !_allMarinasLoading && DateTime.UtcNow >= _allMarinasRetryAfter && _store.IsApiReachable)
        {
            _allMarinasLoading = true;
            MainThread.BeginInvokeOnMainThread(() => LoadAllAsync());
        }
    }

    private void OnFavoritesTabTapped(object? sender, TappedEventArgs e) => VaelgFane(MarinaTab.Favorites);
    private void OnNearbyTabTapped(object? sender, TappedEventArgs e) => VaelgFane(MarinaTab.Nearby);
    private void OnAllTabTapped(object? sender, TappedEventArgs e) => VaelgFane(MarinaTab.All);
    private void OnMapTabTapped(object? sender, TappedEventArgs e) => VaelgFane(MarinaTab.Map);

    private void VaelgFane(MarinaTab tab)
    {
        // Marking the choice stops a later OnTabActivated from replacing the tab the user picked.
        _startfaneValgt = true;
        SwitchTab(tab);
    }

    /// <summary>Startfanen vaelges en gang: med position Nabo, uden Kort.</summary>
    private void VaelgStartfane()
    {
        if (_startfaneValgt) return;
        _startfaneValgt = true;
        SwitchTab(_store.Position != null ? MarinaTab.Nearby : MarinaTab.Map);
    }

    private void SwitchTab(MarinaTab tab)
    {
        _activeTab = tab;

        FavoritesHost.IsVisible = tab == MarinaTab.Favorites;
        NearbyHost.IsVisible = tab == MarinaTab.Nearby;
        AllHost.IsVisible = tab == MarinaTab.All;
        MapHost.IsVisible = tab == MarinaTab.Map;
        // The search bar appears only for All and Map; leaving them also closes the filter panel.
        var soegebjaelke = tab is MarinaTab.All or MarinaTab.Map;
        SearchArea.IsVisible = soegebjaelke;
        if (!soegebjaelke)
            FilterPanel.IsVisible = false;

        FavoritesTabIndicator.IsVisible = tab == MarinaTab.Favorites;
        NearbyTabIndicator.IsVisible = tab == MarinaTab.Nearby;
        AllTabIndicator.IsVisible = tab == MarinaTab.All;
        MapTabIndicator.IsVisible = tab == MarinaTab.Map;
        ColorTabs();

        // The map page is loaded only when the map tab is first shown or the base URL has changed.
        if (tab == MarinaTab.Map) EnsureMapLoaded();
    }

    private void ColorTabs()
    {
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        // The active colour is the same in both themes; only the inactive colour follows the
        // theme.
        var active = Color.FromArgb("#C8A96E");
        var normal = dark ? Color.FromArgb("#B4BED4") : Color.FromArgb("#5A6480");
        foreach (var (tab, lbl, icon) in new[]
        {
            (MarinaTab.Favorites, FavoritesTabLabel, FavoritesTabIcon),
            (MarinaTab.Nearby, NearbyTabLabel, NearbyTabIcon),
            (MarinaTab.All, AllTabLabel, AllTabIcon),
            (MarinaTab.Map, MapTabLabel, MapTabIcon),
        })
        {
            var color = tab == _activeTab ? active : normal;
            lbl.TextColor = color;
            icon.Fill = new SolidColorBrush(color);
        }
    }

    private void ApplyPhoneTabs()
    {
        // On phones, icons are shown and labels are shrunk to 11 with no letter spacing so four
        // tabs fit.
        if (DeviceInfo.Current.Idiom != DeviceIdiom.Phone) return;
        foreach (var ic in new[] { FavoritesTabIcon, NearbyTabIcon, AllTabIcon, MapTabIcon })
            ic.IsVisible = true;
        foreach (var lbl in new[] { FavoritesTabLabel, NearbyTabLabel, AllTabLabel, MapTabLabel })
        {
            lbl.CharacterSpacing = 0;
            lbl.FontSize = 11;
        }
    }

    public void OnTabActivated()
    {
        VaelgStartfane();
        PushBoatPositionToMap();
    }

    private void EnsureMapLoaded()
    {
        var baseUrl = _api.BaseUrl;
        // Without a base URL there is no map page to load, so a no-connection message replaces the
        // browser.
        if (string.IsNullOrEmpty(baseUrl))
        {
            MapStatusLabel.Text = Strings.Get("WeatherMap_NoBoatConnection");
            MapStatusLabel.IsVisible = true;
            MapBrowser.IsVisible = false;
            return;
        }
        // With the page already loaded from this URL, the marinas and position are re-sent instead
        // of reloading.
        if (baseUrl == _mapLoadedBaseUrl) { _ = PushMarinasToMapAsync(fitToResults: false); PushBoatPositionToMap(); return; }
        _mapLoadedBaseUrl = baseUrl;
        // The new page is not ready until its Navigated event, which sets _mapReady again.
        _mapReady = false;
        MapStatusLabel.Text = Strings.Get("Marinas_Loading");
        MapStatusLabel.IsVisible = true;
        MapBrowser.IsVisible = false;
        MapBrowser.Source = MapPageUrl.Build(baseUrl, "maps-app/marinas.html", "", bearerToken: _api.BearerTokenValue);
    }

    private async Task PushMarinasToMapAsync(bool fitToResults)
    {
        if (!_mapReady || _mapLoadedBaseUrl == null) return;
        // The generation is taken before waiting on the gate. If pushes 5, 6 and 7 queue behind
        // push 4, then 5 and 6 find a newer number after they get the gate, and only 7 runs.
        var generation = Interlocked.Increment(ref _mapPushGeneration);
        await _mapPushGate.WaitAsync();
        try { if (generation == Volatile.Read(ref _mapPushGeneration)) await PushMarinasToMapCoreAsync(fitToResults, generation); }
        finally { _mapPushGate.Release(); }
    }

    private async Task PushMarinasToMapCoreAsync(bool fitToResults, int generation)
    {
        if (!_mapReady || _mapLoadedBaseUrl == null) return;
        // Each map item carries a favourite flag, a webcam flag and a flag for AI enrichment or
        // listed services.
        var payload = _filteredMarinas.Select(m => new MapMarina(
            m.Id, m.Name, m.City, m.Latitude, m.Longitude, _favoriteIds.Contains(m.Id),
            (m.Webcams?.Length > 0), m.AiEnrichedUtc.HasValue || (m.Services?.Length > 0))).ToList();
        // Ceiling division: 0 marinas give 0 chunks, and 401 give 3.
        var chunks = (payload.Count + MapChunkSize - 1) / MapChunkSize;
        var key = $"g{generation}";   // hver overfoerelse skriver i sin egen beholder, saa bidderne fra to overgange kan ikke vaere blandede
        DebugLog.Write("Havnekort", $"Overførsel {generation}: {payload.Count} havne i {chunks} bidder (filter: '{SearchEntry.Text}', lande: {string.Join(",", _selectedCountryFilters)}, faciliteter: {string.Join(",", _selectedServiceFilters)})");
        try
        {
            // Resetting the container drops any chunks left by older generations before this one
            // starts writing.
            await MainThread.InvokeOnMainThreadAsync(() => MapBrowser.EvaluateJavaScriptAsync($"window.__seltabexHavne = {{}}; window.__seltabexHavne.{key} = []; 'ok'"));
            for (var i = 0; i < chunks; i++)
            {
                if (generation != Volatile.Read(ref _mapPushGeneration)) { DebugLog.Write("Havnekort", $"Overførsel {generation} afbrudt efter {i} bidder - en nyere venter"); return; }
                var chunk = payload.GetRange(i * MapChunkSize, Math.Min(MapChunkSize, payload.Count - i * MapChunkSize));
                var json = JsonSerializer.Serialize(chunk, MapJsonOptions);
                // If a newer push has reset the container, the script writes nothing and returns
                // 'ingen'.
                await MainThread.InvokeOnMainThreadAsync(() => MapBrowser.EvaluateJavaScriptAsync($"(window.__seltabexHavne && window.__seltabexHavne.{key}) ? (window.__seltabexHavne.{key}[{i}] = {json}, 'ok') : 'ingen'"));
            }
            // Backslashes and single quotes are escaped so the status text stays a valid
            // single-quoted JavaScript literal.
            var status = Strings.Get("Marinas_MapShowingSome").Replace("\\", "\\\\").Replace("'", "\\'");
            var fitted = fitToResults ? "true" : "false";
            // The collect script checks that every chunk arrived. It then feeds them to the map
            // between begin and commit, clears the container, and returns "ok", the count and the
            // visible status line.
            var collect = "(function(){var c = window.__seltabexHavne && window.__seltabexHavne." + key + ";if (!c) return 'ingen';" +
                $"for (var i = 0; i < {chunks}; i++) if (!c[i]) return 'mangler ' + i;" +
                "if (!window.SeltabexMarinaMap) return 'intet kort';window.SeltabexMarinaMap.beginMarinas();var n = 0;" +
                $"for (var j = 0; j < {chunks}; j++) {{ window.SeltabexMarinaMap.addMarinas(c[j]); n += c[j].length; }}" +
                "window.SeltabexMarinaMap.setStatus('" + status + "');window.SeltabexMarinaMap.commitMarinas(" + fitted + ");" +
                "window.__seltabexHavne = {};var s = document.getElementById('status');" +
                "return 'ok ' + n + ' | ' + (s && s.style.display !== 'none' ? s.textContent : '(ingen statuslinje)');})()";
            // Up to five attempts, waiting 200, 400, 600, 800 and 1000 ms after each failed one.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                if (generation != Volatile.Read(ref _mapPushGeneration)) return;
                var retvalue = await MainThread.InvokeOnMainThreadAsync(() => MapBrowser.EvaluateJavaScriptAsync(collect));
                DebugLog.Write("Havnekort", $"Overførsel {generation}, samling {attempt}: {retvalue}");
                // Surrounding quotes are trimmed so that a result returned as a quoted string
                // still matches "ok".
                if (retvalue != null && retvalue.Trim('"').StartsWith("ok", StringComparison.Ordinal)) return;
                await Task.Delay(200 * attempt);   // siden er maaske endnu ikke naet sine scripts
            }
        }
        catch (Exception ex)
        { DebugLog.Write("Havnekort", $"Overførsel {generation} fejlede: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Pushes are scheduled only while the map tab is showing and its page is ready.
    /// </summary>
    private void SchedulePushToMap(bool fitToResults)
    {
        if (_activeTab != MarinaTab.Map || !_mapReady) return;
        // Cancelling only stops a queued task that has not started yet; a push already running is
        // stopped by the generation check.
        _mapPushCts?.Cancel();
        _mapPushCts?.Dispose();
        var cts = new CancellationTokenSource();
        _mapPushCts = cts;
        _ = Task.Run(async () =>
        {
            if (cts.IsCancellationRequested) return;
            await PushMarinasToMapAsync(fitToResults);
        });
    }

    private void PushBoatPositionToMap()
    {
        if (!_mapReady || _activeTab != MarinaTab.Map || _store.Position is not { } position) return;
        // Heading falls back to course over ground, then to 0 when neither is known.
        var heading = _store.Course?.HeadingDegrees ?? _store.Course?.CourseOverGroundDegrees ?? 0;
        // "R" with the invariant culture writes '.' as the decimal separator, which JavaScript
        // needs. A comma-decimal culture would write 55,6 and split the argument.
        var latJs = position.LatitudeDegrees.ToString("R", CultureInfo.InvariantCulture);
        var lonJs = position.LongitudeDegrees.ToString("R", CultureInfo.InvariantCulture);
        var hJs = heading.ToString("R", CultureInfo.InvariantCulture);
        try
        {
            // The guard skips the call if the page script has not defined the map object; the task
            // is not awaited, and a synchronous throw is ignored.
            _ = MapBrowser.EvaluateJavaScriptAsync($"window.SeltabexMarinaMap && window.SeltabexMarinaMap.updatePosition({latJs}, {lonJs}, {hJs});");
        }
        catch
        {
        }
    }
}
