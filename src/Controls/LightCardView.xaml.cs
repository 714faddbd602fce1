using Seltabex.Display.Models;

namespace Seltabex.Display.Controls;

/// <summary>Et lyskort med en rund ikonring der lyser op med farve og blød
/// glow, når lyset er tændt. Bruges til hvert lys og hver gruppe.</summary>
public partial class LightCardView : ContentView
{
    /// <summary>Farveskema for et lys som er tændt: grøn for lys på
    /// bus-relæet, lyseblå for alle andre.</summary>
    internal readonly record struct Palette(
        string RingDark,
        string RingLight,
        string BgDark,
        string BgLight,
        string Glow,
        string TextDark,
        string TextLight,
        string NameDark,
        string NameLight);

    /// <summary>
    /// Arguments follow Palette's field order: ring, background, glow, text, name, with dark before
    /// light in each pair.
    /// </summary>
    internal static readonly Palette Ice = new("#7FDBFF", "#0EA5E9", "#0B2233",
        "#E6F6FD", "#4FC3F7", "#7FDBFF", "#0A7FB5", "#BDEBFF", "#075985");
    internal static readonly Palette Green = new("#4DFF97", "#00A35C", "#0E3B26",
        "#C9F7DD", "#22FF7A", "#4DFF97", "#008A4E", "#C8FFDC", "#05532F");

    public static readonly BindableProperty GroupNameProperty =
        BindableProperty.Create(nameof(GroupName), typeof(string), typeof(LightCardView), "Lys", propertyChanged: OnChanged);

    /// <summary>
    /// TwoWay so that the value written by SetOn flows back to the bound source.
    /// </summary>
    public static readonly BindableProperty IsOnProperty =
        BindableProperty.Create(nameof(IsOn), typeof(bool), typeof(LightCardView), false,
            BindingMode.TwoWay, propertyChanged: OnIsOnChanged);

    public static readonly BindableProperty IconTypeProperty =
        BindableProperty.Create(nameof(IconType), typeof(LightIconType), typeof(LightCardView), LightIconType.Cabin, propertyChanged: OnChanged);

    /// <summary>false betyder at lyset ikke svarer – kortet dæmpes ud og
    /// vises som offline i stedet for slukket.</summary>
    public static readonly BindableProperty IsReachableProperty =
        BindableProperty.Create(nameof(IsReachable), typeof(bool), typeof(LightCardView), true, propertyChanged: OnChanged);

    public static readonly BindableProperty AutoOffTextProperty =
        BindableProperty.Create(nameof(AutoOffText), typeof(string), typeof(LightCardView), null, propertyChanged: OnChanged);

    /// <summary>Styrer om redigeringsknappen (omdøb) vises på kortet.</summary>
    public static readonly BindableProperty ShowEditButtonProperty =
        BindableProperty.Create(nameof(ShowEditButton), typeof(bool), typeof(LightCardView), true,
            propertyChanged: (b, _, v) => ((LightCardView)b).EditButton.IsVisible = (bool)v);

    public string? AutoOffText
    {
        get => (string?)GetValue(AutoOffTextProperty);
        set => SetValue(AutoOffTextProperty, value);
    }

    public bool ShowEditButton
    {
        get => (bool)GetValue(ShowEditButtonProperty);
        set => SetValue(ShowEditButtonProperty, value);
    }

    /// <summary>Et lys på bus-relæet får en grøn ring i stedet for den
    /// gængse lyseblå.</summary>
    public static readonly BindableProperty IsBusRelayProperty =
        BindableProperty.Create(nameof(IsBusRelay), typeof(bool), typeof(LightCardView), false, propertyChanged: OnChanged);

    public bool IsBusRelay
    {
        get => (bool)GetValue(IsBusRelayProperty);
        set => SetValue(IsBusRelayProperty, value);
    }

    /// <summary>
    /// Farver is read afresh on each use, so a change to IsBusRelay takes effect on the next
    /// Refresh.
    /// </summary>
    private Palette Farver => IsBusRelay ? Green : Ice;

    public string GroupName
    {
        get => (string)GetValue(GroupNameProperty);
        set => SetValue(GroupNameProperty, value);
    }

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public LightIconType IconType
    {
        get => (LightIconType)GetValue(IconTypeProperty);
        set => SetValue(IconTypeProperty, value);
    }

