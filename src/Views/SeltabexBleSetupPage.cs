/*
 * Runs a modal setup flow for a box: it finds the box over Bluetooth through SeltabexBleClient,
 * connects and unlocks a SeltabexBleSession, reads its status and puts it on Wi‑Fi, then activates
 * a licence. It can instead activate over IApiClient, or only sign up and pay on the portal. The
 * static entry points push the page and await a TaskCompletionSource that only CloseAsync
 * completes. _step (-1 to 3) is shared by Show, StepHeader and the greeting loop, so each screen
 * sets it before calling Show. _session, _box, _code and _result carry the box across screens, and
 * each new connection disposes the old session first.
 */
using System.Net.Http.Json;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Shared;
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

/// <summary>
/// Opsætter en ny boks over bluetooth: find den, forbind, giv den internet og tag den i brug.
/// Kan også aktivere en boks over netværket og oprette en ny konto med betaling.
/// </summary>
public sealed partial class SeltabexBleSetupPage : ContentPage
{
    /// <summary>Vis overlayet over den aktuelle side.</summary>
    public static async Task<BleSetupResult?> ShowAsync(
        INavigation nav,
        Func<string, Task<bool>>? sendLoginCode = null,
        DiscoveredSeltabex? box = null,
        string? wanted = null)
    {
        // The constructor takes no arguments, so the page is set up through its private fields
        // before it is pushed; the Loaded handler reads _preselected, _wanted and _searchFirst
        // only once the page is on screen. The awaited task belongs to this instance and completes
        // only in CloseAsync. The caller gets null when the user leaves with ✕, back or Cancel,
        // and gets the BleSetupResult passed to CloseAsync otherwise.
        var page = new SeltabexBleSetupPage { _sendLoginCode = sendLoginCode, _preselected = box, _wanted = wanted };
        NavigationPage.SetHasNavigationBar(page, false);
        // The page is wrapped in a NavigationPage whose bar is hidden on the page itself and
        // pushed without animation; the page's own header row takes the place of the bar.
        await nav.PushModalAsync(new NavigationPage(page) { BarBackgroundColor = Color.FromArgb("#0B1020") }, false);
        return await page._done.Task;
    }

    /// <summary>
    /// Leder efter en ny boks med det samme i stedet for at vise velkomsten: findes der
    /// præcis én, vælges den direkte.
    /// </summary>
    public static async Task<BleSetupResult?> ShowSearchAsync(
        INavigation nav, Func<string, Task<bool>>? sendLoginCode = null)
    {
        // _searchFirst makes the Loaded handler skip the welcome and start SearchUntilFoundAsync
        // at once. The setup music starts with it unless MusicOff is set.
        var page = new SeltabexBleSetupPage { _sendLoginCode = sendLoginCode, _searchFirst = true };
        NavigationPage.SetHasNavigationBar(page, false);
        await nav.PushModalAsync(new NavigationPage(page) { BarBackgroundColor = Color.FromArgb("#0B1020") }, false);
        return await page._done.Task;
    }

    /// <summary>
    /// Aktiverer en boks der allerede er på nettet over api'et i stedet for over bluetooth.
    /// </summary>
    public static async Task<bool> ShowOverNetworkAsync(
        INavigation nav, IApiClient api, string name,
        Func<string, Task<bool>>? sendLoginCode = null)
    {
        // Setting _net switches the whole flow to the network path. The welcome button goes
        // straight to ShowActivate, Activate routes to the api instead of the BLE session, and
        // BoxName falls back to name because _box stays null.
        var page = new SeltabexBleSetupPage { _sendLoginCode = sendLoginCode, _net = api, _netName = name };
        NavigationPage.SetHasNavigationBar(page, false);
        await nav.PushModalAsync(new NavigationPage(page) { BarBackgroundColor = Color.FromArgb("#0B1020") }, false);
        // Only a result with Activated true counts, so closing without a result gives null and
        // therefore false. ShowActivated is the screen that sets Activated = true.
        return (await page._done.Task)?.Activated == true;
    }

    /// <summary>Navnet at vise: den fundne boks over bluetooth, ellers den der er sat over netværket.</summary>
    private string BoxName => _box?.Name ?? _netName ?? "SELTABEX";

    /// <summary>Aktivering uanset vej: over bluetooth til den medbragte boks, ellers over api'et.
    /// Uden password aktiveres der med kode; ellers logges der ind med mail og password.</summary>
    private Task<ActivateLicenseResult> Activate(
        string? mail, string? password, string? phone, string? code, string? key)
    {
        // With no api client the call goes to the BLE session opened by OpenAsync, which must
        // still be set at this point.
        if (_net == null) return _session!.ActivateAsync(mail, password, phone, code, key);
        // Without a password the activation uses a one-time code and a contact. The phone wins
        // over the mail: a code login from a phone number sends the number, while the PayAsync
        // path passes only mail and so sends the mail. A missing contact or code is sent as an
        // empty string rather than null.
        if (password == null)
            return _net.ActivateWithCodeAsync(phone ?? mail ?? "", code ?? "", key);
        return _net.ActivateWithLoginAsync(mail ?? "", password, key);
    }

    /// <summary>
    /// Bliv kunde: indsamler navn, login, telefon, land og samtykke, bekræfter telefonen med en
    /// kode, opretter kunden, viser prisen og betaler på den hostede betalingsside.
    /// Giver mail og engangskode tilbage når betalingen er godkendt,
    /// <see langword="null"/> hvis det ikke lykkedes i appen.
    /// </summary>
    public static async Task<(string Email, string Code)?> ShowSignupAsync(INavigation nav)
    {
        // Creating _signupDone puts the page in pure signup mode. Loaded starts StartSignupAsync
        // directly, Show leaves out the step header, and Back on the form closes the page instead
        // of returning to activation.
        var page = new SeltabexBleSetupPage { _signupDone = new TaskCompletionSource<(string, string)?>() };
        NavigationPage.SetHasNavigationBar(page, false);
        await nav.PushModalAsync(new NavigationPage(page) { BarBackgroundColor = Color.FromArgb("#0B1020") }, false);
        // The result is _signupResult. PayAsync sets it only after the payment page returns an
        // email and a one-time code, so every other close yields null.
        return await page._signupDone.Task;
    }

    /// <summary>Under en ren oprettelse lukkes siden; ellers går brugeren tilbage til aktiveringen.</summary>
    private Task TilbageTilAktiveringAsync()
    {
        // In pure signup there is no activation screen to return to. The page closes with a null
        // result, and CloseAsync completes _signupDone with whatever _signupResult holds.
        if (_signupDone != null)
            return CloseAsync(null);
        ShowActivate(null);
        return Task.CompletedTask;
    }

