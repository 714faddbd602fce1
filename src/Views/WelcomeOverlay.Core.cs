/*
 * Runs the first screen of the app: a splash with a looping animation while the box is searched
 * for, then a card that offers either logging in to an existing box or setting up a new one. The
 * splash hands over to the card through ShowOptionsAsync, which both a timer started in
 * ShowSearching and OnDiscoveryFailedAsync can trigger; the _showingOptions flag makes sure only
 * the first call animates. The host listens for the events (login, code login, new setup, back to
 * gate) and feeds results back through SetBusy, SetMessage and SetNewBox. Whenever panel content
 * or overlay size changes, FitCardHeight resizes the scroll areas so tall content scrolls instead
 * of pushing the card off screen.
 */
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>
/// Den første skærm brugeren ser: enten er boksen sat op og forbindelsen er tabt (login),
/// eller også skal en ny boks sættes op.
/// </summary>
public partial class WelcomeOverlay : ContentView
{
    /// <summary>Brugeren har trykket Log ind — e-mail og kode.</summary>
    public event EventHandler<(string Email, string Password)>? LoginRequested;

    private string? _hotspotSsid;
    /// <summary>
    /// Set once the choice or login card is up or on its way in, so a second ShowOptionsAsync call
    /// returns at once; Hide and ShowSearching reset it.
    /// </summary>
    private bool _showingOptions;

    /// <summary>Brugeren har valgt at sætte en ny boks op.</summary>
    public event EventHandler? BleSetupRequested;
    private string? _newBoxName;
    /// <summary>
    /// Keeps a single WatchForHotspotAsync loop alive, since ShowLogin can be called many times.
    /// </summary>
    private bool _watchingHotspot;
    /// <summary>
    /// Fixed in the constructor; when false, ShowChoice goes straight to login and the back link is
    /// hidden unless login came from the licence gate.
    /// </summary>
    private readonly bool _canSetUp;
    /// <summary>
    /// Time the splash appeared; ShowOptionsAsync keeps the splash up until SplashMin has passed
    /// since then.
    /// </summary>
    private DateTime _shownAt;
    /// <summary>
    /// True only after ShowLoginFromGate, and cleared again by ShowSearching; it decides where the
    /// back link leads.
    /// </summary>
    private bool _fromGate;
    private const int RoundsBeforeHotspotSearch = 2;
    /// <summary>
    /// Start and abort must use the same name, or the running splash animation would not be found.
    /// </summary>
    private const string SplashAnimationName = "SeltabexSplash";
    /// <summary>
    /// Guards against a double start and is also the repeat callback given to Commit, so clearing
    /// it ends the looping.
    /// </summary>
    private bool _splashRunning;
    private bool _lookingForHotspot;
    private bool _fordeler;
    private CancellationTokenSource? _hotspotVagt;
    private readonly HashSet<string> _declined = new(StringComparer.OrdinalIgnoreCase);

    public string TypedEmail => EmailEntry.Text?.Trim() ?? "";

    /// <summary>
    /// The setup link and the new-box button both raise the same event, so the host handles a new
    /// setup the same way either way.
    /// </summary>
    private void OnBleSetupTapped(object? sender, TappedEventArgs e) =>
        BleSetupRequested?.Invoke(this, EventArgs.Empty);

    private void OnNewBoxSetUpClicked(object? sender, EventArgs e) =>
        BleSetupRequested?.Invoke(this, EventArgs.Empty);

    public WelcomeOverlay()
    {
        InitializeComponent();
        // iOS and Mac Catalyst count as able to set up without asking the plugin; elsewhere
        // Bluetooth availability decides, and an exception counts as unavailable.
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS
            || Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst)
        {
            _canSetUp = true;
        }
        else
        {
            try { _canSetUp = Plugin.BLE.CrossBluetoothLE.Current.IsAvailable; }
                catch { _canSetUp = false; }
        }
        // Hooked to HandlerChanged so the underline is removed again whenever the native control
        // is recreated.
        EmailEntry.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(EmailEntry);
        PasswordEntry.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(PasswordEntry);