    public bool IsReachable
    {
        get => (bool)GetValue(IsReachableProperty);
        set => SetValue(IsReachableProperty, value);
    }

    public event EventHandler<bool>? ToggledChanged;

    /// <summary>Udløses når brugeren vil omdøbe gruppen.</summary>
    public event EventHandler? EditRequested;

    /// <summary>Et lys der kan dæmpes – viser en dæmper under ikonet, når
    /// lyset er tændt. Uden det flag er slideren skjult helt.</summary>
    public static readonly BindableProperty IsDimmerProperty =
        BindableProperty.Create(nameof(IsDimmer), typeof(bool), typeof(LightCardView), false, propertyChanged: OnChanged);

    /// <summary>Lysstyrke 1-100 % til dæmperen.</summary>
    public static readonly BindableProperty BrightnessProperty =
        BindableProperty.Create(nameof(Brightness), typeof(double), typeof(LightCardView), 100d,
            BindingMode.TwoWay, propertyChanged: OnBrightnessChanged);

    public bool IsDimmer
    {
        get => (bool)GetValue(IsDimmerProperty);
        set => SetValue(IsDimmerProperty, value);
    }

    public double Brightness
    {
        get => (double)GetValue(BrightnessProperty);
        set => SetValue(BrightnessProperty, value);
    }

    /// <summary>Vandret layout: ikonringen til venstre, gruppenavnet i
    /// midten og status til højre, i stedet for det opretstående.</summary>
    public static readonly BindableProperty IsWideProperty =
        BindableProperty.Create(nameof(IsWide), typeof(bool), typeof(LightCardView), false, propertyChanged: OnWideChanged);

    public bool IsWide
    {
        get => (bool)GetValue(IsWideProperty);
        set => SetValue(IsWideProperty, value);
    }

    /// <summary>Udløses når brugeren vælger en ny lysstyrke.</summary>
    public event EventHandler<double>? BrightnessChanged;

    private readonly LightIconDrawable _iconDrawable = new();

    private static readonly TimeSpan LocalStateHold = TimeSpan.FromSeconds(5);
    private bool _applyingBrightness;
    private bool _userChoseOn;
    private DateTime _brightnessSetLocallyUtc = DateTime.MinValue;
    private DateTime _toggledLocallyUtc = DateTime.MinValue;

    public LightCardView()
    {
        InitializeComponent();
        IconCanvas.Drawable = _iconDrawable;
        // ApplyLayout must run before Refresh, since Refresh sizes the ring from IsWide and reads
        // row heights from the placed rows.
        ApplyLayout();
        Refresh();

        if (Application.Current is { } app)
            app.RequestedThemeChanged += OnAppThemeChanged;
    }

    /// <summary>
    /// Refresh touches UI elements, so it is posted to the main thread.
    /// </summary>
    private void OnAppThemeChanged(object? sender, AppThemeChangedEventArgs e) =>
        MainThread.BeginInvokeOnMainThread(Refresh);

    private static void OnChanged(BindableObject b, object o, object n) => ((LightCardView)b).Refresh();

    private static void OnWideChanged(BindableObject b, object o, object n)
    {
        var self = (LightCardView)b;
        self.ApplyLayout();
        self.Refresh();
    }

