using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Timers;

namespace Seltabex.Display.Views;

public partial class InstrumentsPage : ContentView
{
    private readonly System.Timers.Timer _clockTimer;
    private readonly LiveDataStore _store;
    private readonly WeatherForecastCache _weatherCache;
    private readonly IApiClient _api;
    private readonly ISettingsService _settings;
    private readonly IServiceProvider _services;
    private readonly BoatActivityService _activity;
    private readonly RemoteConnectionState _remote;
    private string? _appliedLayoutSignature;
    private readonly HashSet<InstrumentCardType> _everSeen = new();
    private readonly Dictionary<InstrumentCardType, DateTime> _lastStamp = new();
    private readonly Dictionary<InstrumentCardType, DateTime> _lastChangeUtc = new();
    private readonly List<(CardSlot Slot, View View)> _activeCards = new();
    private readonly HoldRing _holdRing = new();
    private readonly List<View> _removeBadges = new();
    private DateTime _lastScrollUtc = DateTime.MinValue;
    private bool _fullscreenActive;
    private IInstrumentCard? _fullscreenCard;
    private bool _editMode;
    private System.Threading.CancellationTokenSource? _longPressCts;
    private readonly Dictionary<CardSlot, CardSize> _slotSizes = new();
    private readonly HashSet<string> _seenEngines = new();
    private bool _suppressNextTap;
    private bool _refreshPending;
    private int _tick;
    private readonly List<View> _touchTargets = new();
    private readonly Dictionary<View, CardSlot> _sizeBadges = new();
    private readonly Dictionary<CardKey, BuiltCard> _builtCards = new();
    private readonly Dictionary<InstrumentCardType, View> _fullscreenViews = new();
    private const uint FullscreenFadeMs = 180;
    private bool _fullscreenNeedsCloseButton;
    private MarinaDetailPage? _marinaDetailPage;
    private View? _marinaContent;
    private readonly List<View> _editOnlyCatchers = new();
    private const double RowHeight = 176;
    private const double PhoneRowHeight = 200;
    private const double SoekortSkrump = 2.0 / 3.0;
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _prebuildTimer;
    private const double BadgeTapSlop = 24;
    private Point _dragDelta;
    private double _dragScrollStart;
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _dragScrollTimer;
    private Border? _dropMarker;
    private BoxView? _dropBar;
    private bool _liftedFromContainer;
    private bool _dragActive;
    private (CardSlot Slot, View View)? _touched;
    private CardSlot? _touchedRemove;
    private CardSlot? _touchedSize;
    private CardSlot? _touchedSource;
    private Point _dragOrigin;
    private const string WiggleName = "kortryst";
#if WINDOWS
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        Microsoft.UI.Xaml.UIElement, CardPointerHandler> _pointerHandlers = new();
#endif

    /// <summary>Den aktuelle side. Gemmes i brugerens indstillinger, så appen
    /// genopstår på den side man anvendte sidst.</summary>
    private const string CurrentPageKey = "Instruments.CurrentPage";

    private string? _currentPage = Preferences.Default.Get<string?>(CurrentPageKey, "");

    private string? _pageTabsSignature;
#if WINDOWS
    private Windows.Foundation.Point? _pageSwipeDown;
#endif
    private bool _pageSwipeHooked;
    private bool _switchingPage;
    private bool _forceFullRefresh;
    private const string ContainerPrefix = "boks:";
    private const string HalfSuffix = ";half";
    private const string QuarterSuffix = ";quarter";
    private const int CompactMapRows = 3;
    private readonly Dictionary<CardSlot, CardSlot> _containerChildren = new();
    private readonly Dictionary<string, int> _containerDivisors = new();
    private readonly Dictionary<View, CardSlot> _sourceBadges = new();

    public event EventHandler<bool>? EditModeChanged;

    public event EventHandler? MapCardTapped;

    /// <summary>Kør når detaljemodusen åbner eller lukkes (true = åben).</summary>
    public event EventHandler<bool>? FullscreenModeChanged;

    public event EventHandler? SafetyRequested;

    private TimeSpan CurrentStaleAfter =>
        _services.GetRequiredService<RemoteConnectionState>().IsRemote ? StaleAfterRemote : StaleAfter;

    private static double? _density;

    private static double CachedDensity => _density ??= DeviceDisplay.Current.MainDisplayInfo.Density;

    private static double? _screenWidthDip;
    private static bool _displayHooked;

    private static double ScreenWidthDip
    {
        get
        {
            if (_screenWidthDip is { } cached) return cached;
            if (!_displayHooked)
            {
                _displayHooked = true;
                DeviceDisplay.Current.MainDisplayInfoChanged += (_, _) =>
                {
                    _screenWidthDip = null;
                    _density = null;
                };
            }

            var info = DeviceDisplay.Current.MainDisplayInfo;
            var width = info.Density > 0 ? info.Width / info.Density : 0;
            if (width > 0) _screenWidthDip = width;
            return width;
        }
    }