        // Kortet følger indholdet: alt over telefonens grænse skaleres ned og rulles i
        // stedet for at skubbe sin egen navigationsbjælke ud af skærmen.
        CardContent.MeasureInvalidated += (_, _) => Dispatcher.Dispatch(FitCardHeight);
        SizeChanged += (_, _) => FitCardHeight();
        LoginPanel.SizeChanged += (_, _) => Dispatcher.Dispatch(FitCardHeight);
        OnBoardPanel.MeasureInvalidated += (_, _) => Dispatcher.Dispatch(FitCardHeight);
        OnBoardPanel.SizeChanged += (_, _) => Dispatcher.Dispatch(FitCardHeight);
        HotspotContent.MeasureInvalidated += (_, _) => Dispatcher.Dispatch(FitCardHeight);
        HotspotContent.SizeChanged += (_, _) => Dispatcher.Dispatch(FitCardHeight);

        // Vejledningen kommer fra strenge-filerne.
        OnBoardTextLabel.Text = Core.Strings.Get("Welcome_OnBoardTextBox");

        // Koden står i tre felter, der hver mister understregningen og får et almindeligt tastatur.
        foreach (var entry in new[] { CodeEntry1, CodeEntry2, CodeEntry3 })
        {
            entry.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(entry);
            entry.Keyboard = Keyboard.Create(KeyboardFlags.None);
        }
        // Each code field passes the field after it to the change handler; the third passes null
        // because none follows.
        CodeEntry1.TextChanged += (_, e) => OnCodeEntryChanged(CodeEntry1, CodeEntry2, e);
        CodeEntry2.TextChanged += (_, e) => OnCodeEntryChanged(CodeEntry2, CodeEntry3, e);
        CodeEntry3.TextChanged += (_, e) => OnCodeEntryChanged(CodeEntry3, null, e);