    /// <summary>Omarrangerer kortets indre layout i stedet for at have to
    /// XAML-varianter. IconRing, HeaderRow, BrightnessRow og FooterRow
    /// står som faste elementer i InnerGrid – <see cref="IsWide"/> ændrer
    /// hvor de sidder og hvor bredt de må fylde.</summary>
    private void ApplyLayout()
    {
        if (IsWide)
        {
            InnerGrid.RowDefinitions =
            [
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            ];
            InnerGrid.ColumnDefinitions =
            [
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            ];
            InnerGrid.ColumnSpacing = 14;

            Grid.SetRow(IconRing, 0);
            Grid.SetColumn(IconRing, 0);
            Grid.SetColumnSpan(IconRing, 1);

            GroupNameLabel.HorizontalTextAlignment = TextAlignment.Start;
            StatusLabel.HorizontalTextAlignment = TextAlignment.Start;

            Grid.SetRow(HeaderRow, 0);
            Grid.SetColumn(HeaderRow, 1);
            Grid.SetRow(FooterRow, 0);
            Grid.SetColumn(FooterRow, 2);
            Grid.SetRow(BrightnessRow, 1);
            Grid.SetColumn(BrightnessRow, 0);
            Grid.SetColumnSpan(BrightnessRow, 3);

            // Statusprikken er overflødig her – StatusLabel alene viser
            // statussen.
            StatusDot.IsVisible = false;
            HeaderRow.HorizontalOptions = LayoutOptions.Fill;
            FooterRow.HorizontalOptions = LayoutOptions.End;
            FooterRow.ColumnSpacing = 14;
            FooterRow.ColumnDefinitions =
            [
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            ];

            IconRing.HorizontalOptions = LayoutOptions.Start;
            IconRing.VerticalOptions = LayoutOptions.Center;
            IconRing.Margin = new Thickness(10, 6, 0, 6);

            // Kontakten vises ikke; hele kortet (CardBorder) reagerer på tryk.
            TogglePill.IsVisible = false;
            FooterRow.Margin = new Thickness(0, 0, 44, 0);
        }
        else
        {
            InnerGrid.RowDefinitions =
            [
                new RowDefinition(GridLength.Star),     // IconRing
                new RowDefinition(GridLength.Auto),     // HeaderRow (gruppenavn)
                new RowDefinition(GridLength.Auto),     // FooterRow (status)
                new RowDefinition(GridLength.Auto),     // BrightnessRow (dæmper)
            ];
            InnerGrid.RowSpacing = 4;
            InnerGrid.ColumnDefinitions =
            [
                new ColumnDefinition(GridLength.Star),
            ];
            InnerGrid.ColumnSpacing = 0;
            // Every view gets its column and span reset here, because the wide layout puts
            // HeaderRow and FooterRow in columns 1 and 2 and spans BrightnessRow over 3 columns.
            foreach ((View view, int row) in new (View, int)[]
            {
                (IconRing, 0),
                (HeaderRow, 1),
                (FooterRow, 2),
                (BrightnessRow, 3),
            })
            {
                Grid.SetRow(view, row);
                Grid.SetColumn(view, 0);
                Grid.SetColumnSpan(view, 1);
            }

            StatusDot.IsVisible = false;
            HeaderRow.HorizontalOptions = LayoutOptions.Fill;
            FooterRow.HorizontalOptions = LayoutOptions.Fill;
            FooterRow.ColumnSpacing = 0;
            GroupNameLabel.HorizontalTextAlignment = TextAlignment.Center;
            StatusLabel.HorizontalTextAlignment = TextAlignment.Center;
            FooterRow.ColumnDefinitions =
            [
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            ];

            IconRing.HorizontalOptions = LayoutOptions.Center;
            IconRing.VerticalOptions = LayoutOptions.Center;
            IconRing.Margin = new Thickness(0, DeviceInfo.Current.Idiom == DeviceIdiom.Phone ? 10 : 16, 0, 0);

            TogglePill.IsVisible = false;
            FooterRow.Margin = new Thickness(0);
        }
    }

    private static void OnIsOnChanged(BindableObject b, object o, object n)
    {
        var self = (LightCardView)b;

        // Inden for holdvinduet efter et lokalt tryk bevares brugerens valg,
        // så et forældet svar ikke slår kontakten tilbage.
        if (n is bool incoming
            && incoming != self._userChoseOn
            && DateTime.UtcNow < self._toggledLocallyUtc + LocalStateHold)
        {
            // Sæt tilbage til brugerens valg og tjek den bundne værdi igen,
            // når holdet er udløbet.
            self.IsOn = self._userChoseOn;
            // Setting IsOn here re-enters OnIsOnChanged with the user's own value, which passes
            // the check and only refreshes. The delayed recheck below is still needed, because the
            // stale value just overwritten may have been the latest real state. Example: a tap at
            // 0 s and an opposite value at 1.2 s give remaining = 3.8 s, so the recheck runs about
            // 5.15 s after the tap.
            var remaining = LocalStateHold - (DateTime.UtcNow - self._toggledLocallyUtc);
            self.Dispatcher.DispatchDelayed(remaining + TimeSpan.FromMilliseconds(150), self.FoelgPostenEfterHold);
            return;
        }

        self.Refresh();
    }