    private static double LayoutWidthDip
    {
        get
        {
            var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
            if (window?.Width is > 0 and var ww) return ww;
            return ScreenWidthDip;
        }
    }

    private const double WideColumnDip = 340;

    private const double SingleColumnBreakpointDip = 500;
    private const double PhoneBreakpointDip = 600;

    private const double FourColumnBreakpointDip = 1000;

    private int Columns
    {
        get
        {
            var width = LayoutWidthDip;
            if (width <= 0) return 3;
            if (width < SingleColumnBreakpointDip) return 2;
            if (width < PhoneBreakpointDip) return 2;
            if (width < FourColumnBreakpointDip) return 3;
            return Math.Clamp((int)(width / WideColumnDip), 4, 8);
        }
    }

    private const int MaxColumns = 8;

    private bool CompactCards => LayoutWidthDip is > 0 && LayoutWidthDip < SingleColumnBreakpointDip;

    private static bool IsMapCard(InstrumentCardType type) =>
        type is InstrumentCardType.Map or InstrumentCardType.MapWide;

    private static bool HasCompactReading(InstrumentCardType type) => type is
        InstrumentCardType.Speed or InstrumentCardType.Depth or InstrumentCardType.Wind or InstrumentCardType.Rudder or
        InstrumentCardType.ShorePower or InstrumentCardType.Battery or InstrumentCardType.Fuel or
        InstrumentCardType.EngineRpm or InstrumentCardType.EngineTemp or InstrumentCardType.Weather or InstrumentCardType.Clock;

    private static InstrumentCardType CardFamily(InstrumentCardType type) => type switch
    {
        InstrumentCardType.ClockWide or InstrumentCardType.ClockLarge => InstrumentCardType.Clock,
        InstrumentCardType.MarinaWide => InstrumentCardType.Marina,
        InstrumentCardType.MapWide => InstrumentCardType.Map,
        InstrumentCardType.LightWide => InstrumentCardType.Light,
        _ => type
    };

    public InstrumentsPage(
        LiveDataStore store,
        WeatherForecastCache weatherCache,
        IApiClient api,
        ISettingsService settings,
        IServiceProvider services)
    {
        InitializeComponent();
        if (Content is Grid grid) grid.Add(_holdRing);
        _store = store;
        _weatherCache = weatherCache;
        _api = api;
        _settings = settings;
        _services = services;
        _activity = services.GetRequiredService<BoatActivityService>();
        _remote = services.GetRequiredService<RemoteConnectionState>();
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Phone)
        {
            NormalContent.Padding = new Thickness(28, 16, 28, 0);
        }

        SizeChanged += (_, _) => { _screenWidthDip = null; ApplyLayout(); };
        NormalContent.HandlerChanged += (_, _) => HookPageSwipe();
        Loaded += (_, _) => HookPageSwipe();
        _clockTimer = new System.Timers.Timer(1000);
        _clockTimer.Elapsed += (_, _) =>
            MainThread.BeginInvokeOnMainThread(() => ApplyStaleState());
        _clockTimer.Start();

        var closeFullscreenTap = new TapGestureRecognizer();
        closeFullscreenTap.Tapped += (_, _) =>
        {
            if (FullscreenTapGuard.RecentlyHandled) return;
            CloseFullscreen();
        };
        FullscreenHost.GestureRecognizers.Add(closeFullscreenTap);

