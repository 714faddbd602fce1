using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

/// <summary>Detaljevisning for én havn: stamdata, kort, tjenester, butikker, galleri og webcams.</summary>
public partial class MarinaDetailPage : ContentPage
{
    private readonly IServiceProvider _services;
    private readonly IApiClient _api;
    private readonly ChartFocusService _chartFocus;
    private Marina? _marina;
    private string? _websiteUrl;
    private string? _photoSourceUrl;

    private bool _embedded;

    // Chipsene i tjenestegitteret
    private const double ChipStoerrelse = 46;
    private const double CelleBredde = 96;
    private const double ChipLuft = 12;
    /// <summary>
    /// -1 forces the first build of the chip grid.
    /// </summary>
    private int _chipKolonner = -1; // -1 = endnu ikke bygget

    // Tjenester
    private string[] _faciliteter;
    private bool _servicesLytter;

    // Oversigtskortet
    private const int ChartReadyAttempts = 10;
    private Marina? _pendingChartMarina;
    private bool _chartIndlaest;
    private string? _chartBaseUrl;
    private Marina? _chartMarina;
    private string _boatMeasures = "";

    // Bred visning på store skærme
    private const double WideFrom = 1100;
    private const double PageMaxWidth = 1500;
    private bool _wideLayout;
    private List<View>? _originalOrder;
    private Grid? _wideGrid;
    private string? _bookingUrl;

    private const int MaxGroceries = 5;

    private bool _fokusFirmaer;
    private const double ApotekRadiusKm = 5;

    // Billedgalleri
    private int _galleryRun;
    private readonly List<GalleriBillede> _galleri = [];
    private CarouselView? _galleryCarousel;
    private CarouselView? _galleryFullCarousel;
    private int _bannerRun;
    private const bool VisSpor = false;
    private readonly List<string> _spor = [];

    private const double WebcamRowHeight = 52;

    public MarinaDetailPage(IServiceProvider services, IApiClient api, ChartFocusService chartFocus)
    {
        Tidtagning.Mark("konstruktør begynder");
        InitializeComponent();
        Tidtagning.Mark("InitializeComponent færdig");
        ApplyCardAccents();
        Loaded += (_, _) => Tidtagning.Mark("siden Loaded (native visninger bygget)");
        ContentStack.SizeChanged += (_, _) => Tidtagning.Mark("  indholdet lagt ud (SizeChanged)");
        _services = services;
        _api = api;
        _chartFocus = chartFocus;
        // Wide layout is re-evaluated on both page and scroll size changes, since either can
        // change the usable width.
        SizeChanged += (_, _) => ApplyWideLayout();
        PageScroll.SizeChanged += (_, _) => ApplyWideLayout();

        if (DeviceInfo.Current.Idiom == DeviceIdiom.Phone)
        {
            ContentStack.Padding = new Thickness(10, 16, 10, 16);
            PhotoBanner.HeightRequest = 170;
            // Mindre indre margen i kortene på telefonen
            foreach (Border kort in ContentStack.Children.OfType<Border>())
                if (kort.Padding != new Thickness(0))
                    kort.Padding = new Thickness(14, 14);
        }

        // Oversigtskortet hentes kort efter, at kortpanelet er indlæst
        ChartCard.Loaded += (_, _) => Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(150), StartChartLoad);

        // Kun http(s)-navigation tillades i kortet
        ChartBrowser.Navigating += (_, e) =>
        {
            // Any scheme not starting with "http" is cancelled; the prefix also admits https.
            if (!e.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
        };
        ChartBrowser.Navigated += (_, _) =>
        {
            Tidtagning.Mark("kortudsnittet hentet (Navigated)");
            _chartIndlaest = true;
            // Every completed navigation refocuses the chart on the current marina, if one is set.
            if (_chartMarina is { } havn) _ = FocusChartOnAsync(havn);
        };
    }

    /// <summary>Navigationen dialoger afvikles i. Indlejret bruges det første vindues side.</summary>
    private INavigation Nav => _embedded ? Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation ?? Navigation : Navigation;