    /// <summary>
    /// MinValue ends the hold at once. MinValue plus 5 s does not overflow, so the hold comparisons
    /// stay valid.
    /// </summary>
    internal void ReleaseHold() => _toggledLocallyUtc = DateTime.MinValue;

    private void FoelgPostenEfterHold()
    {
        // A newer tap moves the stamp forward, so this returns early and leaves that tap's hold in
        // force.
        if (DateTime.UtcNow < _toggledLocallyUtc + LocalStateHold)
            return;
        // Only a LightCardItem binding context is read back. With any other context the card keeps
        // the user's choice.
        if (BindingContext is LightCardItem item && item.IsOn != IsOn)
            IsOn = item.IsOn;
    }

    private static void OnBrightnessChanged(BindableObject b, object o, object n)
    {
        var self = (LightCardView)b;
        if (n is not double incoming) return;
        // Samme slags hold som på IsOn: efter lokalt at have sat en
        // lysstyrke må et svar med den gamle værdi ikke skubbe slideren
        // tilbage – ellers springer den op i sin gamle position lige
        // under hånden.
        if (DateTime.UtcNow < self._brightnessSetLocallyUtc + LocalStateHold)
            return;
        // During the hold the Brightness property still takes the incoming value; only the slider
        // is left untouched.
        self._applyingBrightness = true;
        try
        {
            self.BrightnessSlider.Value = Math.Clamp(
                incoming, self.BrightnessSlider.Minimum, self.BrightnessSlider.Maximum);
        }
        finally { self._applyingBrightness = false; }
    }

    private void OnBrightnessValueChanged(object? sender, ValueChangedEventArgs e) =>
        UpdateBrightnessLabel(e.NewValue);

    /// <summary>
    /// Math.Round rounds midpoints to even, so 42.5 shows as "42 %".
    /// </summary>
    private void UpdateBrightnessLabel(double value) =>
        BrightnessLabel.Text = $"{Math.Round(value)} %";

    private void OnBrightnessDragCompleted(object? sender, EventArgs e)
    {
        if (_applyingBrightness) return;
        // The stamp is set before Brightness is written, so the resulting OnBrightnessChanged sees
        // an active hold and leaves the slider where the user dropped it.
        _brightnessSetLocallyUtc = DateTime.UtcNow;
        Brightness = BrightnessSlider.Value;
        BrightnessChanged?.Invoke(this, BrightnessSlider.Value);
    }

    private void OnTapped(object? sender, TappedEventArgs e)
    {
        // Taps on an unreachable card do nothing, and the dimmer dialog does not open either.
        if (!IsReachable) return;

        // Et lys der kan dæmpes åbner en dialog med lysstyrke og sluk-knap
        // i stedet for at skifte direkte.
        if (IsDimmer && IsReachable)
        {
            DimmerDialog.ShowAsync(this);
            return;
        }

        SetOn(!IsOn);
    }

    /// <summary>Vælger tænd eller sluk direkte. Selve kommandoen sendes af
    /// den der lytter på <see cref="ToggledChanged"/>.</summary>
    internal void SetOn(bool on)
    {
        // The choice and the stamp must be set before IsOn. Otherwise OnIsOnChanged would compare
        // the new value with the previous choice and, inside an earlier hold, revert it.
        _userChoseOn = on;
        _toggledLocallyUtc = DateTime.UtcNow;
        IsOn = _userChoseOn;
        ToggledChanged?.Invoke(this, IsOn);
    }

    /// <summary>Lokal forespørgsel fra <see cref="DimmerDialog"/> om en ny lysstyrke.
    /// Klampes til sliderens 1-100 % med samme holdvindue som
    /// <see cref="OnBrightnessDragCompleted"/>.</summary>
    internal void SetBrightness(double percent)
    {
        // Rundes og klampes til sliderens område, så 0 aldrig sendes.
        percent = Math.Clamp(Math.Round(percent),
            BrightnessSlider.Minimum, BrightnessSlider.Maximum);
        // The stamp goes first for the same reason as in OnBrightnessDragCompleted: the Brightness
        // write below must not move the slider again.
        _brightnessSetLocallyUtc = DateTime.UtcNow;
        // This marks the slider write as programmatic; OnBrightnessDragCompleted returns early
        // while the flag is set.
        _applyingBrightness = true;
        try { BrightnessSlider.Value = percent; }
        finally { _applyingBrightness = false; }
        Brightness = percent;
        BrightnessChanged?.Invoke(this, percent);
    }