        Loaded += (_, _) =>
        {
            CardsScroll.Scrolled += OnCardsScrolled;
            _store.Updated += OnStoreUpdated;
            _store.AlarmsUpdated += OnStoreUpdated;
            _weatherCache.Updated += OnStoreUpdated;
            RefreshData();
        };
        Unloaded += (_, _) =>
        {
            CardsScroll.Scrolled -= OnCardsScrolled;
            _store.Updated -= OnStoreUpdated;
            _store.AlarmsUpdated -= OnStoreUpdated;
            _weatherCache.Updated -= OnStoreUpdated;
        };
    }

    private void OnCardsScrolled(object? sender, ScrolledEventArgs e)
    {
        _lastScrollUtc = DateTime.UtcNow;
        Dispatcher.DispatchDelayed(ScrollQuiet + TimeSpan.FromMilliseconds(50), () =>
        {
            if (DateTime.UtcNow - _lastScrollUtc >= ScrollQuiet) RefreshData();
        });
    }

    private static int RefreshEvery(InstrumentCardType type) => type switch
    {
        InstrumentCardType.Battery or InstrumentCardType.Fuel or InstrumentCardType.EngineTemp => 4,
        InstrumentCardType.Weather or InstrumentCardType.Light or InstrumentCardType.LightWide => 4,
        InstrumentCardType.Clock or InstrumentCardType.ClockWide or InstrumentCardType.ClockLarge => 4,
        InstrumentCardType.Map or InstrumentCardType.MapWide => 4,
        _ => 1
    };

    private void OnStoreUpdated(object? sender, EventArgs e)
    {
        // Eventet kommer i salver — RefreshData kører én gang pr. batch i MainThread-køen.
        if (_refreshPending) return;
        _refreshPending = true;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _refreshPending = false;
            RefreshData();
        });
    }

    private void RefreshData()
    {
        if (_editMode) return;
        // Et HTTP-svar må ikke lande midt i et sidebytte.
        if (_switchingPage && !_forceFullRefresh) return;

        ((Shape)ConnectionDot).Fill = _store.IsApiReachable ? Color.FromArgb("#6BC97A") : Color.FromArgb("#D45F5F");
        ConnectionLabel.Text = Strings.Get(_store.IsApiReachable ? "Instruments_Connected" : "Instruments_Disconnected");

        _activity.Update();
        ModeBadgeLabel.Text = _activity.DisplayName;

        RefreshConnectivity();

        var timer = Stopwatch.StartNew();
        RecordLiveData();
        var dataMs = timer.ElapsedMilliseconds;

        if (_fullscreenActive)
        {
            _fullscreenCard?.Refresh(_store);
            return;
        }

        var previousSignature = _appliedLayoutSignature;
        var rebuilt = previousSignature is null || _forceFullRefresh;
        _forceFullRefresh = false;
        ApplyLayout();
        if (!ReferenceEquals(previousSignature, _appliedLayoutSignature))
        {
            rebuilt = true;
        }
        var afterLayoutMs = timer.ElapsedMilliseconds;

        var viewport = new Rect(
            0,
            CardsScroll.ScrollY - CardsScroll.Height,
            CardsScroll.Width,
            CardsScroll.Height * 3);

        if (DateTime.UtcNow - _lastScrollUtc < ScrollQuiet)
        {
            return;
        }

        _tick++;
        foreach (var (slot, view) in _activeCards)
        {
            var container = view.Parent as View;
            if (container is not null &&
                container.Height > 0 &&
                !viewport.IntersectsWith(BoundsInGrid(container)))
            {
                continue;
            }

            if (!rebuilt && _tick % RefreshEvery(slot.Type) != 0)
            {
                continue;
            }

            var kortTimer = Stopwatch.StartNew();
            ((IInstrumentCard)view).Refresh(_store);
            kortTimer.Stop();
            if (kortTimer.ElapsedMilliseconds > 15)
            {
                PerfLog.Info($"  kort {slot} tog {kortTimer.ElapsedMilliseconds}ms");
            }
        }

        var staleMs = timer.ElapsedMilliseconds;
        ApplyStaleState();

        if (timer.ElapsedMilliseconds > 30)
        {
            PerfLog.Info($"tik {timer.ElapsedMilliseconds}ms: data={dataMs} opstilling={afterLayoutMs - dataMs} (byggede={rebuilt}) kort={staleMs - afterLayoutMs} forældet={timer.ElapsedMilliseconds - staleMs}");
        }
    }

    private void RefreshConnectivity()
    {
        var phone = DeviceInfo.Current.Idiom == DeviceIdiom.Phone;

        void Apply(string module, HorizontalStackLayout group, Shape dot, Label label)
        {
            var status = _store.Status.FirstOrDefault(
                s => string.Equals(s.Module, module, StringComparison.OrdinalIgnoreCase));
            if (!_store.IsApiReachable || status is null || string.IsNullOrWhiteSpace(status.Detail))
            {
                group.IsVisible = false;
                return;
            }

            group.IsVisible = true;
            dot.Fill = Color.FromArgb(status.Connected ? "#6BC97A" : "#D45F5F");
            label.Text = module == "network"
                ? (phone ? shortNetworkName(status.Detail) : withSignals(status))
                : status.Detail;
        }

        Apply("network", NetworkGroup, NetworkDot, NetworkLabel);
        if (phone)
        {
            CellularGroup.IsVisible = false;
        }
        else
        {
            Apply("cellular", CellularGroup, CellularDot, CellularLabel);
        }
    }

    /// <summary>Telefonen viser kun netnavnet, der står efter «WiFi:».</summary>
    private static string shortNetworkName(string detail) =>
        detail?.StartsWith("WiFi:", StringComparison.OrdinalIgnoreCase) == true ? detail[5..].Trim() : detail;

    private static string withSignals(ModuleStatus status)
    {
        var tablet = TabletWifiSignal.ReadPercent();
        var parts = status.SignalPercent is { } cellular && tablet is { } wifi
            ? $"{cellular} %/{wifi} %"
            : status.SignalPercent is { } p
                ? $"{p} %"
                : tablet is { } t
                    ? $"{t} %"
                    : null;
        return parts is null ? status.Detail : $"{status.Detail} · {parts}";
    }

}