    private SeltabexBleSetupPage()
    {
        // _body is the only container whose children change: Show clears and refills it for every
        // screen, while the header row built below stays fixed.
        _body = new VerticalStackLayout
        {
            Spacing = 18,
            Padding = new Thickness(24, 20),
            MaximumWidthRequest = 560,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
        };
        // The sound service is optional. Every use goes through ?., so the flow runs silently when
        // the service is not registered.
        _sound = IPlatformApplication.Current?.Services.GetService<AlarmSoundService>();
        // _signal sits under the title and stays hidden until UpdateSignalAsync gets an RSSI
        // reading from a session.
        _signal = new Label { FontFamily = "Outfit", FontSize = 12, IsVisible = false };

        BackgroundColor = Color.FromArgb("#0B1020");
        // Taps outside inputs already hide the soft keyboard; the tap handlers added below also
        // unfocus the active field.
        HideSoftInputOnTapped = true;

        // The header row holds the close button on the left, the title and signal line in the
        // middle and the music toggle on the right; the middle column takes the remaining width.
        var rceknap = new Grid
        {
            Padding = new Thickness(24, 16),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 14,
            BackgroundColor = Color.FromArgb("#0B1020"),
        };

        var knap = new Border
        {
            WidthRequest = 40,
            HeightRequest = 40,
            Padding = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            BackgroundColor = Color.FromArgb("#16203D"),
            Stroke = Color.FromArgb("#C8A96E"),
            StrokeThickness = 1,
            Content = new Label
            {
                Text = "✕",
                TextColor = Color.FromArgb("#C8A96E"),
                FontSize = 18,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            },
        };
        // The ✕ closes with a null result. Only the Done buttons pass a BleSetupResult to
        // CloseAsync.
        knap.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await CloseAsync(null)) });

        var title = new Label { Text = "", Style = (Style)Microsoft.Maui.Controls.Application.Current!.Resources["PageHeading"], VerticalOptions = LayoutOptions.Center };
        _title = title;

        rceknap.Add(knap, 0, 0);
        rceknap.Add(new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children = { _title, _signal },
        }, 1, 0);
        rceknap.Add(MusicToggle(), 2, 0);

        // The page has two rows: the fixed header row and, below it, the scrolling area that fills
        // the rest.
        var side = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        side.Add(rceknap, 0, 0);

        var midte = new Grid
        {
            Children = { _body },
            HorizontalOptions = LayoutOptions.Fill,
        };
        var scroll = new ScrollView { Content = midte };
        // den fyldte midte strækkes til skærmens højde, så tap fanges på hele fladen.
        scroll.SizeChanged += (_, _) => midte.MinimumHeightRequest = scroll.Height;
        // krop-gitret får højst 560 i bredde, men aldrig mere end skærmen.
        scroll.SizeChanged += (_, _) =>
        {
            // Width is 0 before the first layout pass, and skipping that case keeps _body from
            // being sized to nothing. On a screen 390 wide the body gets 390; on a tablet it gets
            // 560.
            if (scroll.Width > 0)
                _body.WidthRequest = Math.Min(560, scroll.Width);
        };
        // tap på en blank del af siden lukker tastaturet.
        midte.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await HideKeyboardAsync()),
        });
        // Taps on the header row also hide the keyboard, so a tap on either the header or the
        // blank page area dismisses it.
        rceknap.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await HideKeyboardAsync()),
        });
        side.Add(scroll, 0, 1);

        Content = side;

        // The signal timer follows the page's presence on screen: it starts on each Loaded and
        // stops on each Unloaded. After the first time, StartSignalWatch reuses the same timer.
        Loaded += (_, _) => StartSignalWatch();
        Unloaded += (_, _) => _signalTimer?.Stop();

        // starter først når siden sidder på skærmen.
        Loaded += (_, _) =>
        {
            // Loaded can fire more than once during the page's life. _started lets the flow start
            // only the first time, so a later Loaded leaves the current screen in place.
            if (_started) return;
            _started = true;
            if (_searchFirst)
            {
                // ShowHello starts the music itself, so only the two branches that skip the
                // welcome start it here.
                if (!MusicOff) _sound?.StartSetupMusicAsync();
                SearchUntilFoundAsync();
            }
            else if (_signupDone == null)
            {
                ShowHello();
            }
            else
            {
                if (!MusicOff) _sound?.StartSetupMusicAsync();
                StartSignupAsync();
            }
        };
    }

    /// <summary>
    /// Tap på en blank del af siden fjerner tastaturet og fokus fra det aktive felt.
    /// </summary>
    private async Task HideKeyboardAsync()
    {
        // The focused fields are copied into a list before any await, so the loop does not walk
        // the visual tree while focus changes. A failure to hide the soft input is ignored, and
        // the field is unfocused anyway.
        foreach (var felt in _body.GetVisualTreeDescendants().OfType<InputView>().Where(f => f.IsFocused).ToList())
        {
            try { await felt.HideSoftInputAsync(CancellationToken.None); } catch { }
            felt.Unfocus();
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the platform from popping the page itself. CloseAsync pops the
        // modal and completes the result tasks, so both happen together.
        _ = CloseAsync(null);
        return true;
    }

    private async Task CloseAsync(BleSetupResult? result)
    {
        // The order matters. Music and scanning stop first, so no scan loop opens a new session
        // while this one is being disposed. _session is cleared before the await, so code that
        // reads it, such as UpdateSignalAsync, stops using it.
        _sound?.StopSetupMusic();
        _scan?.Cancel();
        var session = _session;
        if (session != null)
        {
            _session = null;
            await session.DisposeAsync();
        }
        // PopModalAsync removes the topmost modal; the check skips the call when the modal stack
        // is empty.
        if (Navigation.ModalStack.Count > 0)
            await Navigation.PopModalAsync(animated: false);
        // TrySetResult makes repeated closes harmless: the first result sticks, and later calls
        // only repeat the cleanup.
        _done.TrySetResult(result);
        _signupDone?.TrySetResult(_signupResult);
    }

    /// <summary>
    /// One BLE client serves the page's whole lifetime, and every scan and connect goes through it.
    /// </summary>
    private readonly SeltabexBleClient _client = new();
    private readonly TaskCompletionSource<BleSetupResult?> _done = new();
    private readonly VerticalStackLayout _body;
    private readonly Label _title;
    private CancellationTokenSource? _scan;
    /// <summary>
    /// _session is the open connection to _box. Each place that replaces it disposes the old one
    /// first, and CloseAsync disposes the last one.
    /// </summary>
    private SeltabexBleSession? _session;
    private DiscoveredSeltabex? _box;
    /// <summary>
    /// Holds the code that unlocked the box, in HotspotCode's formatted form when the text had that
    /// form. It is passed into BleSetupResult.FromStatus and into ShowActivated's fallback result.
    /// </summary>
    private string? _code;
    /// <summary>
    /// _preselected and _wanted come from ShowAsync: the first is a known box to open directly, the
    /// second a name to wait for in SearchUntilFoundAsync.
    /// </summary>
    private DiscoveredSeltabex? _preselected;
    private Func<string, Task<bool>>? _sendLoginCode;
    private bool _searchFirst;
    private string? _wanted;
    private bool _started;
    /// <summary>
    /// _net and _netName are set only by ShowOverNetworkAsync, and they select the api path.
    /// </summary>
    private IApiClient? _net;
    private string? _netName;
    /// <summary>
    /// Non-null only in pure signup mode; Show, CloseAsync, TilbageTilAktiveringAsync and PayAsync
    /// branch on it.
    /// </summary>
    private TaskCompletionSource<(string, string)?>? _signupDone;
    private (string, string)? _signupResult;
    /// <summary>
    /// Rebuilt on every status read, so the Done button on an activated box returns the state the
    /// box last reported.
    /// </summary>
    private BleSetupResult? _result;
    /// <summary>
    /// Set when the user skips Wi‑Fi because the box already reaches the cloud over cellular. From
    /// then on ShowStatusAsync no longer forces the Wi‑Fi list.
    /// </summary>
    private bool _wifiSkipped;

    private const string PortalBase = "https://portal.example";
    /// <summary>
    /// A single static HttpClient handles all portal calls and is shared by every instance of the
    /// page. A request that runs past 30 seconds ends in an exception, which the callers show as
    /// the no-internet message.
    /// </summary>
    private static readonly HttpClient Portal = new() { Timeout = TimeSpan.FromSeconds(30) };

    // --- trin og musik ----------------------------------------------------

    // -1 velkomst, 0 finde, 1 internet, 2 aktivere, 3 klar.
    private int _step;

    /// <summary>Slået til betyder: opsætningsmusikken må ikke spille.</summary>
    internal static bool MusicOff
    {
        // The flag is stored in Preferences, so the choice lasts across launches and is shared by
        // every instance. The default, false, means the music plays.
        get => Preferences.Default.Get("setup_music_off", false);
        set => Preferences.Default.Set("setup_music_off", value);
    }

    /// <summary>Knappen i øverste højre hjørne: slå opsætningsmusikken til eller fra.</summary>
    private View MusicToggle()
    {
        // The tap command captures the icon, so the icon can be flipped in place without
        // rebuilding the header.
        var ikon = new Label
        {
            Text = MusicOff ? "🔇" : "🔊",
            FontSize = 18,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        return new Border
        {
            WidthRequest = 40,
            HeightRequest = 40,
            Padding = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            BackgroundColor = Color.FromArgb("#16203D"),
            Stroke = Color.FromArgb("#34406A"),
            StrokeThickness = 1,
            Content = ikon,
            GestureRecognizers =
            {
                new TapGestureRecognizer
                {
                    Command = new Command(() =>
                    {
                        // The new state is saved first and then applied at once, even in the
                        // middle of a step: switching off stops the music, and switching on starts
                        // it.
                        MusicOff = !MusicOff;
                        ikon.Text = MusicOff ? "🔇" : "🔊";
                        if (MusicOff) _sound?.StopSetupMusic();
                        else _ = _sound?.StartSetupMusicAsync();
                    }),
                },
            },
        };
    }

    // --- trin 1: velkomst -------------------------------------------------

    /// <summary>Velkomsten: kun logoet, en kort tekst og en enkelt knap.</summary>
    private void ShowHello()
    {
        // _step must be -1 before Show. The step view below carries ClassId "trin-1", which Show
        // compares with $"trin{_step}". With _step below 0 no step header is inserted, so this
        // layout is the whole screen.
        _step = -1;
        if (!MusicOff) _sound?.StartSetupMusicAsync();
        var hej = new Label
        {
            Text = "Hej.",
            FontFamily = Thin,
            FontSize = 60,
            TextColor = Color.FromArgb("#E8EDF5"),
            HorizontalTextAlignment = TextAlignment.Center,
        };
        var logo = new Image { Source = "logo_stacked.png", HeightRequest = 220, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center };
        var tekst = Caption(Strings.Get("BleSetup_HelloTextSeltabex"));
        // Get started picks the path: network activation when an api client was given, otherwise
        // the preselected box, a wait for the wanted name, or a plain scan with a list.
        var knap = PrimaryButton(Strings.Get("BleSetup_GetStarted"), () =>
        {
            if (_net != null)
            {
                ShowActivate(null);
                return Task.CompletedTask;
            }
            return _preselected != null ? OpenAsync(_preselected)
                : _wanted != null ? SearchUntilFoundAsync()
                : SearchAsync();
        });

        var trin = new VerticalStackLayout
        {
            ClassId = "trin-1",
            Spacing = 18,
            Margin = new Thickness(0, 40, 0, 30),
            Children = { logo, hej, tekst },
        };
        // All parts start invisible and the logo starts enlarged, so the animation below reveals
        // them; Show adds them already hidden.
        logo.Opacity = 0;
        logo.Scale = 1.25;
        hej.Opacity = 0;
        tekst.Opacity = 0;
        knap.Opacity = 0;
        Show(trin, knap);

        // The intro runs about 9.5 seconds: a 0.3 s pause, a 4 s logo fade, 4 s of greeting fade
        // while the logo shrinks from 1.25 to 1.0, then 1.2 s for text and button. Meanwhile the
        // logo keeps shrinking to 0.9 over 3 s without being awaited.
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await Task.Delay(300);
            // logoet toner først ind, så hilsenen mens logoet trækker sig sammen,
            // og til sidst tekst og knap.
            await logo.FadeToAsync(1, 4000, Easing.SinInOut);
            await Task.WhenAll(
                hej.FadeToAsync(1, 4000, Easing.SinInOut),
                logo.ScaleToAsync(1.0, 4000, Easing.SinInOut));
            _ = logo.ScaleToAsync(0.9, 3000, Easing.SinInOut);
            await Task.WhenAll(
                tekst.FadeToAsync(1, 1200, Easing.SinOut),
                knap.FadeToAsync(1, 1200, Easing.SinOut));

            // The greetings start cycling only after the intro, and the cycle stops by itself once
            // _step leaves -1.
            CycleGreetings(hej, tekst);
        });
    }

    /// <summary>
    /// Hej skifter til hello, hallo, hei og hej med lange glidende overgange,
    /// i fast rækkefølge. Teksten under følger sproget og hentes direkte fra
    /// appens i18n-filer.
    /// </summary>
    private void CycleGreetings(Label hej, Label tekst)
    {
        // The loop runs on a thread-pool thread, so the file reads and the 7.5 s waits don't hold
        // the UI. Every change to the labels is sent back to the main thread with
        // InvokeOnMainThreadAsync.
        _ = Task.Run(async () =>
        {
            (string Hilsen, string Sprog)[] hilsner =
                [("Hej.", "da"), ("Hello.", "en"), ("Hallo.", "de"), ("Hei.", "no-NO"), ("Hej.", "sv")];
            // The texts for all languages are loaded once before the loop. A language whose file
            // or key is missing is left out, and its greeting then keeps the previous caption
            // text.
            var tekster = new Dictionary<string, string>();
            foreach (var (_, sprog) in hilsner)
            {
                var t = await TextInAsync(sprog, "BleSetup_HelloTextSeltabex");
                if (t != null) tekster[sprog] = t;
            }
            // i starts at 1 because index 0, the Danish "Hej.", is already on screen. i % 5 then
            // walks 1, 2, 3, 4, 0, 1, giving Hello, Hallo, Hei, Hej (sv), Hej (da), Hello.
            for (var i = 1; _step == -1; i++)
            {
                await Task.Delay(7500);
                // _step is checked again after the wait, so a greeting never fades in over a later
                // step.
                if (_step != -1) return;
                var (hilsen, sprog) = hilsner[i % hilsner.Length];
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Each change is a 2.4 s fade out, a text swap while the labels are invisible,
                    // and a 3.2 s fade in. A full cycle is 7.5 s of rest plus 5.6 s of animation.
                    await Task.WhenAll(hej.FadeToAsync(0, 2400, Easing.SinInOut), tekst.FadeToAsync(0, 2400, Easing.SinInOut));
                    hej.Text = hilsen;
                    if (tekster.TryGetValue(sprog, out var t)) tekst.Text = t;
                    await Task.WhenAll(hej.FadeToAsync(1, 3200, Easing.SinInOut), tekst.FadeToAsync(1, 3200, Easing.SinInOut));
                });
            }
        });
    }

    private static async Task<string?> TextInAsync(string sprog, string noegle)
    {
        try
        {
            // Reads the language file bundled with the app, for example i18n/de.json, and looks up
            // the key at the root. A missing file, bad JSON or a non-string value all end in null
            // through the catch.
            using var stream = await FileSystem.OpenAppPackageFileAsync($"i18n/{sprog}.json");
            using var dok = await JsonDocument.ParseAsync(stream);
            return dok.RootElement.TryGetProperty(noegle, out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    // --- trin 2: finde boksen --------------------------------------------

    private async Task SearchAsync()
    {
        // Step 0 is set before the busy screen, so the header shows the find step.
        _step = 0;
        Show(Caption(Strings.Get("BleSetup_Searching")), Busy());
        // Any earlier scan is cancelled before a new token is made, so only one scan is live at a
        // time. CloseAsync cancels through the same field.
        _scan?.Cancel();
        _scan = new CancellationTokenSource();
        // Runs one 8 second scan. Unlike SearchUntilFoundAsync, this path does not filter out
        // activated boxes; it lists every box the scan returns for the user to pick.
        var (boxes, problem) = await _client.ScanAsync(TimeSpan.FromSeconds(8), _scan.Token, true, false);

        var views = new List<View>();
        // A radio problem is shown as an error line, but the list still follows with whatever
        // boxes came back, and Search again is always added at the end.
        if (problem != BleScanProblem.None)
            views.Add(Caption(Strings.Get(problem switch
            {
                BleScanProblem.NoRadio => "BleSetup_NoRadio",
                BleScanProblem.NoPermission => "BleSetup_NoPermission",
                BleScanProblem.Off => "BleSetup_Off",
                _ => "BleSetup_Failed",
            }), error: true));
        else if (boxes.Count == 0)
            views.Add(Caption(Strings.Get("BleSetup_NoneFound")));

        foreach (var box in boxes)
        {
            // The detail line joins the Wi‑Fi text with the cellular text when the box has
            // cellular, separated by " · ". The null entry is filtered out, so no separator is
            // left hanging when there is no cellular.
            var detail = string.Join(" · ", new[]
            {
                box.OnWifi ? Strings.Get("BleSetup_BoxOnWifi") : Strings.Get("BleSetup_BoxNoWifi"),
                box.HasCellular ? Strings.Get("BleSetup_BoxCellular") : null,
            }.Where(s => s != null));
            views.Add(Row(box.Name, detail, async () => await OpenAsync(box), Seltabex.Display.Controls.SignalBars.Create(box.Rssi)));
        }

        views.Add(SecondaryButton(Strings.Get("BleSetup_SearchAgain"), async () => await SearchAsync()));
        Show([.. views]);
    }

    /// <summary>
    /// Søger efter ikke-aktiverede bokse uden at vente på brugeren, indtil der er fundet noget
    /// eller søgningen annulleres. Er en bestemt boks ønsket, åbnes den når den dukker op;
    /// ellers åbnes en enkelt boks direkte, og findes der flere, vælger brugeren.
    /// Et problem med radioen vises under søgningen, og der søges igen efter 2 sekunder.
    /// </summary>
    private async Task SearchUntilFoundAsync()
    {
        // Unlike SearchAsync, this method loops until a box fits or the token is cancelled. Cancel
        // does that through CloseAsync, and so does a later scan that replaces _scan.
        _step = 0;

        _scan?.Cancel();
        // The local scan copy matters: the loop keeps checking its own token even after _scan
        // points at a newer source.
        var scan = _scan = new CancellationTokenSource();

        // linje til at vise problemer med radio eller tilladelser under søgningen
        var fejl = Caption("", error: true);
        fejl.IsVisible = false;

        // The screen is built once; later rounds only update the error line, so the busy indicator
        // stays up between scans.
        Show(Caption(Strings.Get("BleSetup_SearchingNew")), Busy(), fejl,
            SecondaryButton(Strings.Get("Common_Cancel"), () => CloseAsync(null)));
        // spurgt turns true after the first round, so the third ScanAsync argument is true only on
        // the first scan.
        var spurgt = false;
        while (!scan.IsCancellationRequested)
        {
            IReadOnlyList<DiscoveredSeltabex> boxes;
            BleScanProblem problem;
            try
            {
                (boxes, problem) = await _client.ScanAsync(TimeSpan.FromSeconds(6), scan.Token, !spurgt, true);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // Any other scan failure is treated as a Failed problem with no boxes. The loop
                // shows the error and tries again after 2 seconds instead of ending.
                DebugLog.Write("SELTABEX-BLE", $"søgning fejlede: {ex.Message}");
                boxes = [];
                problem = BleScanProblem.Failed;
            }
            spurgt = true;
            // A cancel that arrives while the scan is finishing still stops the loop before any
            // box is opened.
            if (scan.IsCancellationRequested) return;

            // The error line is updated through the main thread because this loop resumes after
            // awaits. A clean round hides the line again.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                fejl.IsVisible = problem != BleScanProblem.None;
                fejl.Text = problem == BleScanProblem.None ? "" : Strings.Get(problem switch
                {
                    BleScanProblem.NoRadio => "BleSetup_NoRadio",
                    BleScanProblem.NoPermission => "BleSetup_NoPermission",
                    BleScanProblem.Off => "BleSetup_Off",
                    _ => "BleSetup_Failed",
                });
            });

            // Only boxes not yet activated count, strongest signal first: with RSSI -48 and -71,
            // the box at -48 is opened or listed first.
            var found = boxes.Where(b => !b.IsActivated).OrderByDescending(b => b.Rssi).ToList();

            // With a wanted name, only that box is opened, matched without regard to case. Other
            // boxes never end the search, which goes on until the wanted box appears or the user
            // cancels.
            if (_wanted != null)
            {
                var ønsket = found.FirstOrDefault(b => string.Equals(b.Name, _wanted, StringComparison.OrdinalIgnoreCase));
                if (ønsket != null) { await OpenAsync(ønsket); return; }
            }
            // Without a wanted name, a single box is opened straight away; no box means another
            // round.
            if (_wanted == null && found.Count == 1) { await OpenAsync(found[0]); return; }
            // Several boxes stop the loop and hand the choice to the user by replacing the screen
            // with a pick list.
            if (_wanted == null && found.Count > 1)
            {
                var valg = new List<View> { Caption(Strings.Get("BleSetup_PickBox")) };
                foreach (var box in found)
                    valg.Add(Row(box.Name, "", async () => await OpenAsync(box), Seltabex.Display.Controls.SignalBars.Create(box.Rssi)));
                valg.Add(SecondaryButton(Strings.Get("Common_Cancel"), () => CloseAsync(null)));
                Show([.. valg]);
                return;
            }
            // The pause between rounds is cancellable, so Cancel ends the loop during the wait
            // rather than after it.
            try { await Task.Delay(TimeSpan.FromSeconds(2), scan.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    // --- trin 3: forbind --------------------------------------------------

    private async Task OpenAsync(DiscoveredSeltabex box)
    {
        // _box is set first, so BoxName, StepHeader and the retry button in Lost all refer to this
        // box.
        _box = box;
        _step = 0;

        // A box still preparing after its first start is not connected yet. WaitForReadyBoxAsync
        // polls for it and calls back into OpenAsync once it is ready.
        if (box.IsPreparing)
        {
            await WaitForReadyBoxAsync();
            return;
        }

        Show(Caption(Strings.Format("BleSetup_Connecting", box.Name)), Busy());
        try
        {
            // Any earlier session is cleared and disposed before connecting, so the page never
            // holds two connections.
            if (_session != null) { var old = _session; _session = null; await old.DisposeAsync(); }
            _session = await _client.ConnectAsync(box, CancellationToken.None);
            await _session.HelloAsync();

            // A true result means the box accepted the connection without a code, so the flow
            // moves on to status. False falls through to ShowCodeEntry after the try block.
            if (await _session.OpenAsync())
            {
                await ShowStatusAsync(advance: true);
                return;
            }
        }
        catch (Exception ex)
        {
            DebugLog.Write("SELTABEX-BLE", $"forbindelse til {box.Name} fejlede: {ex.Message}");
            // A failed connect offers a retry of the same box or a fresh scan.
            Show(Caption(Strings.Get("BleSetup_ConnectFailed"), error: true),
                 PrimaryButton(Strings.Get("BleSetup_TryAgain"), async () => await OpenAsync(box)),
                 SecondaryButton(Strings.Get("BleSetup_SearchAgain"), async () => await SearchAsync()));
            return;
        }

        ShowCodeEntry(null);
    }

    // --- trin 3b: boksen gør sig klar efter første opstart ----------------

    /// <summary>
    /// Venter i op til 20 minutter på at boksen er færdig med at gøre sig klar, og åbner
    /// så forbindelsen igen som om intet var sket.
    /// </summary>
    private async Task WaitForReadyBoxAsync()
    {
        // The name is fixed at the start because the box is matched by its exact name on every
        // scan. This match is case-sensitive, unlike the _wanted match.
        var navn = BoxName;
        Show(Caption(Strings.Format("BleSetup_Preparing", navn)), Busy());

        if (_session != null)
        {
            var forrige = _session;
            _session = null;
            // The old session is dropped before waiting, and a failing dispose is ignored so that
            // the wait still starts.
            try { await forrige.DisposeAsync(); } catch { }
        }

        // Each round waits 4 s and then scans for 6 s, so the 20 minute window allows roughly 120
        // rounds. The loop also stops once _done is completed, which happens when the page is
        // closed.
        var frist = DateTime.UtcNow + TimeSpan.FromMinutes(20);
        while (DateTime.UtcNow < frist && !_done.Task.IsCompleted)
        {
            await Task.Delay(TimeSpan.FromSeconds(4));
            try
            {
                // Scan errors are swallowed, so a failing scan only costs one round.
                var (boxes, _) = await _client.ScanAsync(TimeSpan.FromSeconds(6), CancellationToken.None, false, false);
                var box = boxes.FirstOrDefault(b => b.Name == navn);
                if (box != null && !box.IsPreparing)
                {
                    DebugLog.Write("SELTABEX-BLE", $"{navn} er klar efter første opstart");
                    await OpenAsync(box);
                    return;
                }
            }
            catch { }
        }

        // A page that has already been closed gets no timeout screen.
        if (_done.Task.IsCompleted) return;
        Show(Caption(Strings.Format("BleSetup_PreparingTimeout", navn), error: true),
            PrimaryButton(Strings.Get("BleSetup_SearchAgain"), async () => await SearchAsync()));
    }

    // --- trin 3c: forbindelsen er tabt ------------------------------------

    /// <summary>
    /// Leder efter boksen igen efter en tabt forbindelse og forbinder på ny.
    /// <see langword="null"/>: boksen viser sig nu som aktiveret.
    /// <see langword="false"/>: ikke fundet i tide, eller koden blev afvist.
    /// <see langword="true"/>: forbundet igen.
    /// </summary>
    private async Task<bool?> RecoverAfterLostAsync()
    {
        var navn = BoxName;
        Show(Caption(Strings.Format("BleSetup_LostWaiting", navn)), Busy());

        if (_session != null) { var old = _session; _session = null; try { await old.DisposeAsync(); } catch { } }

        var frist = DateTime.UtcNow + TimeSpan.FromMinutes(3);
        while (DateTime.UtcNow < frist && !_done.Task.IsCompleted)
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            try
            {
                var (boxes, _) = await _client.ScanAsync(TimeSpan.FromSeconds(6), CancellationToken.None, false, false);
                var box = boxes.FirstOrDefault(b => b.Name == navn);
                if (box is null) continue;

                if (box.IsActivated) return null;
                if (box.IsPreparing)
                {
                    // boksen gør sig klar: giv den længere tid.
                    frist = DateTime.UtcNow + TimeSpan.FromMinutes(15);
                    continue;
                }

                _box = box;
                _session = await _client.ConnectAsync(box, CancellationToken.None);
                await _session.HelloAsync();
                if (!await _session.OpenAsync())
                {
                    if (_code is { } kode && !(await _session.AuthenticateAsync(kode)).Item1)
                        return false;
                }
                DebugLog.Write("SELTABEX-BLE", $"forbundet til {navn} igen efter tabt forbindelse");
                return true;
            }
            catch (Exception ex)
            {
                DebugLog.Write("SELTABEX-BLE", $"genforbindelse: {ex.Message}");
            }
        }

        return false;
    }

    // --- kodeord ----------------------------------------------------------

    private void ShowCodeEntry(string? error)
    {
        var entry = Field(Strings.Get("BleSetup_CodePlaceholder"), Keyboard.Plain);
        var status = Caption(error ?? "", error: true);
        status.IsVisible = error != null;

        // SendAsync is shared by the button and the entry's Completed event, so pressing return
        // does the same as tapping Log in.
        async Task SendAsync()
        {
            var text = entry.Text?.Trim() ?? "";
            // Only text that HotspotCode recognises as its format is checked locally against the
            // box name, and a mismatch is rejected without contacting the box. Text in any other
            // form is sent to the box unchecked.
            if (HotspotCode.Normalize(text) != null && !HotspotCode.IsValid(_box!.Name, text))
            {
                status.Text = Strings.Format("BleSetup_CodeInvalid", _box!.Name);
                status.IsVisible = true;
                return;
            }
            Show(Caption(Strings.Format("BleSetup_Connecting", _box!.Name)), Busy());
            try
            {
                var (ok, reason) = await _session!.AuthenticateAsync(text);
                if (!ok)
                {
                    // The box's reason picks the message. "locked" and "notGenuine" have their own
                    // texts; any other reason, including null, counts as a wrong code, and the
                    // code screen is rebuilt with that message.
                    var message = reason switch
                    {
                        "locked" => Strings.Get("BleSetup_Locked"),
                        "notGenuine" => Strings.Get("BleSetup_NotGenuine"),
                        _ => Strings.Get("BleSetup_WrongCode"),
                    };
                    ShowCodeEntry(message);
                    return;
                }
                // The stored code is in HotspotCode's formatted form when the text parsed as one;
                // otherwise it is the text exactly as the box accepted it.
                _code = HotspotCode.Normalize(text) != null ? HotspotCode.Format(HotspotCode.Normalize(text)!) : text;
            }
            catch (Exception ex)
            {
                // An exception here means the connection failed, not that the code was wrong, so
                // the lost screen is shown instead of the form.
                Lost(ex);
                return;
            }
            await ShowStatusAsync(advance: true);
        }

        entry.Completed += async (_, __) => await SendAsync();
        Show(Caption(Strings.Get("BleSetup_CodeText")),
            Ramme(entry),
            status,
            PrimaryButton(Strings.Get("Common_LogIn"), SendAsync));
        entry.Focus();
    }

    // --- trin 4: wifi ------------------------------------------------

    private static IEnumerable<WifiNetwork> WifiChoices(IEnumerable<WifiNetwork> nets) =>
        nets
            .Where(n => !n.Only5Ghz)
            .GroupBy(n => n.Ssid)
            .Select(g => g.OrderByDescending(n => n.SignalPercent).First())
            .OrderByDescending(n => n.SignalPercent);

    /// <summary>
    /// Secured networks go to the password screen, while open ones connect at once with an empty
    /// password. The percent becomes an RSSI-like value for SignalBars.Create, the same call that
    /// takes box.Rssi, using integer division: 80 % gives 80/2 - 100 = -60, 75 % gives 37 - 100 =
    /// -63, and 0 % gives -100.
    /// </summary>
    private View WifiRow(WifiNetwork net) => Row(
        net.Ssid, "",
        net.Secured
            ? () => { ShowPassword(net.Ssid); return Task.CompletedTask; }
            : () => RunConnectAsync(net.Ssid, ""),
        Seltabex.Display.Controls.SignalBars.Create(net.SignalPercent / 2 - 100));

    /// <summary>
    /// The parameterless overload lets a refresh be passed directly as a Func&lt;Task&gt; to
    /// buttons; it never jumps ahead to activation.
    /// </summary>
    private Task ShowStatusAsync() => ShowStatusAsync(advance: false);

    private async Task ShowStatusAsync(bool advance)
    {
        // Status belongs to step 1, so the header moves to the internet step while the box is
        // being asked.
        _step = 1;
        Show(Caption(Strings.Format("BleSetup_StatusTitle", _box!.Name)), Busy());
        JsonNode json;
        try
        {
            // A failure to read status is handled as a lost connection.
            json = await _session!.StatusAsync();
        }
        catch (Exception ex)
        {
            Lost(ex);
            return;
        }

        // A box that reports it is still preparing goes to WaitForReadyBoxAsync, which drops the
        // session and waits for the box to come back.
        if (json["preparing"]?.GetValue<bool>() == true)
        {
            await WaitForReadyBoxAsync();
            return;
        }

        var wifi = json["wifi"];
        var cellular = json["cellular"];
        var mode = wifi?["mode"]?.GetValue<string>();
        var ssid = wifi?["ssid"]?.GetValue<string>();
        // Each flag is false when its node or key is absent, so a partial status shows as no
        // Wi‑Fi, no cellular and not activated.
        var wifiCloud = wifi?["cloud"]?.GetValue<bool>() == true;
        var modem = cellular?["modem"]?.GetValue<bool>() == true;
        var cellularUp = cellular?["up"]?.GetValue<bool>() == true;
        var cellularCloud = cellular?["cloud"]?.GetValue<bool>() == true;
        var activated = json["activated"]?.GetValue<bool>() == true;
        // Internet means the box reaches the cloud on either link. Being a Wi‑Fi client or having
        // cellular up is not enough on its own.
        var internet = wifiCloud || cellularCloud;

        // The result is rebuilt from this status, so it matches what the box has just reported.
        _result = BleSetupResult.FromStatus(_box!.Name, json, _session!, _code);

        // With advance set, a box that is not activated and either reaches the cloud or is a Wi‑Fi
        // client goes straight to activation without a status screen. For example, mode "client"
        // with cloud false still advances. Calls with advance false render the status page.
        if (advance && !activated && (internet || mode == "client")) { ShowActivate(null); return; }

        // Only positive checks are listed. A missing link simply has no row, and with no rows the
        // frame is left out.
        var rows = new VerticalStackLayout { Spacing = 14 };
        if (mode == "client")
            rows.Add(Check(Strings.Get("BleSetup_WifiConnected"), ssid, ok: true));
        if (cellularUp)
            rows.Add(Check(Strings.Get("BleSetup_CellularConnected"), null, ok: true));
        if (internet)
            rows.Add(Check(Strings.Get("BleSetup_HasInternet"), null, ok: true));

        var views = new List<View>();
        if (rows.Count > 0)
            views.Add(new Border
            {
                BackgroundColor = Color.FromArgb("#16203D"),
                Stroke = Color.FromArgb("#2A3558"),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 14 },
                Padding = new Thickness(22, 18),
                HorizontalOptions = LayoutOptions.Center,
                MinimumWidthRequest = 280,
                Content = rows,
            });
        // Wi‑Fi is demanded only when the box is not activated, is not already a Wi‑Fi client and
        // the user has not skipped. The partial screen with a busy indicator shows while the box
        // scans.
        if (!activated && mode != "client" && !_wifiSkipped)
        {
            Show([.. views, Caption(Strings.Get("BleSetup_PickWifiSeltabex")), Busy()]);

            IReadOnlyList<WifiNetwork> nets;
            try { nets = await _session!.ScanWifiAsync(); }
            catch (Exception ex) { Lost(ex); return; }

            views.Add(Caption(Strings.Get("BleSetup_PickWifiSeltabex")));
            // WifiChoices drops networks that are only on 5 GHz, keeps one entry per SSID with the
            // best signal, and sorts by signal. Two "Home" entries at 40 % and 70 % plus "Office"
            // at 55 % give Home 70, then Office 55.
            foreach (var net in WifiChoices(nets))
                views.Add(WifiRow(net));
            views.Add(SecondaryButton(Strings.Get("BleSetup_SearchAgain"), async () => await ShowStatusAsync()));
            // Skipping Wi‑Fi is offered only when the cellular link already reaches the cloud. It
            // sets _wifiSkipped, so later status pages don't force the list again.
            if (cellularCloud)
                views.Add(SecondaryButton(Strings.Get("BleSetup_SkipWifi"),
                    () => { _wifiSkipped = true; ShowActivate(null); return Task.CompletedTask; }));
            Show([.. views]);
            return;
        }

        // From here the box is in one of three states. Activated: Done returns _result. Online but
        // not activated: the user continues to activation. Offline: choosing Wi‑Fi is the primary
        // action.
        if (activated)
        {
            views.Add(PrimaryButton(Strings.Get("BleSetup_Done"), () => CloseAsync(_result)));
            views.Add(SecondaryButton(Strings.Get("BleSetup_ChooseWifi"), ChooseWifiAsync));
        }
        else if (internet)
        {
            views.Add(PrimaryButton(Strings.Get("BleSetup_ContinueActivate"), () => { ShowActivate(null); return Task.CompletedTask; }));
            views.Add(SecondaryButton(Strings.Get("BleSetup_ChooseWifi"), ChooseWifiAsync));
        }
        else
        {
            views.Add(Caption(Strings.Get("BleSetup_NeedsInternet")));
            views.Add(PrimaryButton(Strings.Get("BleSetup_ChooseWifi"), ChooseWifiAsync));
        }
        views.Add(SecondaryButton(Strings.Get("BleSetup_Refresh"), ShowStatusAsync));
        Show([.. views]);
    }

    private void ShowPassword(string ssid)
    {
        _step = 1;
        var entry = Field(Strings.Format("BleSetup_PasswordFor", ssid), Keyboard.Plain);
        entry.IsPassword = false; // man kan se hvad man skriver
        // Return in the field and the Connect button both trim the password, so leading or
        // trailing spaces are not sent from this screen.
        entry.Completed += async (_, __) => await RunConnectAsync(ssid, (entry.Text ?? "").Trim());
        Show(
            Caption(Strings.Format("BleSetup_PasswordFor", ssid)),
            Ramme(entry),
            PrimaryButton(Strings.Get("BleSetup_Connect"), () => RunConnectAsync(ssid, (entry.Text ?? "").Trim())),
            SecondaryButton(Strings.Get("Common_Cancel"), ShowStatusAsync));
        entry.Focus();
    }

    /// <summary>
    /// Forbinder boksen til et wifi og viser hvert trin efterhånden som boksen melder det.
    /// Melder boksen ikke færdig eller fejl inden for 2 minutter, regnes det som uden internet.
    /// </summary>
    private async Task RunConnectAsync(string ssid, string password)
    {
        // steps collects one line per progress report and is reused on the failure screen, so the
        // user sees how far the connect got.
        var steps = new VerticalStackLayout { Spacing = 8 };
        // RunContinuationsAsynchronously keeps the code after the await below from running inline
        // inside OnStep, which the session calls as the box reports progress.
        var finished = new TaskCompletionSource<SeltabexWifiStep>(TaskCreationOptions.RunContinuationsAsynchronously);

        void AddMessage(string text, bool error = false)
        {
            // Progress can arrive from the session's callback on any thread, so adding to the
            // layout is posted to the main thread.
            MainThread.BeginInvokeOnMainThread(() => steps.Add(Caption(text, error: error)));
        }

        Show(steps, Busy());
        AddMessage(Strings.Format("BleSetup_StepConnecting", ssid));

        void OnStep(SeltabexWifiStep step)
        {
            // Only three step names matter: "associated" adds a line, and "done" or "failed" ends
            // the wait. Any other step is ignored.
            switch (step.Step)
            {
                case "associated":
                    AddMessage(Strings.Format("BleSetup_StepAssociated", ssid));
                    break;
                case "done":
                case "failed":
                    finished.TrySetResult(step);
                    break;
            }
        }

        string? error;
        try
        {
            error = await _session!.ConnectWifiAsync(ssid, password, OnStep);
            // An immediate error from ConnectWifiAsync becomes a failed step carrying that code.
            // Because TrySetResult keeps the first result, a final step that already arrived
            // through OnStep wins.
            if (error != null)
                finished.TrySetResult(new SeltabexWifiStep("failed", error));
        }
        catch (Exception ex) { Lost(ex); return; }

        // The wait is capped at 2 minutes. If no final step arrives in that time, the outcome is
        // reported as noInternet instead of an endless spinner.
        var outcome = await Task.WhenAny(finished.Task, Task.Delay(TimeSpan.FromMinutes(2))) == finished.Task
            ? finished.Task.Result
            : new SeltabexWifiStep("failed", "noInternet");

        // On success, status is read again with advance set, which moves on to activation once the
        // box has internet.
        if (outcome.Step == "done")
        {
            Show(Caption(Strings.Format("BleSetup_StepDone", ssid)), Busy());
            await ShowStatusAsync(advance: true);
            return;
        }

        // Known codes map to their own message keys, each formatted with the SSID; any other code
        // falls back to the general failure text.
        var message = Strings.Format(outcome.Code switch
        {
            "wrongPassword" => "BleSetup_Fail_wrongPassword",
            "notFound" => "BleSetup_Fail_notFound",
            "only5ghz" => "BleSetup_Fail_only5ghz",
            "noInternet" => "BleSetup_Fail_noInternet",
            "busy" => "BleSetup_Fail_busy",
            _ => "BleSetup_Fail_failed",
        }, ssid);
        // Try again reopens the password screen for the same SSID, and the other choice goes back
        // to status.
        Show(steps,
            Caption(message, error: true),
            PrimaryButton(Strings.Get("BleSetup_TryAgain"), () => { ShowPassword(ssid); return Task.CompletedTask; }),
            SecondaryButton(Strings.Get("BleSetup_ChooseOtherWifi"), ShowStatusAsync));
    }

    // --- aktivering -------------------------------------------------------

    /// <summary>Vilkårsteksten med et link der åbner vilkårssiden.</summary>
    private FormattedString TermsText()
    {
        // The sentence is split into three spans, so only the middle one is underlined and carries
        // the tap that opens the terms.
        var text = new FormattedString { Spans = { new Span { Text = Strings.Get("LicenseGate_TermsPrefix") } } };
        var link = new Span
        {
            Text = Strings.Get("LicenseGate_TermsLink"),
            TextColor = Color.FromArgb("#C8A96E"),
            TextDecorations = TextDecorations.Underline,
        };
        link.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await TermsPage.ShowAsync(
                Navigation, IPlatformApplication.Current!.Services)),
        });
        text.Spans.Add(link);
        text.Spans.Add(new Span { Text = Strings.Get("LicenseGate_TermsSuffix") });
        return text;
    }

    /// <summary>
    /// Aktivering med mail og password, eller med en kode når det er muligt. Vilkår og
    /// orientering skal accepteres først. Herfra kan brugeren også oprette en konto.
    /// </summary>
    private void ShowActivate(string? error)
    {
        // Activation is step 2. When error is given, it is shown in the status line from the
        // start, for example after a failed RunActivateAsync.
        _step = 2;
        var email = Field(Strings.Get("LicenseGateOverlay_Email"), Keyboard.Email);
        var password = Field(Strings.Get("LicenseGateOverlay_Adgangskode"), Keyboard.Plain);
        password.IsPassword = true;
        var status = Caption(error ?? "", error: true);
        status.IsVisible = error != null;

        var terms = new CheckBox
        {
            Color = Color.FromArgb("#C8A96E"),
            VerticalOptions = LayoutOptions.Center,
        };
        var orientation = new CheckBox
        {
            Color = Color.FromArgb("#C8A96E"),
            VerticalOptions = LayoutOptions.Center,
        };

        var views = new List<View>
        {
            Caption(Strings.Format("BleSetup_ActivateTitle", BoxName)),
            Ramme(email),
            Ramme(password),
            status,
            CheckRow(terms, new Label { FormattedText = TermsText() }),
            CheckRow(orientation, new Label { Text = Strings.Get("LicenseGate_OrientationAccept") }),
            PrimaryButton(Strings.Get("BleSetup_Activate"), RunAsync),
        };
        // The code login button exists only when a sender for login codes was given. Like the main
        // button, it checks terms and orientation first.
        if (_sendLoginCode != null)
            views.Add(SecondaryButton(Strings.Get("CodeLogin_Button"), async () =>
            {
                if (!terms.IsChecked)
                {
                    status.Text = Strings.Get("LicenseGate_MustAcceptTerms");
                    status.IsVisible = true;
                    return;
                }
                if (!orientation.IsChecked)
                {
                    status.Text = Strings.Get("LicenseGate_MustAcceptOrientation");
                    status.IsVisible = true;
                    return;
                }
                // The check is repeated inside the handler because the lambda reads the field when
                // it runs, not when the button was built.
                if (_sendLoginCode == null) return;
                if (await CodeLoginPage.ShowAsync(Navigation, _sendLoginCode,
                    (contact, kode) =>
                    {
                        // med @ er det en mail, ellers et telefonnummer
                        var telefon = contact.Contains('@') ? null : contact;
                        var mail = contact.Contains('@') ? contact.Trim() : null;
                        // The callback gets the contact and code from the code login page and
                        // activates with no password, so Activate takes the code path. The string
                        // it returns is the error, or null when activation succeeded.
                        return ActivateOverBleAsync(key => Activate(mail, null, telefon, kode, key));
                    }, (email.Text ?? "").Trim()))
                    ShowActivated();
            }));
        // Create account replaces this form with the signup form, whose Back button returns here
        // through TilbageTilAktiveringAsync.
        views.Add(SecondaryButton(Strings.Get("BleSetup_CreateAccount"), StartSignupAsync));
        Show(views.ToArray());

        async Task RunAsync()
        {
            // The checks run in a fixed order and stop at the first failure: missing credentials,
            // terms, then orientation. The email needs non-space text, while the password only has
            // to be non-empty and is sent untrimmed.
            if (string.IsNullOrWhiteSpace(email.Text) || string.IsNullOrEmpty(password.Text))
            {
                status.Text = Strings.Get("LicenseGate_MissingCredentials");
                status.IsVisible = true;
                return;
            }
            if (!terms.IsChecked)
            {
                status.Text = Strings.Get("LicenseGate_MustAcceptTerms");
                status.IsVisible = true;
                return;
            }
            if (!orientation.IsChecked)
            {
                status.Text = Strings.Get("LicenseGate_MustAcceptOrientation");
                status.IsVisible = true;
                return;
            }
            var e = email.Text.Trim();
            // e is captured as a local, so the activation uses the address as it was when the
            // button was pressed.
            await RunActivateAsync(key => Activate(e, password.Text, null, null, key));
        }
    }

    /// <summary>
    /// Bliv kunde: formularen udfyldes i appen, telefonen bekræftes med en kode, og
    /// betalingen sker på den hostede betalingsside.
    /// </summary>
    private Task StartSignupAsync()
    {
        // Signup counts as the activation step for the header; in pure signup mode Show leaves the
        // header out anyway.
        _step = 2;

        var fornavn = Field(Strings.Get("BleSetup_SignupFirstName"), Keyboard.Text);
        var efternavn = Field(Strings.Get("BleSetup_SignupLastName"), Keyboard.Text);
        var email = Field(Strings.Get("LicenseGateOverlay_Email"), Keyboard.Email);
        var password = Field(Strings.Get("LicenseGateOverlay_Adgangskode"), Keyboard.Plain);
        password.IsPassword = true;
        var gentag = Field(Strings.Get("BleSetup_SignupRepeatPassword"), Keyboard.Plain);
        gentag.IsPassword = true;

        var telefon = Field(Strings.Get("BleSetup_SignupPhone"), Keyboard.Telephone);
        var kode = Field(Strings.Get("BleSetup_SignupPhoneCode"), Keyboard.Numeric);
        // Both pickers list SignupCountries.All in the same order, so an index means the same
        // country in either one. The starting index comes from the app language.
        var lande = SignupCountries.All;
        var land = Liste(lande.Select(l => $"{l.Flag}  {l.Name}").ToList());
        var standard = SignupCountries.DefaultIndex(Strings.Language);
        var landekode = Liste(lande.Select(l => $"{l.Flag}  +{l.Dial}").ToList());
        land.SelectedIndex = standard;
        landekode.SelectedIndex = standard;
        // landValgtSelv records that the user picked a country that differs from the dial code.
        // From then on, a typed prefix changes only the dial code, not the country.
        var landValgtSelv = false;
        land.SelectedIndexChanged += (_, __) =>
        {
            // A cleared selection (-1) is ignored. Picking a country always moves the dial code to
            // match it.
            if (land.SelectedIndex < 0) return;
            if (land.SelectedIndex != landekode.SelectedIndex) landValgtSelv = true;
            landekode.SelectedIndex = land.SelectedIndex;
        };
        telefon.TextChanged += (_, e) =>
        {
            // et nummer med landekode vælger landekoden, og landet hvis brugeren ikke selv har valgt
            var i = SignupCountries.IndexFromNumber(e.NewTextValue);
            // A negative index means the number has no recognised prefix, so both pickers stay as
            // they are.
            if (i < 0) return;
            landekode.SelectedIndex = i;
            // The country follows the number only while the user has not chosen a country. Typing
            // a number with another country's prefix before touching the country picker switches
            // both pickers.
            if (!landValgtSelv && land.SelectedIndex != i) { land.SelectedIndex = i; landValgtSelv = false; }
        };

        // The dial code picker has a fixed width of 150, and the number field takes the rest.
        var telefonLinje = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(150)),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 10,
        };
        telefonLinje.Add(Ramme(landekode), 0, 0);
        telefonLinje.Add(Ramme(telefon), 1, 0);

        var navne = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10,
        };
        navne.Add(Ramme(fornavn), 0, 0);
        navne.Add(Ramme(efternavn), 1, 0);

        // Hver ramme for sig, så de kan vises og skjules med sit felt.
        var rEmail = Ramme(email);
        var rPassword = Ramme(password);
        var rGentag = Ramme(gentag);
        var rLand = Ramme(land);
        var rKode = Ramme(kode);

        // Vilkår og orientering er to særskilte valg.
        var vilkaar = new CheckBox { Color = Color.FromArgb("#C8A96E"), VerticalOptions = LayoutOptions.Center };
        var orientering = new CheckBox { Color = Color.FromArgb("#C8A96E"), VerticalOptions = LayoutOptions.Center };
        var vilkaarRaekke = CheckRow(vilkaar, new Label { FormattedText = TermsText() });
        var orienteringRaekke = CheckRow(orientering, new Label { Text = Strings.Get("LicenseGate_OrientationAccept") });

        var samtykke = new CheckBox { Color = Color.FromArgb("#C8A96E"), VerticalOptions = LayoutOptions.Center };
        var samtykkeRaekke = CheckRow(samtykke, new Label { Text = Strings.Get("BleSetup_SignupConsent") });

        // status is the one message line shared, through Status(), by the form, the code page and
        // the results of sending a code.
        var status = Caption("", error: true);
        status.IsVisible = false;
        // kodeKrav shows the password rules live, and kodeEns appears only while the repeated
        // password differs.
        var kodeKrav = Caption("", error: true);
        kodeKrav.FontSize = 14;
        kodeKrav.IsVisible = false;
        var kodeEns = Caption(Strings.Get("BleSetup_SignupPasswordsDiffer"), error: true);
        kodeEns.FontSize = 14;
        kodeEns.IsVisible = false;

        // The button is declared first and assigned afterwards, so the local functions below can
        // refer to it; Valider enables and disables it.
        Button? videre = null;
        videre = PrimaryButton(Strings.Get("BleSetup_SignupNext"), async () => await OpretAsync());

        // Krav vises med det samme, mens man skriver.
        void Valider()
        {
            // The rules line has three states: a neutral hint before anything is typed, a list of
            // what is missing while typing, and the OK text once PasswordRules returns nothing.
            // For "abc" the list names length, uppercase and digit.
            var problemer = PasswordRules(password.Text);
            var udfyldt = !string.IsNullOrEmpty(password.Text);
            kodeKrav.IsVisible = true;
            kodeKrav.Text = udfyldt
                ? problemer.Count > 0
                    ? Strings.Format("BleSetup_PwNeeds", string.Join(", ", problemer))
                    : Strings.Get("BleSetup_PwOk")
                : Strings.Get("BleSetup_PwRules");
            kodeKrav.TextColor = Color.FromArgb(udfyldt
                ? (problemer.Count > 0 ? "#E08A8A" : "#6FCF97")
                : "#8A9AB8");
            // The mismatch note stays hidden while the repeat field is empty, so it does not
            // appear before the user starts typing there.
            kodeEns.IsVisible = !string.IsNullOrEmpty(gentag.Text) && gentag.Text != password.Text;
            // Next is enabled only when every condition in KanOpretteMedKode holds, and it is
            // dimmed to 0.4 otherwise.
            var klar = KanOpretteMedKode();
            videre!.IsEnabled = klar;
            videre.Opacity = klar ? 1 : 0.4;
        }

        bool EmailGyldig()
        {
            var e = (email.Text ?? "").Trim();
            return e.Length > 4 && e.IndexOf('@') > 0 && e.LastIndexOf('.') > e.IndexOf('@') + 1 && !e.EndsWith('.');
        }

        // Nok cifre til at være et telefonnummer.
        bool TelefonGyldig() => (telefon.Text ?? "").Count(char.IsDigit) >= 6;

        // This is the single gate for Next: both names filled, email and phone shapes, password
        // rules, a matching repeat, and all three checkboxes.
        bool KanOpretteMedKode()
            => !string.IsNullOrWhiteSpace(fornavn.Text)
            && !string.IsNullOrWhiteSpace(efternavn.Text) && EmailGyldig()
            && TelefonGyldig()
            && PasswordRules(password.Text).Count == 0
            && password.Text == gentag.Text && vilkaar.IsChecked
            && orientering.IsChecked && samtykke.IsChecked;

        // Every field and checkbox that feeds the gate re-runs Valider on change; the code field
        // and the two pickers take no part.
        foreach (var felt in new[] { fornavn, efternavn, email, password, gentag, telefon })
            felt.TextChanged += (_, __) => Valider();
        foreach (var kryds in new[] { vilkaar, orientering, samtykke })
            kryds.CheckedChanged += (_, __) => Valider();

        async Task OpretAsync()
        {
            // The explicit checks give specific messages for empty fields and a differing repeat.
            // The gate after them ends silently, since the dimmed Next button already shows that
            // the form is not ready.
            if (string.IsNullOrWhiteSpace(fornavn.Text) || string.IsNullOrWhiteSpace(efternavn.Text)
                || string.IsNullOrWhiteSpace(email.Text) || string.IsNullOrEmpty(password.Text)
                || string.IsNullOrWhiteSpace(telefon.Text))
            {
                Status(Strings.Get("BleSetup_SignupFillAll"));
                return;
            }
            if (password.Text != gentag.Text)
            {
                Status(Strings.Get("BleSetup_SignupPasswordsDiffer"));
                return;
            }
            if (!KanOpretteMedKode()) return;
            if (!vilkaar.IsChecked)
            {
                Status(Strings.Get("LicenseGate_MustAcceptTerms"));
                return;
            }
            if (!orientering.IsChecked)
            {
                Status(Strings.Get("LicenseGate_MustAcceptOrientation"));
                return;
            }
            if (!samtykke.IsChecked)
            {
                Status(Strings.Get("BleSetup_SignupNeedConsent"));
                return;
            }
            // Only a code that was sent moves on to the code page; otherwise the form stays with
            // the message set by SendKodeAsync.
            if (await SendKodeAsync()) Koden(null);
        }

        async Task<bool> SendKodeAsync()
        {
            try
            {
                // The number is sent in E.164 form, built from the dial code picker and the typed
                // text, together with the app language.
                using var svar = await Portal.PostAsJsonAsync($"{PortalBase}/api/app/signup/phone-code",
                    new { phone = Telefon(), language = Strings.Language });
                var body = await svar.Content.ReadFromJsonAsync<JsonObject>();
                // Success requires "sent": true in the reply. A reply without it shows the
                // phone-taken text for "phoneInUse" and a general failure otherwise. A timeout, a
                // network error or a body that is not JSON lands in the catch and shows no
                // internet.
                if (body?["sent"]?.GetValue<bool>() == true) return true;
                Status(Strings.Get(body?["code"]?.GetValue<string>() == "phoneInUse"
                    ? "BleSetup_SignupPhoneTaken"
                    : "BleSetup_SignupCodeFailed"));
            }
            catch
            {
                Status(Strings.Get("BleSetup_SignupNoInternet"));
            }
            return false;
        }

        // The number is rebuilt on each call, so a change to the dial code or number on the form
        // is used by the next send and by the signup request.
        string Telefon() => SignupCountries.ToE164(telefon.Text, landekode.SelectedIndex);

        // Siden med koden der er sendt til telefonen.
        void Koden(string? fejl)
        {
            // The code page reuses the form's status line and code field. Moving these views
            // between pages works because Show clears _body before adding them.
            Show(Caption(Strings.Format("BleSetup_SignupCodeSentTo", Telefon()), error: false),
                rKode,
                status,
                PrimaryButton(Strings.Get("BleSetup_SignupCreate"), Af),
                SecondaryButton(Strings.Get("BleSetup_SignupResend"), async () =>
                {
                    if (await SendKodeAsync())
                        Status(Strings.Get("BleSetup_SignupCodeSent"), error: false);
                }),
                SecondaryButton(Strings.Get("BleSetup_Back"), () =>
                {
                    Vis(null);
                    return Task.CompletedTask;
                }));
            // Status is posted after Show, so the message lands on the label inside the new page;
            // null hides the label.
            Status(fejl, error: true);
            MainThread.BeginInvokeOnMainThread(() => kode.Focus());
        }

        void Status(string? tekst, bool error = true)
        {
            // The update is posted to the main thread, so Status can be called after the awaits in
            // SendKodeAsync and Af.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                status.Text = tekst ?? "";
                status.TextColor = Color.FromArgb(error ? "#E08A8A" : "#6FCF97");
                // The line is visible exactly when text is given; an empty string still shows the
                // line.
                status.IsVisible = tekst != null;
            });
        }

        void Vis(string? fejl)
        {
            // The form always ends with Next and Back. Back leads to activation, or closes the
            // page in pure signup.
            Show(Caption(Strings.Get("BleSetup_SignupIntro"), error: false),
                navne, rEmail, rPassword, kodeKrav, rGentag, kodeEns, rLand, telefonLinje,
                vilkaarRaekke, orienteringRaekke, samtykkeRaekke, status,
                videre!, SecondaryButton(Strings.Get("BleSetup_Back"), TilbageTilAktiveringAsync));
            Status(fejl);
        }

        // Oversigt over prisen før betaling.
        void Kvittering(JsonObject svar, string payUrl)
        {
            // Amounts arrive in minor units. A missing currency falls back to DKK, missing paid
            // months to 12, and missing total months to the paid months, in which case no bonus
            // line shows.
            var valuta = svar["currency"]?.GetValue<string>() ?? "DKK";
            var total = ReadInt(svar["totalMinor"]);
            var maanedlig = ReadInt(svar["monthlyMinor"]);
            var betalt = ReadInt(svar["paidMonths"]) ?? 12;
            var maaneder = ReadInt(svar["months"]) ?? betalt;

            var linjer = new VerticalStackLayout { Spacing = 10 };

            // Converts minor units to a two-decimal amount in the current culture: 14900 with DKK
            // gives 149.00 DKK, or 149,00 DKK under a Danish culture.
            string Beloeb(int minor) => $"{(decimal)minor / 100m:N2} {valuta}";

            void Linje(string venstre, string hoejre, bool fed = false)
            {
                var linje = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    ColumnSpacing = 12,
                };
                linje.Add(new Label
                {
                    Text = venstre,
                    FontFamily = Thin,
                    FontSize = fed ? 19 : 16,
                    TextColor = Color.FromArgb(fed ? "#E8EDF5" : "#AEB4C4"),
                    LineBreakMode = LineBreakMode.WordWrap,
                }, 0, 0);
                linje.Add(new Label
                {
                    Text = hoejre,
                    FontFamily = Thin,
                    FontSize = fed ? 19 : 16,
                    TextColor = Color.FromArgb("#E8EDF5"),
                    HorizontalTextAlignment = TextAlignment.End,
                }, 1, 0);
                linjer.Add(linje);
            }

            linjer.Add(new Label { Text = Strings.Get("BleSetup_SummaryProduct"), FontFamily = Thin, FontSize = 20, TextColor = Color.FromArgb("#E8EDF5") });
            // The monthly price and total lines appear only when the portal sent them as integers;
            // a value ReadInt cannot read is left out.
            if (maanedlig is int prMaaned)
                Linje(Strings.Get("BleSetup_SummaryMonthly"), Beloeb(prMaaned));
            Linje(Strings.Get("BleSetup_SummaryPeriod"), Strings.Format("BleSetup_SummaryMonths", betalt));
            // A bonus line appears when more months are given than are paid for: months 15 and
            // paidMonths 12 show 3 bonus months.
            if (maaneder > betalt)
                Linje(Strings.Get("BleSetup_SummaryBonus"), Strings.Format("BleSetup_SummaryMonths", maaneder - betalt));
            linjer.Add(new BoxView { HeightRequest = 1, Color = Color.FromArgb("#2A3558"), Margin = new Thickness(0, 4) });
            if (total is int ialt)
                Linje(Strings.Get("BleSetup_SummaryTotal"), Beloeb(ialt), true);

            // Pay opens the hosted payment page with the URL that carries the language. Back
            // returns to the code page, not to the form.
            Show(
                Caption(Strings.Get("BleSetup_SummaryTitle"), error: false),
                new Border
                {
                    BackgroundColor = Color.FromArgb("#16203D"),
                    Stroke = Color.FromArgb("#2A3558"),
                    StrokeThickness = 1,
                    StrokeShape = new RoundRectangle { CornerRadius = 14 },
                    Padding = new Thickness(22, 18),
                    Content = linjer,
                },
                Caption(Strings.Format("BleSetup_SummaryText", betalt), error: false),
                PrimaryButton(Strings.Get("BleSetup_SummaryPay"), () => PayAsync(payUrl)),
                SecondaryButton(Strings.Get("BleSetup_Back"), () => { Koden(null); return Task.CompletedTask; }));
        }

        async Task Af()
        {
            // The account is created only now, after the phone code has been typed. Reaching this
            // page required the form's gate, including all three checkboxes.
            Show(Caption(Strings.Get("BleSetup_SignupCreating"), error: false), Busy());

            JsonObject? json;
            try
            {
                // termsAccepted and consent are sent as true because the form could only be
                // submitted with those boxes checked. A country index of -1 is clamped to the
                // first country.
                using var svar = await Portal.PostAsJsonAsync($"{PortalBase}/api/app/signup",
                    new
                    {
                        name = $"{fornavn.Text?.Trim()} {efternavn.Text?.Trim()}".Trim(),
                        email = email.Text?.Trim(),
                        password = password.Text,
                        phone = Telefon(),
                        phoneCode = kode.Text?.Trim(),
                        country = lande[Math.Max(0, land.SelectedIndex)].Code,
                        termsAccepted = true,
                        consent = true,
                        language = Strings.Language,
                    });
                json = await svar.Content.ReadFromJsonAsync<JsonObject>();
            }
            catch
            {
                json = null;
            }

            // A reply counts only with success true and a payUrl string. The language is appended
            // as an extra, escaped lang parameter.
            if (json?["success"]?.GetValue<bool>() == true && json["payUrl"]?.GetValue<string>() is { } payUrl)
            {
                Kvittering(json, payUrl + "&lang=" + Uri.EscapeDataString(Strings.Language));
                return;
            }

            // The error code decides where the user lands. A wrong phone code or no usable reply
            // stays on the code page; account conflicts and password problems go back to the form.
            // A null code covers a failed request as well as a reply without success and without a
            // code.
            switch (json?["code"]?.GetValue<string>())
            {
                case "phoneCode":
                    Koden(Strings.Get("BleSetup_SignupWrongCode"));
                    break;
                case null:
                    Koden(Strings.Get("BleSetup_SignupNoInternet"));
                    break;
                case "emailExists":
                    Vis(Strings.Get("BleSetup_SignupEmailExists"));
                    break;
                case "phoneInUse":
                    Vis(Strings.Get("BleSetup_SignupPhoneInUse"));
                    break;
                case "password":
                    // For password problems, the portal's own message is shown when there is one.
                    Vis(json?["message"]?.GetValue<string>() ?? Strings.Get("BleSetup_SignupFailed"));
                    break;
                default:
                    Vis(Strings.Get("BleSetup_SignupMissing"));
                    break;
            }
        }

        // Valider runs once before the form is shown, so Next starts disabled and the rules hint
        // is visible.
        Valider();
        Vis(null);
        return Task.CompletedTask;
    }

    private static Picker Liste(IList<string> items)
    {
        // ItemsSource gets its own copy of the list.
        var picker = new Picker
        {
            ItemsSource = items.ToList(),
            TextColor = Color.FromArgb("#E8EDF5"),
            TitleColor = Color.FromArgb("#AEB4C4"),
            BackgroundColor = Colors.Transparent,
            FontSize = 17,
            FontFamily = Thin,
        };
        // The underline is removed once the native control exists, which is when HandlerChanged
        // fires.
        picker.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(picker);
        return picker;
    }

    /// <summary>Krav til et password: mindst 6 tegn, stort og lille bogstav og et ciffer.</summary>
    internal static List<string> PasswordRules(string? kode)
    {
        // Null counts as empty and so fails all four rules. Each broken rule adds its localized
        // text, and an empty list means the password is accepted: "abc1" gives length and
        // uppercase, while "Abc123" gives none. char.IsUpper and char.IsLower also accept letters
        // such as Æ and ø.
        var tekst = kode ?? "";
        var mangler = new List<string>();
        if (tekst.Length < 6) mangler.Add(Strings.Get("BleSetup_PwLength"));
        if (!tekst.Any(char.IsUpper)) mangler.Add(Strings.Get("BleSetup_PwUpper"));
        if (!tekst.Any(char.IsLower)) mangler.Add(Strings.Get("BleSetup_PwLower"));
        if (!tekst.Any(char.IsDigit)) mangler.Add(Strings.Get("BleSetup_PwDigit"));
        return mangler;
    }

    /// <summary>Et heltal fra json, <see langword="null"/> hvis det mangler eller ikke er et tal.</summary>
    internal static int? ReadInt(JsonNode? node)
    {
        try
        {
            // Any exception from GetValue<int>, such as for a string, a fraction or a number
            // outside int's range, is turned into null.
            return node == null ? null : node.GetValue<int>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Betaling i browseren; ved godkendt betaling aktiveres der med mail og engangskode.</summary>
    private async Task PayAsync(string payUrl)
    {
        // The browser page comes from the service container. Its Closed event reports a flag, and
        // CompletedUrl is read after it closes.
        var browser = IPlatformApplication.Current!.Services.GetRequiredService<InAppBrowserPage>();
        browser.Open(payUrl, Strings.Get("BleSetup_SignupPayTitle"), "seltabex-signup");
        var lukket = new TaskCompletionSource<bool>();
        // The handler removes itself on the first close, so a browser instance used again later
        // does not complete an old task.
        void OnClosed(object? s, bool ok)
        {
            browser.Closed -= OnClosed;
            lukket.TrySetResult(ok);
        }
        browser.Closed += OnClosed;
        var side = new NavigationPage(browser);
        NavigationPage.SetHasNavigationBar(browser, false);
        await Navigation.PushModalAsync(side);
        // The landing URL carries the outcome in its query, and both email and code must be
        // present. For a query email=X&code=Y, ParseQueryString gives mail X and code Y, decoding
        // any escaped characters.
        if (await lukket.Task && Uri.TryCreate(browser.CompletedUrl, UriKind.Absolute, out var landet))
        {
            var svar = System.Web.HttpUtility.ParseQueryString(landet.Query);
            var mail = svar["email"];
            if (!string.IsNullOrEmpty(mail))
            {
                var engangskode = svar["code"];
                if (!string.IsNullOrEmpty(engangskode))
                {
                    // under en ren oprettelse gives mail og kode tilbage til den der kaldte
                    if (_signupDone != null)
                    {
                        // In pure signup, mail and code go back to the caller through
                        // _signupResult, which CloseAsync puts into _signupDone.
                        _signupResult = (mail, engangskode);
                        await CloseAsync(null);
                        return;
                    }
                    // Otherwise the new account activates the box at once with the one-time code;
                    // Activate takes the code path because no password is given.
                    await RunActivateAsync(key => Activate(mail, null, null, engangskode, key));
                    return;
                }
            }
        }
        // Any other ending shows a retry screen: a close with ok false, no valid landing URL, or a
        // missing email or code. Cancelled picks the message and whether the second button reads
        // Back or Log in; both lead to TilbageTilAktiveringAsync.
        _step = 2;
        Show(Caption(Strings.Get(browser.Cancelled ? "BleSetup_PayCancelled" : "BleSetup_PayNotConfirmed"), error: true),
            PrimaryButton(Strings.Get("BleSetup_PayTryAgain"), () => PayAsync(payUrl)),
            SecondaryButton(Strings.Get(browser.Cancelled ? "BleSetup_Back" : "BleSetup_PayLogIn"),
                TilbageTilAktiveringAsync));
    }

    /// <summary>Afkrydsningsfelt med sin tekst ved siden af; et tap på teksten skifter feltet.</summary>
    private static View CheckRow(CheckBox box, Label text)
    {
        // The label is restyled in place, so it keeps its text or formatted text but takes this
        // look.
        text.FontFamily = Thin;
        text.FontSize = 13;
        text.TextColor = Color.FromArgb("#AEB4C4");
        text.VerticalOptions = LayoutOptions.Center;
        text.LineBreakMode = LineBreakMode.WordWrap;
        // Tapping the text flips the checkbox, which raises CheckedChanged and so re-runs any
        // validation hooked to it.
        text.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => box.IsChecked = !box.IsChecked) });
        var side = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        side.Add(box, 0, 0);
        side.Add(text, 1, 0);
        return side;
    }

    /// <summary>Kører en aktivering og viser resultatet: klar ved held, ellers aktiveringen med fejlen.</summary>
    private async Task RunActivateAsync(Func<string, Task<ActivateLicenseResult>> activate)
    {
        // The busy screen stays until ActivateOverBleAsync finishes. Then either the finished
        // screen shows, or the activation form with the error.
        Show(Caption(Strings.Format("BleSetup_Activating", BoxName)), Busy());
        var fejl = await ActivateOverBleAsync(activate);
        if (fejl == null) ShowActivated(); else ShowActivate(fejl);
    }

    /// <summary>
    /// Aktiverer med den givne vej (nøglen er den valgte licens, først ingen). Passer flere licenser,
    /// vælger brugeren. Giver fejlen at vise, eller <see langword="null"/> når boksen er aktiveret.
    /// </summary>
    private async Task<string?> ActivateOverBleAsync(Func<string?, Task<ActivateLicenseResult?>> activate)
    {
        ActivateLicenseResult? result;
        try
        {
            // The first attempt passes no licence key. If the reply needs a choice, the user picks
            // a label from an action sheet, and the call is repeated with that choice's key; only
            // one round of choosing is done.
            result = await activate(null);
            if (result is { NeedsSelection: true })
            {
                var picked = await DisplayActionSheet(Strings.Get("License_ChooseInstallation"),
                    Strings.Get("Common_Cancel"), null, result.Choices!.Select(c => c.Label).ToArray());
                var chosen = result.Choices!.FirstOrDefault(c => c.Label == picked);
                // Cancel, or a label that matches no choice, ends here and returns the first
                // reply's message.
                if (chosen is null) return result.Message;
                result = await activate(chosen.LicenseKey);
            }
        }
        catch (Exception ex)
        {
            DebugLog.Write("SELTABEX-BLE", $"aktivering fejlede: {ex.Message}");
            // Any exception is shown as the lost-connection text, whichever path failed.
            return Strings.Get("BleSetup_Lost");
        }
        if (result is { Success: true }) return null;
        // A failed result without a message gets the general activation-failed text.
        return string.IsNullOrWhiteSpace(result?.Message) ? Strings.Get("Main_ActivationFailed") : result.Message;
    }

    private void ShowActivated()
    {
        // Step 3 turns the header into the done state and drops the box name line.
        _step = 3;
        _sound?.PlayFoundAsync();
        // On the network path no status was read, so a fallback result is built from BoxName and
        // _code. In both cases Activated is set to true for the caller.
        var result = (_result ?? new BleSetupResult(BoxName, "none", null, null, false, BoxName, _code, false)) with { Activated = true };
        Show(
            Caption(Strings.Get("BleSetup_ActivatedText")),
            PrimaryButton(Strings.Get("BleSetup_Done"), () => CloseAsync(result)));
    }

    /// <summary>Lader boksen søge efter wifi og viser listen, så brugeren kan skifte net.</summary>
    private async Task ChooseWifiAsync()
    {
        // Unlike ShowStatusAsync, this lists networks whatever the box's state, so an activated
        // box or one already on Wi‑Fi can be moved to another network.
        _step = 1;
        Show(Caption(Strings.Get("BleSetup_WifiListTitle")), Busy());
        IReadOnlyList<WifiNetwork> nets;
        try { nets = await _session!.ScanWifiAsync(); }
        catch (Exception ex) { Lost(ex); return; }

        var views = new List<View> { Caption(Strings.Get("BleSetup_WifiListTitle")) };
        foreach (var net in WifiChoices(nets)) views.Add(WifiRow(net));
        views.Add(SecondaryButton(Strings.Get("BleSetup_SearchAgain"), ChooseWifiAsync));
        views.Add(SecondaryButton(Strings.Get("Common_Cancel"), ShowStatusAsync));
        Show(views.ToArray());
    }

    /// <summary>Forbindelsen er tabt: tilbyd at forbinde igen eller søge forfra.</summary>
    private void Lost(Exception ex)
    {
        // Lost can be called from background continuations, so the screen change is posted to the
        // main thread. Try again reconnects to the last box from scratch, including a new code
        // entry when the box asks for one.
        DebugLog.Write("SELTABEX-BLE", $"forbindelsen tabt: {ex.Message}");
        MainThread.BeginInvokeOnMainThread(() => Show(
            Caption(Strings.Get("BleSetup_Lost"), error: true),
            PrimaryButton(Strings.Get("BleSetup_TryAgain"), async () =>
            {
                var box = _box;
                if (box != null) await OpenAsync(box);
            }),
            SecondaryButton(Strings.Get("BleSetup_SearchAgain"), SearchAsync)));
    }

    // --- delte ting ----------------------------------------------------

    private static string Thin =>
        DeviceInfo.Platform == DevicePlatform.Android ? "sans-serif-light" : "HelveticaNeue-Light";

    /// <summary>Viser signalstyrken til boksen i toppen, opdateret hvert andet sekund.</summary>
    private void StartSignalWatch()
    {
        // The timer is created once per page and restarted on later Loaded events.
        if (_signalTimer != null) { _signalTimer.Start(); return; }
        _signalTimer = Dispatcher.CreateTimer();
        _signalTimer.Interval = TimeSpan.FromSeconds(2);
        _signalTimer.Tick += async (_, _) => await UpdateSignalAsync();
        _signalTimer.Start();
    }

    private bool _signalReading;

    private async Task UpdateSignalAsync()
    {
        // Ticks come every 2 s, but a read can take longer; the flag skips ticks while a read is
        // still running.
        if (_signalReading) return;
        _signalReading = true;
        try
        {
            // The session is read into a local once, because CloseAsync or a reconnect may clear
            // _session during the await.
            var session = _session;
            var rssi = session != null ? await session.ReadRssiAsync() : null;
            if (rssi == null) { _signal.IsVisible = false; return; }
            // RSSI bands: -65 and up is good, -66 to -80 is fair, and anything lower is weak. A
            // reading of -70 falls in the middle band.
            var key = rssi.Value switch { >= -65 => ("BleSetup_SignalGood", "#6FCF97"), >= -80 => ("BleSetup_SignalOk", "#C8A96E"), _ => ("BleSetup_SignalWeak", "#E08A8A") };
            _signal.Text = Strings.Format("BleSetup_Signal", Strings.Get(key.Item1), rssi.Value);
            _signal.TextColor = Color.FromArgb(key.Item2);
            _signal.IsVisible = true;
        }
        finally
        {
            _signalReading = false;
        }
    }

    private readonly Label _signal;
    private IDispatcherTimer? _signalTimer;
    private readonly AlarmSoundService? _sound;

    /// <summary>Tæller for visninger, så en ældre visning ikke overskriver en nyere.</summary>
    private int _showVersion;

    /// <summary>
    /// Skifter sidens indhold. Inden for samme trin byttes indholdet direkte; ved et nyt
    /// trin tones det gamle ud og det nye glider ind.
    /// </summary>
    private void Show(params View[] views)
    {
        // All content changes go through the main thread. The version taken there lets a newer
        // Show win while an older one is still fading out.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var version = ++_showVersion;
            // Same step means the first child is a header whose ClassId matches the current _step,
            // for example "trin1" in step 1 or the welcome's "trin-1"; the content is then swapped
            // without animation. In pure signup there is no header, so every change fades.
            var sammeTrin = _body.Children.Count > 0
                && _body.Children[0] is View forrigeTop
                && forrigeTop.ClassId == $"trin{_step}";
            if (!sammeTrin && _body.Children.Count > 0)
                await _body.FadeToAsync(0, 120, Easing.CubicIn);
            // If another Show started during the 120 ms fade, this call gives up and leaves the
            // screen to the newer one.
            if (version != _showVersion) return;
            _body.Clear();
            // The header is built fresh from _step for each screen; the welcome (step -1) and pure
            // signup go without it.
            if (_step >= 0 && _signupDone == null)
                _body.Add(StepHeader());
            foreach (var view in views)
                _body.Add(view);

            if (sammeTrin)
            {
                // Opacity is set to 1 in case an earlier fade left the body dimmed.
                _body.Opacity = 1;
                return;
            }
            // For a new step, the content starts 16 units lower and slides up while fading in over
            // 260 ms.
            _body.TranslationY = 16;
            await Task.WhenAll(
                _body.FadeToAsync(1, 260, Easing.CubicOut),
                _body.TranslateToAsync(0, 0, 260, Easing.CubicOut));
        });
    }

    /// <summary>
    /// Toppen af hvert trin: prikker for hvor langt brugeren er, et ikon, en overskrift
    /// og navnet på den boks der sættes op.
    /// </summary>
    private View StepHeader()
    {
        var prikker = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 0, 10) };
        // Four dots stand for steps 0 to 3: the current one is wide, earlier ones are marked done,
        // and later ones are dim. At step 2 the dots read done, done, current, pending.
        for (var i = 0; i < 4; i++)
        {
            prikker.Add(new BoxView
            {
                HeightRequest = 8,
                WidthRequest = i == _step ? 24 : 8,
                CornerRadius = 4,
                Color = Color.FromArgb(i == _step ? "#C8A96E" : i < _step ? "#6FCF97" : "#2A3558"),
            });
        }

        // Step 0 uses the Bluetooth path icon, step 1 NavMenuIcons.Kommunikation, step 2 the logo
        // mark, and step 3 a check mark.
        View ikon = _step switch
        {
            2 => new Image { Source = "logo_mark.png", WidthRequest = 46, HeightRequest = 46, Aspect = Aspect.AspectFit },
            3 => new Label { Text = "✓", FontSize = 40, TextColor = Color.FromArgb("#6FCF97"), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center },
            _ => new Microsoft.Maui.Controls.Shapes.Path
            {
                Data = _step == 0 ? NavMenuIcons.Bluetooth : NavMenuIcons.Kommunikation,
                Fill = Color.FromArgb("#C8A96E"),
                Aspect = Stretch.Uniform,
                WidthRequest = 40,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            },
        };
        var ramme = new Border
        {
            WidthRequest = 88,
            HeightRequest = 88,
            Padding = 0,
            HorizontalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = 44 },
            BackgroundColor = Color.FromArgb(_step == 3 ? "#102A1E" : "#16203D"),
            Stroke = Color.FromArgb(_step == 3 ? "#2F7A52" : "#34406A"),
            StrokeThickness = 1.5,
            Content = ikon,
        };
        // Any step from 3 on gets the done title with the box name.
        var titel = _step switch
        {
            0 => Strings.Get("BleSetup_HeadFind"),
            1 => Strings.Get("BleSetup_HeadInternet"),
            2 => Strings.Get("BleSetup_HeadActivate"),
            _ => Strings.Format("BleSetup_ActivatedTitle", BoxName),
        };
        // ClassId tags the header with its step; Show reads it from the first child to decide
        // whether the next screen belongs to the same step.
        var felter = new VerticalStackLayout
        {
            ClassId = $"trin{_step}",
            Spacing = 14,
            Margin = new Thickness(0, 0, 0, 6),
            Children =
            {
                prikker,
                ramme,
                new Label { Text = titel, FontFamily = Thin, FontSize = 30, TextColor = Color.FromArgb("#E8EDF5"), HorizontalTextAlignment = TextAlignment.Center },
            },
        };
        // navnet på boksen trinnet gælder for, indtil den er klar
        if (_step < 3)
        {
            // The name comes from the BLE box or, on the network path, from the name given to
            // ShowOverNetworkAsync.
            var boksnavn = _box?.Name ?? _netName;
            if (!string.IsNullOrEmpty(boksnavn))
                felter.Children.Add(new Label
                {
                    Text = boksnavn,
                    FontFamily = "Outfit",
                    FontSize = 15,
                    Margin = new Thickness(0, -8, 0, 0),
                    TextColor = Color.FromArgb("#C8A96E"),
                    HorizontalTextAlignment = TextAlignment.Center,
                });
        }
        return felter;
    }

    /// <summary>
    /// Every plain line of text on the page is built here; error changes only the colour.
    /// </summary>
    private static Label Caption(string text, bool error = false) => new()
    {
        Text = text,
        Style = (Style)Microsoft.Maui.Controls.Application.Current!.Resources["CaptionLabel"],
        FontFamily = Thin,
        FontSize = 16,
        HorizontalTextAlignment = TextAlignment.Center,
        TextColor = Color.FromArgb(error ? "#E08A8A" : "#AEB4C4"),
        LineBreakMode = LineBreakMode.WordWrap,
    };

    /// <summary>
    /// A running spinner, used as the placeholder during every wait.
    /// </summary>
    private static ActivityIndicator Busy() => new()
    {
        IsRunning = true,
        Color = Color.FromArgb("#C8A96E"),
        HeightRequest = 36,
    };

    /// <summary>
    /// Spelling and prediction are switched off, so codes, emails and passwords are not altered by
    /// the keyboard.
    /// </summary>
    private static Entry Field(string placeholder, Keyboard keyboard)
    {
        var entry = new Entry
        {
            Placeholder = placeholder,
            Keyboard = keyboard,
            BackgroundColor = Colors.Transparent,
            TextColor = Color.FromArgb("#E8EDF5"),
            PlaceholderColor = Color.FromArgb("#AEB4C4"),
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            FontSize = 17,
        };
        entry.HandlerChanged += (_, __) => LicenseGateOverlay.RemoveUnderline(entry);
        return entry;
    }

    /// <summary>
    /// Frames an input so that the fields, once their underline is removed, still show an outline.
    /// </summary>
    private static Border Ramme(View content) => new()
    {
        BackgroundColor = Color.FromArgb("#16203D"),
        Stroke = Color.FromArgb("#34406A"),
        StrokeThickness = 1,
        StrokeShape = new RoundRectangle { CornerRadius = 8 },
        Padding = new Thickness(10, 2),
        Content = content,
    };

    /// <summary>
    /// The action runs from an async Clicked handler; taking a Func&lt;Task&gt; lets screens pass
    /// methods such as ShowStatusAsync directly.
    /// </summary>
    private static Button PrimaryButton(string text, Func<Task> action)
    {
        var button = new Button
        {
            Text = text,
            BackgroundColor = Color.FromArgb("#E8EDF5"),
            TextColor = Color.FromArgb("#0B1020"),
            HeightRequest = 56,
            FontSize = 18,
            FontFamily = Thin,
            CornerRadius = 28,
        };
        button.Clicked += async (_, _) => await action();
        return button;
    }

    private static Button SecondaryButton(string text, Func<Task> action)
    {
        var button = new Button
        {
            Text = text,
            BackgroundColor = Colors.Transparent,
            BorderColor = Color.FromArgb("#34406A"),
            BorderWidth = 1,
            TextColor = Color.FromArgb("#E8EDF5"),
            HeightRequest = 52,
            FontSize = 17,
            FontFamily = Thin,
            CornerRadius = 26,
        };
        button.Clicked += async (_, _) => await action();
        return button;
    }

    private static View Row(string title, string detail, Func<Task>? tap, View? accessory = null)
    {
        // Column 0 holds the title and detail, column 1 the optional accessory such as signal
        // bars, and column 2 an arrow that appears only when the row is tappable. An empty detail
        // is hidden.
        var grid = new Grid
        {
            Padding = new Thickness(14, 12),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
        };
        if (accessory != null) grid.Add(accessory, 1, 0);
        grid.Add(new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = title, FontFamily = Thin, FontSize = 19, TextColor = Color.FromArgb("#E8EDF5") },
                new Label { Text = detail, FontFamily = Thin, FontSize = 14, TextColor = Color.FromArgb("#8A9AB8"), IsVisible = detail.Length > 0 },
            },
        }, 0, 0);
        if (tap != null)
            grid.Add(new Label { Text = "›", FontSize = 22, TextColor = Color.FromArgb("#C8A96E"), VerticalOptions = LayoutOptions.Center }, 2, 0);

        var row = new Border
        {
            BackgroundColor = Color.FromArgb("#16203D"),
            Stroke = Color.FromArgb("#2A3558"),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Content = grid,
        };
        // Only tappable rows get a gesture, and the whole bordered row reacts, not just the arrow.
        if (tap != null)
            row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await tap()) });
        return row;
    }

    /// <summary>
    /// A status line with a tick or a cross. When detail is given the text reads "title: detail",
    /// as in the Wi‑Fi line with its SSID.
    /// </summary>
    private static View Check(string title, string? detail, bool ok, bool optional = false)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
        };
        grid.Add(new Label
        {
            Text = ok ? "✓" : "✗",
            FontSize = 22,
            VerticalOptions = LayoutOptions.Center,
            TextColor = Color.FromArgb(ok ? "#6FCF97" : optional ? "#7E8AA6" : "#E08A8A"),
        }, 0, 0);
        grid.Add(new Label
        {
            Text = detail == null ? title : $"{title}: {detail}",
            FontFamily = Thin,
            FontSize = 18,
            TextColor = Color.FromArgb("#E8EDF5"),
            VerticalOptions = LayoutOptions.Center,
        }, 1, 0);
        return grid;
    }
}