    /// <summary>Styling af ikonringen, tændt eller slukket.</summary>
    internal static void StyleRing(Border ring, bool on, bool isDark,
        Palette? farver = default)
    {
        if (on)
        {
            // A null palette falls back to Ice. The off branch ignores farver entirely.
            var palette = farver ?? Ice;
            ring.Stroke = Color.FromArgb(isDark ? palette.RingDark : palette.RingLight);
            ring.StrokeThickness = 2.5;
            ring.BackgroundColor = Color.FromArgb(isDark ? palette.BgDark : palette.BgLight);
            ring.Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Color.FromArgb(palette.Glow)),
                Opacity = isDark ? 0.7f : 0.5f,
                Radius = 22,
                Offset = new Point(0, 0),
            };
        }
        else
        {
            ring.Stroke = isDark ? Color.FromArgb("#2A3558") : Color.FromArgb("#C3CAD8");
            ring.StrokeThickness = 1.5;
            ring.BackgroundColor = isDark ? Color.FromArgb("#10162A") : Color.FromArgb("#F2F4F8");
            ring.Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Colors.Black),
                Opacity = isDark ? 0.35f : 0.10f,
                Radius = 8,
                Offset = new Point(0, 2),
            };
        }
    }

    private void OnEditTapped(object? sender, TappedEventArgs e) => EditRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Sættes når kortet står i en række med fast højde – så
    /// tilpasses ring og afstande til den faktisk givne plads
    /// (<see cref="_fitHeight"/>).</summary>
    public bool FitToHeight { get; set; }

    private double _fitHeight;

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Changes under 1 unit are ignored. Refresh resizes the ring and padding, which can cause
        // another allocation, and this keeps that from re-running Refresh for near-identical
        // heights.
        if (!FitToHeight || height <= 0 || Math.Abs(height - _fitHeight) < 1) return;
        _fitHeight = height;
        Refresh();
    }

    /// <summary>Skrumper ringen til den plads kortet faktisk har fået, så
    /// HeaderRow og FooterRow ikke løber ud af kortet. Uden
    /// <see cref="FitToHeight"/> eller en kendt højde returneres den ønskede
    /// størrelse uændret.</summary>
    private double FitRingToHeight(double tegnet, bool showSlider, bool phone)
    {
        var htotalMargin = phone ? 10 : 16;
        if (!FitToHeight || _fitHeight <= 0) return tegnet;
        var headerH = HeaderRow.Height > 0 ? HeaderRow.Height : 20;
        var footerH = FooterRow.Height > 0 ? FooterRow.Height : 18;
        var sliderH = showSlider ? (BrightnessRow.Height > 0 ? BrightnessRow.Height : 40) : 0;
        // Three RowSpacing gaps separate the four rows. Example: header 20, footer 18, no slider
        // and RowSpacing 4 give indhold = 50. With _fitHeight 200 on a tablet, ring = 200 - 40 -
        // 16 - 50 = 94, which is at least 76 - 8, so 76 is kept.
        var indhold = headerH + footerH + sliderH + InnerGrid.RowSpacing * 3;
        var ring = _fitHeight - 40 - htotalMargin - indhold;
        if (ring >= tegnet - 8)
        {
            CardBorder.ClearValue(Border.PaddingProperty);
            IconRing.Margin = new Thickness(0, htotalMargin, 0, 0);
            return tegnet;
        }
        CardBorder.Padding = new Thickness(8);
        IconRing.Margin = new Thickness(0, 4, 0, 0);
        // The 16 and 4 match the 8 padding on top and bottom and the 4 top margin set just above.
        // Example: with _fitHeight 130 and indhold 50, the result is 130 - 16 - 4 - 50 - 2 = 58,
        // which falls within 28..76. The ring never drops below 28 or grows past the requested
        // size.
        return Math.Clamp(_fitHeight - 16 - 4 - indhold - 2, 28, tegnet);
    }

    /// <summary>Opdaterer farver, tekster, ringstørrelse og ikon ud fra
    /// kortets tilstand.</summary>
    private void Refresh()
    {
        var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        CardBorder.Opacity = IsReachable ? 1.0 : 0.4;
        GroupNameLabel.Text = GroupName;

        // Dæmperen vises kun når lyset er tændt.
        var showBrightness = IsDimmer && IsOn;
        BrightnessRow.IsVisible = showBrightness;
        BrightnessSlider.IsEnabled = IsReachable;
        // Ring sizes: upright 76 on tablets and 54 on phones, or 56 and 46 when the dimmer shows;
        // wide 52 and 44.
        var isPhone = DeviceInfo.Current.Idiom == DeviceIdiom.Phone;
        // Mindre ring på telefoner og når dæmperen vises.
        var size = IsWide
            ? (isPhone ? 44d : 52)
            : (showBrightness ? (isPhone ? 46d : 56) : (isPhone ? 54d : 76));

        // I det opretstående layout tilpasses ringen til kortets højde.
        if (!IsWide) size = FitRingToHeight(size, showBrightness, isPhone);

        // The shape is rebuilt only on a real size change. A CornerRadius of half the size keeps
        // the ring a circle.
        if (Math.Abs(IconRing.WidthRequest - size) > 0.5)
        {
            IconRing.HeightRequest = size;
            IconRing.WidthRequest = size;
            IconRing.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = size / 2
            };
            IconCanvas.Margin = new Thickness(0);
        }

        UpdateBrightnessLabel(BrightnessSlider.Value);

        // Selve kortet er gennemsigtigt uden ramme og skygge.
        CardBorder.Stroke = Colors.Transparent;
        CardBorder.Background = Colors.Transparent;
        CardBorder.BackgroundColor = Colors.Transparent;
        CardBorder.Shadow = null;

        // An unreachable light is styled as off even when IsOn is true; the offline text is
        // applied further down.
        var enabled = IsOn && IsReachable;
        if (enabled)
        {
            var farve = Farver;
            StyleRing(IconRing, true, isDark, farve);
            StatusDot.Fill = new SolidColorBrush(Color.FromArgb(farve.RingDark));
            StatusLabel.Text = Core.Strings.Get("Light_On");
            StatusLabel.TextColor = Color.FromArgb(isDark ? farve.TextDark : farve.TextLight);

            TogglePill.BackgroundColor = isDark ? Color.FromArgb("#2A220A") : Color.FromArgb("#F5E3B0");
            TogglePill.Stroke = isDark ? Color.FromArgb("#F5D98B") : Color.FromArgb("#B8780A");
            ToggleKnob.Fill = new SolidColorBrush(isDark ? Color.FromArgb("#F5D98B") : Color.FromArgb("#B8780A"));
            ToggleKnob.Margin = new Thickness(22, 0, 0, 0);
        }
        else
        {
            StyleRing(IconRing, false, isDark);
            StatusDot.Fill = new SolidColorBrush(isDark ? Color.FromArgb("#3A4460") : Color.FromArgb("#4A5A90"));
            StatusLabel.Text = Core.Strings.Get("Light_Off");
            StatusLabel.TextColor = isDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6480");

            TogglePill.BackgroundColor = isDark ? Color.FromArgb("#141C30") : Color.FromArgb("#1E2C60");
            TogglePill.Stroke = isDark ? Color.FromArgb("#1F2F54") : Color.FromArgb("#2A3A70");
            ToggleKnob.Fill = new SolidColorBrush(isDark ? Color.FromArgb("#3A4460") : Color.FromArgb("#8090C0"));
            ToggleKnob.Margin = new Thickness(3, 0, 0, 0);
        }

        // En aktiv auto-sluk-tekst erstatter "tændt"; offline går forud for alt.
        if (IsOn && !string.IsNullOrEmpty(AutoOffText))
            StatusLabel.Text = AutoOffText;
        if (!IsReachable)
            StatusLabel.Text = Core.Strings.Get("Light_Offline");
        GroupNameLabel.TextColor = enabled
            ? Color.FromArgb(isDark ? Farver.NameDark : Farver.NameLight)
            : isDark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#0F1A2E");

        _iconDrawable.Glow = Farver;
        _iconDrawable.IsOn = enabled;
        _iconDrawable.IconType = IconType;
        _iconDrawable.IsDark = isDark;
        IconCanvas.Invalidate();
    }
}