    /// <summary>Siden dialoger vises på. Indlejret er det den øverste modale side i det første
    /// vindue, ellers vinduets side.</summary>
    private Page DialogHost => _embedded
        ? Application.Current?.Windows.FirstOrDefault()?.Page?.Navigation?.ModalStack.LastOrDefault()
          ?? Application.Current?.Windows.FirstOrDefault()?.Page
          ?? this
        : this;

    public bool PaaKortet { get; set; }

    /// <summary>Anvender farverne igen, fx efter et temaskift.</summary>
    public void RefreshTheme()
    {
        ApplyCardAccents();
        ApplyMarinaTint(_marina?.Name);
    }

    /// <summary>Skjuler titelrækken og tager sidens indhold ud, så det kan indlejres andetsteds.</summary>
    public View DetachForEmbedding()
    {
        _embedded = true;
        HeaderRow.IsVisible = false;
        var rodindhold = Content;
        // The root is detached first because a view can have only one parent.
        Content = null;
        return rodindhold;
    }

    /// <summary>Sætter manuel frakobling af handlerne på navigationsstakken, hvor siden kan genbruges.</summary>
    public static void HoldVisningenVedLukning(NavigationPage nav)
    {
        if (CanBeReused)
            HandlerProperties.SetDisconnectPolicy(nav, HandlerDisconnectPolicy.Manual);
    }

    /// <summary>Siden genbruges på alle platforme undtagen iOS og Mac Catalyst.</summary>
    public static bool CanBeReused
    {
        get
        {
            var platform = DeviceInfo.Current.Platform;
            return platform != DevicePlatform.iOS && platform != DevicePlatform.MacCatalyst;
        }
    }

    /// <summary>Nulstiller rulning og overlæg, når en ny havn vises.</summary>
    private void NulstilTilNyHavn()
    {
        _fokusFirmaer = false;
        PageScroll.ScrollToAsync(0, 0, false);
        ServiceInfoOverlay.IsVisible = false;
        LukFuldskaermHvisAaben();
        UploadStatusLabel.IsVisible = false;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ApplyCardAccents();
        ApplyMarinaTint(_marina?.Name);
        Tidtagning.Mark("OnAppearing");
        Dispatcher.Dispatch(() => Tidtagning.Mark("første runde efter OnAppearing"));
    }

    /// <summary>Mørkt tema er standard; kun et lyst tema giver lyse farver.</summary>
    private static bool IsDarkTheme => Application.Current?.RequestedTheme != AppTheme.Light;

    /// <summary>FNV-1a-hash af teksten omsat til en farvetone mellem 0 og 1.</summary>
    private static double Hue(string s)
    {
        uint h = 2166136261;
        // FNV-1a offset basis and prime; the multiply wraps in uint, so the same name always
        // yields the same hue.
        foreach (var ch in s) { h ^= ch; h *= 16777619; }
        // h % 360 is 0..359, so the hue lies in [0, 1); for example a remainder of 90 gives 0.25.
        return (h % 360) / 360.0;
    }

    /// <summary>
    /// t = 0 gives a, t = 1 gives b; the result is opaque because alpha is not mixed.
    /// </summary>
    private static Color Mix(Color a, Color b, float t)
        => new(a.Red + (b.Red - a.Red) * t, a.Green + (b.Green - a.Green) * t, a.Blue + (b.Blue - a.Blue) * t);

    private static Color AccentFor(double hue) => IsDarkTheme
        ? Color.FromHsla(hue, 0.62, 0.64)
        : Color.FromHsla(hue, 0.66, 0.38);