        // The search-again button only appears where hotspot scanning is possible.
        SearchAgainButton.IsVisible = SeltabexHotspot.CanScan;
    }

    /// <summary>
    /// Calls from the many size events stay cheap because Fit only writes a HeightRequest that
    /// actually changed.
    /// </summary>
    private void FitCardHeight()
    {
        Fit(CardScroll, CardContent, 420);
        Fit(OnBoardScroll, OnBoardPanel, 440);
        Fit(HotspotScroll, HotspotContent, 440);
    }

    private void Fit(ScrollView scroll, View content, double maxWidth)
    {
        // Before the overlay has a size there is nothing to fit against.
        if (Width <= 0 || Height <= 0) return;
        var phone = Microsoft.Maui.Devices.DeviceInfo.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone;
        // Example: a phone 390 wide gives min(420, 358) − 40 = 318 as the measuring width; a wide
        // tablet with cap 440 gives 400.
        var width = Math.Min(maxWidth, Width - (phone ? 32 : 48)) - 40;
        // Summed laid-out heights are used when available; only otherwise is the content measured
        // with unbounded height.
        var height = LagtUdHoejde(content) ?? content.Measure(width, double.PositiveInfinity).Height;
        if (height <= 0) return;
        var skelet = (phone ? 48 : 80) + 40; // titel over og margen under kortet
        // Example on a phone 700 high: the frame takes 88, so the limit is 612; content 500 gives
        // 506 and fits, content 900 is capped at 612 and scrolls. The limit never drops below 100.
        var wanted = Math.Min(height + 6, Math.Max(100, Height - skelet));
        // Only writes when the new height differs by more than half a unit, so repeated fits with
        // the same result leave the request untouched.
        if (Math.Abs(scroll.HeightRequest - wanted) > 0.5) scroll.HeightRequest = wanted;
    }

    /// <summary>
    /// Returns null unless the content is a VerticalStackLayout whose visible children all already
    /// have a height.
    /// </summary>
    private static double? LagtUdHoejde(View content)
    {
        // Er alle synlige børn i et VerticalStackLayout allerede lagt ud, lægges deres højder,
        // marginer og afstande sammen; ellers måles indholdet.
        if (content is not VerticalStackLayout stack) return null;
        var leveler = stack.Children.OfType<View>().Where(v => v.IsVisible).ToList();
        if (leveler.Count == 0 || leveler.Any(v => v.Height <= 0)) return null;
        // Example: visible children 100 and 50 high, spacing 10, no margins or padding: 100 + 50 +
        // 10 = 160.
        return stack.Margin.Top + stack.Margin.Bottom + stack.Padding.Top + stack.Padding.Bottom
            + leveler.Sum(v => v.Height + v.Margin.Top + v.Margin.Bottom)
            + stack.Spacing * (leveler.Count - 1);
    }

    public bool IsShowingOptions => IsVisible && _showingOptions;

    /// <summary>
    /// Viser kortet for en ny boks, eller skjuler det når <paramref name="name"/> er null.
    /// </summary>
    public void SetNewBox(string? name, int rssi = 0)
    {
        _newBoxName = name;
        NewBoxCard.IsVisible = name != null;
        if (name == null) return;
        NewBoxName.Text = name;
        // Signalstyrken vises som streger, ikke som tal.
        NewBoxSignal.Content = Controls.SignalBars.Create(rssi);
        // Queued so the fit runs after the new card has been added to the layout.
        Dispatcher.Dispatch(FitCardHeight);
    }

    /// <summary>
    /// Holder øje med boksens hotspot, så længe skærmen er synlig.
    /// </summary>
    private async Task WatchForHotspotAsync()
    {
        // Returns at once where scanning is impossible or a watch loop is already running.
        if (!SeltabexHotspot.CanScan || _watchingHotspot) return;
        _watchingHotspot = true;
        try
        {
            OnBoardLink.IsVisible = SeltabexHotspot.IsOnSeltabexHotspot();
            // Checks visibility every 15 seconds; any exception ends the loop quietly, and finally
            // clears the flag so a later ShowLogin can start it again.
            while (IsVisible)
            {
                var ssid = await SeltabexHotspot.FindAsync(false);
                // The link shows when a hotspot is found nearby or the device is already connected
                // to one.
                OnBoardLink.IsVisible = ssid != null || SeltabexHotspot.IsOnSeltabexHotspot();
                Dispatcher.Dispatch(FitCardHeight);
                await Task.Delay(TimeSpan.FromSeconds(15));
            }
        }
        catch { }
        finally { _watchingHotspot = false; }
    }

    /// <summary>Viser vælgeren mellem en eksisterende og en ny boks.</summary>
    public void ShowChoice()
    {
        if (!_canSetUp) { ShowLogin(); return; }
        ChoicePanel.IsVisible = true;
        LoginPanel.IsVisible = false;
        WelcomeSubtitle.IsVisible = false;
        // Clears any earlier status text.
        SetMessage(null, false);
        Dispatcher.Dispatch(FitCardHeight);
    }

    /// <summary>Viser login-panelet.</summary>
    private void ShowLogin()
    {
        ChoicePanel.IsVisible = false;
        LoginPanel.IsVisible = true;
        WelcomeSubtitle.IsVisible = true;
        BackToChoiceLink.IsVisible = _canSetUp;
        // Not awaited: the hotspot loop runs in the background while the login panel is shown.
        WatchForHotspotAsync();
        Dispatcher.Dispatch(FitCardHeight);
        // A second fit 400 ms later runs again once the panel has had time to settle its sizes.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(400), FitCardHeight);
    }

    private void OnChooseExistingTapped(object? sender, TappedEventArgs e) => ShowLogin();

    /// <summary>
    /// Tilbage til vælgeren — eller, hvis login blev åbnet fra licens-skærmen, tilbage dertil.
    /// </summary>
    private void OnBackToChoiceTapped(object? sender, TappedEventArgs e)
    {
        if (!_fromGate) { ShowChoice(); return; }
        Hide();
        BackToGateRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? BackToGateRequested;

    /// <summary>
    /// Åbner login direkte fra licens-skærmen.
    /// </summary>
    public void ShowLoginFromGate()
    {
        _fromGate = true;
        HotspotPromptLayer.IsVisible = false;
        OnBoardLayer.IsVisible = false;
        SearchingPanel.IsVisible = false;
        StopSplashAnimation();
        // The card is set fully visible and in place directly, without the fade-in that
        // ShowOptionsAsync uses.
        CardLayer.Opacity = 1;
        CardLayer.TranslationY = 0;
        CardLayer.IsVisible = true;
        // Marks options as shown so a pending ShowOptionsAsync from the splash returns instead of
        // animating over the login.
        _showingOptions = true;
        IsVisible = true;
        ShowLogin();
        // ShowLogin sets the link from _canSetUp, so it is forced visible afterwards to keep the
        // way back to the gate.
        BackToChoiceLink.IsVisible = true;
    }

    // -- Velkomst-skærmen --------------------------------------------------------------

    /// <summary>Vises i det øjeblik appen starter, mens boksen søges.</summary>
    public void ShowSearching()
    {
        _showingOptions = false;
        HotspotPromptLayer.IsVisible = false;
        OnBoardLayer.IsVisible = false;
        LoginPanel.IsVisible = false;
        CardLayer.IsVisible = false;
        SearchingPanel.Opacity = 1;
        SearchingPanel.IsVisible = true;
        SplashVersionLabel.Text = "v" + AppInfo.VersionString;
        ChoicePanel.IsVisible = false;
        _fromGate = false;
        // Must be set before the timer below, since ShowOptionsAsync measures the minimum splash
        // time from it.
        _shownAt = DateTime.UtcNow;
        IsVisible = true;
        // Fallback: the options appear after SplashMax even if discovery never reports back; the
        // guard in ShowOptionsAsync turns any later call into a no-op.
        Dispatcher.DispatchDelayed(SplashMax, () => ShowOptionsAsync());
        StartSplashAnimation();
        // The mark starts transparent and fades in over 1.6 seconds.
        SplashMark.Opacity = 0;
        SplashMark.FadeToAsync(1, 1600, Easing.CubicOut);
        if (!SeltabexBleSetupPage.MusicOff) Sound?.StartSetupMusicAsync();
    }

    /// <summary>
    /// Søgningen efter boksen mislykkedes — vælgeren vises.
    /// </summary>
    public async Task OnDiscoveryFailedAsync(int failedRounds)
    {
        if (!IsVisible) return;
        await ShowOptionsAsync();
    }

    /// <summary>
    /// Looked up on each access from the app's service provider; null when there is no platform app
    /// or the service is missing, which every caller handles with ?.
    /// </summary>
    private static Services.AlarmSoundService? Sound =>
        IPlatformApplication.Current?.Services.GetService<Services.AlarmSoundService>();

    private async Task ShowOptionsAsync()
    {
        if (!IsVisible || _showingOptions) return;
        _showingOptions = true;

        // If less than SplashMin has passed since ShowSearching, it waits the difference;
        // otherwise it continues at once.
        var remaining = SplashMin - (DateTime.UtcNow - _shownAt);
        if (remaining > TimeSpan.Zero) await Task.Delay(remaining);
        // If the overlay was hidden during the wait, the flag is reset so a later show can bring
        // up the options again.
        if (!IsVisible) { _showingOptions = false; return; }

        ShowChoice();
        // The card starts transparent and 24 units low, then fades in and slides up while the
        // splash fades out, all three at the same time.
        CardLayer.Opacity = 0;
        CardLayer.TranslationY = 24;
        CardLayer.IsVisible = true;
        Dispatcher.Dispatch(FitCardHeight);
        await Task.WhenAll(
            SearchingPanel.FadeToAsync(0, 250, Easing.CubicIn),
            CardLayer.FadeToAsync(1, 350, Easing.CubicOut),
            CardLayer.TranslateToAsync(0, 0, 350, Easing.CubicOut));
        SearchingPanel.IsVisible = false;
        StopSplashAnimation();
        // Fitted once after the animation and again 400 ms later, when sizes have settled.
        FitCardHeight();
        await Task.Delay(400);
        FitCardHeight();
    }

    /// <summary>Skjuler velkomsten og stopper animationen og, medmindre andet ønskes, musikken.</summary>
    public void Hide(bool keepMusic = false)
    {
        IsVisible = false;
        if (!keepMusic) Sound?.StopSetupMusic();
        HotspotPromptLayer.IsVisible = false;
        OnBoardLayer.IsVisible = false;
        _hotspotVagt?.Cancel();
        _showingOptions = false;
        StopSplashAnimation();
    }

    // -- Splash-animationen --------------------------------------------------------------

    /// <summary>
    /// Tre ringe spredes ud fra midten med lige store tidsforskydninger, logoet pulserer,
    /// og en bjælke glider hen over.
    /// </summary>
    private void StartSplashAnimation()
    {
        if (_splashRunning) return;
        _splashRunning = true;

        var pakke = new Microsoft.Maui.Controls.Animation();
        var ringe = new[] { PingRing1, PingRing2, PingRing3 };
        for (var i = 0; i < ringe.Length; i++)
        {
            var ring = ringe[i];
            // Offsets of 0, 1/3 and 2/3 of a round spread the three rings evenly.
            var forskud = i / (double)ringe.Length;
            pakke.Add(0, 1, new Microsoft.Maui.Controls.Animation(t =>
            {
                // Example: ring two at t = 0.8 gives ti ≈ 0.133, scale 0.55 and opacity ≈ 0.45 ×
                // 0.867 × 0.8 ≈ 0.31.
                var ti = (t + forskud) % 1.0;
                ring.Scale = 0.45 + 0.75 * ti;
                // Opacity ramps up over the first sixth of each ring's cycle, then falls as the
                // ring grows.
                ring.Opacity = 0.45 * (1 - ti) * Math.Min(1, ti * 6);
            }));
        }
        // Cosine over 4π gives two pulses per round, keeping the logo between 0.88 and 1 opacity.
        pakke.Add(0, 1, new Microsoft.Maui.Controls.Animation(t =>
            SplashLogo.Opacity = 0.88 + 0.12 * (0.5 + 0.5 * Math.Cos(t * 4 * Math.PI))));
        pakke.Add(0, 1, new Microsoft.Maui.Controls.Animation(t =>
        {
            var lokal = (t * 2) % 1.0; // to gennemløb pr. runde
            // The bar glides from −48 to 160 with easing at both ends.
            SplashBar.TranslationX = -48 + 208 * Easing.CubicInOut.Ease(lokal);
        }));
        // One 3.6-second round at 16 ms steps, repeated for as long as _splashRunning stays true.
        pakke.Commit(this, SplashAnimationName, 16, 3600, null, null,
            () => _splashRunning);
    }

    private void StopSplashAnimation()
    {
        _splashRunning = false;
        this.AbortAnimation(SplashAnimationName);
    }

    private string? _loginTekst;

    /// <summary>
    /// The button text is saved only on the first busy call, so repeated busy calls never store the
    /// blanked text; the spinner stands in for it.
    /// </summary>
    public void SetBusy(bool busy)
    {
        if (busy)
        {
            // Knappens tekst gemmes, så den kan sættes tilbage.
            if (_loginTekst == null) _loginTekst = LoginButton.Text;
            LoginButton.Text = "";
        }
        else if (_loginTekst != null)
        {
            LoginButton.Text = _loginTekst;
        }
        BusyIndicator.IsRunning = busy;
        BusyIndicator.IsVisible = busy;
        LoginButton.IsEnabled = !busy;
        EmailEntry.IsEnabled = !busy;
        PasswordEntry.IsEnabled = !busy;
    }

    public void SetMessage(string? message, bool isError)
    {
        StatusLabel.Text = message ?? "";
        StatusLabel.IsVisible = !string.IsNullOrWhiteSpace(message);
        // Red for errors, green otherwise.
        StatusLabel.TextColor = isError
            ? Color.FromArgb("#D4374A")
            : Color.FromArgb("#4CAF7D");
    }

    /// <summary>Brugeren vil logge ind med en kode.</summary>
    public event EventHandler? CodeLoginRequested;

    private void OnCodeLoginTapped(object? sender, TappedEventArgs e)
    {
        // Old status text is cleared before the host takes over the code login.
        SetMessage(null, false);
        CodeLoginRequested?.Invoke(this, EventArgs.Empty);
    }

}