    /// <summary>Toner sidens baggrund og titelrækken i havnens farve.</summary>
    private void ApplyMarinaTint(string? name)
    {
        var lyst = !IsDarkTheme;
        var natHimmel = Color.FromArgb(lyst ? "#EDF0F5" : "#07091A");
        var kort = Color.FromArgb(lyst ? "#FFFFFF" : "#0D1024");

        if (string.IsNullOrWhiteSpace(name))
        {
            // With no name the tint is removed rather than left from the previous marina.
            PageRoot.Background = null;
            HeaderRow.Background = null;
            return;
        }

        var h = Hue(name);
        var accent = Color.FromHsla(h, 0.55, lyst ? 0.62 : 0.32);

        PageRoot.Background = new LinearGradientBrush(
            [new GradientStop(Mix(natHimmel, accent, lyst ? 0.22f : 0.3f), 0f),
             new GradientStop(natHimmel, 0.38f)],
            new(0, 0), new(0.25, 1));
        HeaderRow.Background = new LinearGradientBrush(
            [new GradientStop(Mix(kort, accent, lyst ? 0.2f : 0.34f), 0f),
             new GradientStop(kort, 0.75f)],
            new(0, 0), new(1, 0.3));
    }

    /// <summary>Giver hvert kort sin egen accentfarve.</summary>
    private void ApplyCardAccents()
    {
        (Border Kort, double Hue)[] kort =
        [
            (InfoCard, 200), (ContactCard, 42), (OpeningHoursCard, 34),
            (ServicesCard, 172), (ChandleryCard, 22), (RepairCard, 14),
            (PharmacyCard, 150), (GroceryCard, 138), (GalleryCard, 262),
            (PricingCard, 46), (WebcamCard, 330),
        ];

        var dark = IsDarkTheme;
        var card = Color.FromArgb(dark ? "#0D1328" : "#FFFFFF");

        foreach (var (border, hueDeg) in kort)
        {
            // Degrees are scaled to 0..1, for example 200 becomes about 0.556.
            var accent = AccentFor(hueDeg / 360.0);
            border.Background = new LinearGradientBrush(
                [new GradientStop(Mix(card, accent, dark ? 0.13f : 0.07f), 0f),
                 new GradientStop(card, 0.55f)],
                new(0, 0), new(1, 1));

            // Sektionstitlen får kortets accentfarve
            if (FirstSectionLabel(border) is { } titel) titel.TextColor = accent;
        }
    }

    /// <summary>Første label i træet, der bruger stilen <c>SectionLabel</c>.</summary>
    private static Label? FirstSectionLabel(Element root)
    {
        // Without a SectionLabel style resource no title is recolored.
        if (Application.Current?.Resources.TryGetValue("SectionLabel", out var stil) != true
            || stil is not Style stilart)
            return null;

        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren())
        {
            if (child is Label label && ReferenceEquals(label.Style, stilart)) return label;
            // Depth-first search, so the first match in visual-tree order wins.
            if (child is Element element && FirstSectionLabel(element) is { } fundet) return fundet;
        }
        return null;
    }

    /// <summary>Henter havnens fulde data og bygger butikker og galleri, hvis de manglede.</summary>
    private async Task HentHelHavnAsync(string id)
    {
        var fuld = await _api.GetMarinaAsync(id);
        // The page may have switched to another marina while this awaited; a late result for an
        // old id is dropped, and so is a null result.
        if (fuld is null || _marina?.Id != id) return;

        // The previous object is kept only to tell which sections were missing before the full
        // data arrived.
        var forrige = _marina!;
        _marina = fuld;

        // Butikker i nærheden, hvis de ikke var hentet før
        if (forrige.Nearby is null && fuld.Nearby is { Length: > 0 } nearby)
        {
            BuildChandleryRows(fuld.Nearby);
            // A card stays hidden when its builder produced no rows.
            ChandleryCard.IsVisible = ChandleryHost.Children.Count > 0;
            RepairCard.IsVisible = RepairHost.Children.Count > 0;
            BuildGroceryRows(fuld.Nearby);
            GroceryCard.IsVisible = GroceryHost.Children.Count > 0;
        }

        // Galleriet, hvis det ikke var hentet før
        if (forrige.Gallery is null && fuld.Gallery is { Length: > 0 } gallery)
            await BuildGalleryAsync(fuld.Gallery);
    }
}
