/*
 * A modal MAUI page that lets the user pick a wifi network for the tablet, type its password and
 * then wait while the switch happens. Each of the three static entry points builds the page in a
 * mode and passes it to VisAsync, which pushes it and awaits _faerdig until LukAsync completes it
 * with true or false. The page swaps between a list panel, a password panel and a waiting panel by
 * toggling visibility: HentNetAsync fills the list, a tap leads to VisKode or ForbindAsync, and
 * ForbindAsync picks the cloud relay, the queued activation or the local switch. The _valgt,
 * _venter and _forbind state and the one countdown timer _ur are shared by all three switch paths.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

public sealed class SeltabexInternetPage : ContentPage
{
    /// <summary>
    /// Target of the local-switch countdown and length of its polling window; the cloud path adds
    /// one minute to this for its window, giving 200 seconds.
    /// </summary>
    private static readonly TimeSpan VentPaaSkift = TimeSpan.FromSeconds(140);
    private readonly IApiClient _api;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Polled every 2 seconds by the local switch; a reachable API together with a cleared pending
    /// token counts as success.
    /// </summary>
    private readonly Func<bool> _apiReachable;
    /// <summary>
    /// Result of the whole modal. LukAsync uses TrySetResult, so only the first close decides it,
    /// and every polling loop checks IsCompleted so it stops once the user has cancelled.
    /// </summary>
    private readonly TaskCompletionSource<bool> _faerdig = new();
    private readonly Label _tekst;
    private readonly Label _status;
    private readonly VerticalStackLayout _liste;
    private readonly ActivityIndicator _henter;
    private readonly View _valgTrin;
    private readonly View _kodeTrin;
    private readonly View _venteTrin;
    private readonly Label _valgtNet;
    private readonly Entry _kode;
    private readonly Label _venteTekst;
    /// <summary>
    /// Shown only while a countdown runs; StartNedtaelling and StopNedtaelling toggle its
    /// visibility.
    /// </summary>
    private readonly Label _nedtaelling = new() { FontFamily = "DMMonoLight", FontSize = 14, TextColor = Color.FromArgb("#C8A96E"), HorizontalTextAlignment = TextAlignment.Center };
    /// <summary>
    /// The running countdown timer, or null when none runs.
    /// </summary>
    private Microsoft.Maui.Dispatching.IDispatcherTimer? _ur;

    /// <summary>
    /// Stops any earlier timer first so that only one ticks, then redraws once a second from a
    /// captured start time. With forventet at 140 s and 30 s gone, the label shows 1:50 left and
    /// 0:30 elapsed; after 150 s, the remaining time is no longer positive, so only the elapsed
    /// 2:30 appears with the over-time text.
    /// </summary>
    private void StartNedtaelling(TimeSpan forventet)
    {
        StopNedtaelling();
        var start = DateTime.UtcNow;
        void Vis()
        {
            var gaaet = DateTime.UtcNow - start;
            var tilbage = forventet - gaaet;
            _nedtaelling.Text = tilbage > TimeSpan.Zero
                ? Strings.Format("SeltabexNet_TimerLeft", Tid(tilbage), Tid(gaaet))
                : Strings.Format("SeltabexNet_TimerOver", Tid(gaaet));
        }
        // Drawn once at once, so the label is not blank for the first second before the first
        // tick.
        Vis();
        _nedtaelling.IsVisible = true;
        _ur = Dispatcher.CreateTimer();
        _ur.Interval = TimeSpan.FromSeconds(1);
        _ur.Tick += (_, _) => Vis();
        _ur.Start();
    }

    /// <summary>
    /// Can be called when no timer runs; in that case it only hides the label.
    /// </summary>
    private void StopNedtaelling()
    {
        _ur?.Stop();
        _ur = null;
        _nedtaelling.IsVisible = false;
    }

    /// <summary>
    /// Minutes are truncated total minutes and seconds are zero-padded, so 125 s gives "2:05" and
    /// 65 minutes gives "65:00".
    /// </summary>
    private static string Tid(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    private readonly Button _forbind;
    /// <summary>
    /// Row borders keyed by SSID. Both are cleared on every rescan, and a repeated SSID overwrites
    /// its dictionary entry while both rows still go into the list.
    /// </summary>
    private readonly Dictionary<string, Border> _raekker = new();

    /// <summary>
    /// SSID from the last accepted tap; ForbindAsync does nothing while this is null.
    /// </summary>
    private string? _valgt;
    /// <summary>
    /// Re-entry guard: while a switch runs, the Enter key, the button and open-network taps all
    /// return early from ForbindAsync.
    /// </summary>
    private bool _venter;

    // I kø-tilstand står serveren for aktivering og omskift; siden følger blot med.
    private (string Mail, string Kode, Func<List<LicenseChoice>, Task<string?>> Valg)? _koe;

    /// <summary>Viser wifi-siden som modal og afventer tabletten — true hvis skiftet lykkedes.</summary>
    public static Task<bool> ShowAsync(INavigation nav, IApiClient api, ISettingsService settings, Func<bool> apiReachable)
        => VisAsync(nav, new SeltabexInternetPage(api, settings, apiReachable, false, null));

    /// <summary>Skift-udgaven (fra indstillingerne): "Skift wifi-netværk" i stedet for
    /// "Vælg SeltabexNet", og inden omskiftet kaldes foerSkift med siden, netværket og koden.</summary>
    public static Task<bool> ShowSwitchAsync(INavigation nav, IApiClient api, ISettingsService settings, Func<bool> apiReachable, Func<Page, string, string, Task> foerSkift)
        => VisAsync(nav, new SeltabexInternetPage(api, settings, apiReachable, true, foerSkift));

    /// <summary>Åbner i kø-aktiveringen: brugeren vælger netværket og giver koden, serveren aktiverer
    /// licensen med e-mail+adgangskode, og siden følger aktiveringen til den er færdig.</summary>
    public static Task<bool> ShowQueuedActivationAsync(INavigation nav, IApiClient api, ISettingsService settings, Func<bool> apiReachable, string? email, string? password, Func<List<LicenseChoice>, Task<string?>> choose)
        => VisAsync(nav, new SeltabexInternetPage(api, settings, apiReachable, false, null)
            { _koe = (email, password, choose) });

    /// <summary>
    /// The caller resumes only when LukAsync sets _faerdig, not when the push finishes.
    /// </summary>
    private static async Task<bool> VisAsync(INavigation nav, SeltabexInternetPage side)
    {
        NavigationPage.SetHasNavigationBar(side, false);
        // Modal, ikke navigation per åbning — ellers kommer side bag side ved hver åbn.
        await nav.PushModalAsync(new NavigationPage(side) { BarBackgroundColor = Color.FromArgb("#0B1020") }, animated: false);
        return await side._faerdig.Task;
    }

    /// <summary>
    /// VisValg restores this text, because the revert and failure paths overwrite _tekst with their
    /// own messages.
    /// </summary>
    private string IntroTekst => Strings.Get(_skiftFraIndstillinger ? "SeltabexNet_SwitchIntro" : "SeltabexNet_Intro")
        + (_api.TalksToCloud ? "\n\n" + Strings.Get("SeltabexNet_RemoteHint") : "");

    private readonly bool _skiftFraIndstillinger;
    // Kaldes før omskiftet; fejler den, omskiftes der ikke.
    private readonly Func<Page, string, string, Task>? _foerSkift;

    /// <summary>
    /// Builds all three panels once; only the list panel starts visible, and the first scan waits
    /// for the Loaded event.
    /// </summary>
    private SeltabexInternetPage(IApiClient api, ISettingsService settings, Func<bool> apiReachable, bool skiftFraIndstillinger, Func<Page, string, string, Task>? foerSkift)
    {
        _api = api;
        _settings = settings;
        _apiReachable = apiReachable;
        _skiftFraIndstillinger = skiftFraIndstillinger;
        _foerSkift = foerSkift;
        BackgroundColor = Color.FromArgb("#0B1020");

        // Reads the CaptionLabel style from the application resources, so that resource key must
        // exist when the page is built.
        _tekst = new Label { Text = IntroTekst, Style = (Style)Microsoft.Maui.Controls.Application.Current!.Resources["CaptionLabel"], TextColor = Color.FromArgb("#AEB4C4"), LineBreakMode = LineBreakMode.WordWrap };
        _status = new Label { FontFamily = "Outfit", FontSize = 13, TextColor = Color.FromArgb("#E08A8A"), LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };

        // Netværksvalg
        _liste = new VerticalStackLayout { Spacing = 8 };
        // Starts spinning so it shows until the first scan in HentNetAsync switches it off.
        _henter = new ActivityIndicator { Color = Color.FromArgb("#C8A96E"), HeightRequest = 22, IsRunning = true };
        var naeste = Link(Strings.Get("SeltabexNet_Refresh"), async () => await HentNetAsync());
        _valgTrin = new VerticalStackLayout { Spacing = 12, Children = { _henter, _liste, naeste } };

        // Kode til det valgte netværk
        _valgtNet = new Label { FontFamily = "Outfit", FontSize = 15, TextColor = Color.FromArgb("#E8EDF5") };
        _kode = new Entry { Placeholder = Strings.Get("Common_Password"), IsPassword = true, BackgroundColor = Colors.Transparent, TextColor = Color.FromArgb("#E8EDF5"), PlaceholderColor = Color.FromArgb("#AEB4C4"), IsSpellCheckEnabled = false, IsTextPredictionEnabled = false };
        // Runs again each time a native handler is attached, so the entry underline is removed on
        // every attach.
        _kode.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(_kode);
        // Enter and the button share ForbindAsync; the _venter guard keeps a second press from
        // starting a second switch.
        _kode.Completed += async (_, _) => await ForbindAsync();
        _forbind = new Button { Text = Strings.Get("SeltabexNet_Connect"), BackgroundColor = Color.FromArgb("#C8A96E"), TextColor = Colors.White, HeightRequest = 46 };
        _forbind.Clicked += async (_, _) => await ForbindAsync();
        // Returns to the list that is already built without rescanning.
        var andenAvner = Link(Strings.Get("SeltabexNet_OtherNetwork"), () => VisValg());
        _kodeTrin = new VerticalStackLayout { Spacing = 12, IsVisible = false, Children = { _valgtNet, Ramme(_kode), _forbind, andenAvner } };

        // Venter på at tabletten vises
        _venteTekst = new Label { FontFamily = "Outfit", FontSize = 15, TextColor = Color.FromArgb("#E8EDF5"), LineBreakMode = LineBreakMode.WordWrap };
        // Offered only when the client does not talk to the cloud.
        var aabenWifi = new Button { Text = Strings.Get("Welcome_OpenWifi"), BackgroundColor = Colors.Transparent, BorderColor = Color.FromArgb("#C8A96E"), BorderWidth = 1, TextColor = Color.FromArgb("#C8A96E"), HeightRequest = 44, IsVisible = !api.TalksToCloud };
        aabenWifi.Clicked += (_, _) => SeltabexHotspot.OpenWifiSettings();
        _venteTrin = new VerticalStackLayout { Spacing = 16, IsVisible = false, Children = { new ActivityIndicator { Color = Color.FromArgb("#C8A96E"), IsRunning = true, HeightRequest = 26 }, _venteTekst, _nedtaelling, aabenWifi } };

        var annuller = new Button { Text = Strings.Get("Common_Cancel"), BackgroundColor = Colors.Transparent, TextColor = Color.FromArgb("#AEB4C4") };
        // Completes the page with false and pops it; any polling loop still running sees _faerdig
        // completed and stops.
        annuller.Clicked += async (_, _) => await LukAsync(ok: false);

        var hoved = new Grid
        {
            Padding = new(24, 16),
            BackgroundColor = Color.FromArgb("#0D1024"),
            Children = { new Label { Text = Strings.Get(_skiftFraIndstillinger ? "SeltabexNet_SwitchTitle" : "SeltabexNet_Title"), Style = (Style)Microsoft.Maui.Controls.Application.Current!.Resources["PageHeading"], TextColor = Color.FromArgb("#E8EDF5"), VerticalOptions = LayoutOptions.Center } }
        };
        var rod = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        rod.Add(hoved, 0, 0);
        rod.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new(28, 24),
                Spacing = 16,
                MaximumWidthRequest = 480,
                HorizontalOptions = LayoutOptions.Center,
                Children = { _tekst, _status, _valgTrin, _kodeTrin, _venteTrin, annuller }
            }
        }, 0, 1);
        Content = rod;

        // The scan runs whenever Loaded fires, not once per construction.
        Loaded += async (_, _) => await HentNetAsync();
    }

    /// <summary>
    /// Clears the error, shows the spinner and empties the list and the row map before fetching. A
    /// null result from the API counts as an empty list, and SSIDs starting with "SELTABEX-" in any
    /// letter case are dropped.
    /// </summary>
    private async Task HentNetAsync()
    {
        Fejl(null);
        _henter.IsVisible = _henter.IsRunning = true;
        _liste.Children.Clear();
        _raekker.Clear();
        var netvaerk = (await _api.GetWifiNetworksAsync() ?? new())
            .Where(n => !n.Ssid.StartsWith("SELTABEX-", StringComparison.OrdinalIgnoreCase)).ToList();
        if (_skiftFraIndstillinger)
            // Skift-udgaven falder i samme bånd — 5 GHz-only netværkene kan den ikke nå, og skal derfor
            // ikke listes med password-feltet alligevel.
            netvaerk = netvaerk.Where(n => !n.Only5Ghz).ToList();
        _henter.IsVisible = _henter.IsRunning = false;

        // An empty result gets a single explanatory label, and the refresh link stays available
        // below it.
        if (netvaerk.Count == 0)
        {
            _liste.Children.Add(new Label { Text = Strings.Get("SeltabexNet_None"), FontFamily = "Outfit", FontSize = 14, TextColor = Color.FromArgb("#AEB4C4"), LineBreakMode = LineBreakMode.WordWrap });
            return;
        }

        // Each row has three columns: SSID with a lock for secured networks, band, and signal
        // percent. Rows for 5 GHz-only networks are drawn in dimmer colours.
        foreach (var net in netvaerk)
        {
            var only5 = net.Only5Ghz;
            var rk = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Stroke = Color.FromArgb("#1A2240"),
                StrokeThickness = 1,
                Padding = new Thickness(14, 10)
            };
            var indhold = new Grid
            {
                ColumnSpacing = 12,
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }
            };
            indhold.Add(new Label { Text = (net.Secured ? "🔒 " : "") + net.Ssid, FontFamily = "Outfit", FontSize = 15, VerticalOptions = LayoutOptions.Center, TextColor = Color.FromArgb(only5 ? "#5A6480" : "#E8EDF5") }, 0, 0);
            indhold.Add(new Label { Text = Strings.Get(only5 ? "Onboarding_Band5" : "Onboarding_Band24"), FontFamily = "DMMonoLight", FontSize = 12, VerticalOptions = LayoutOptions.Center, TextColor = Color.FromArgb(only5 ? "#4A5470" : "#C8A96E") }, 1, 0);
            indhold.Add(new Label { Text = $"{net.SignalPercent}%", FontFamily = "DMMonoLight", FontSize = 13, VerticalOptions = LayoutOptions.Center, TextColor = Color.FromArgb(only5 ? "#4A5470" : "#8A9AB8") }, 2, 0);
            rk.Content = indhold;
            // Copied into locals so each row's tap handler keeps that row's own SSID and secured
            // flag.
            var ssid = net.Ssid;
            var sikret = net.Secured;
            rk.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () =>
            {
                // A 5 GHz-only row shows a note and leaves _valgt unchanged, so no switch can
                // start from it.
                if (only5)
                {
                    Fejl(Strings.Format("Onboarding_Only5GhzNote", ssid));
                    return;
                }
                _valgt = ssid;
                // Secured networks ask for the password; open ones connect at once with whatever
                // _kode holds.
                if (sikret) VisKode(ssid);
                else await ForbindAsync();   // open network — go straight
            }) });
            _raekker[ssid] = rk;
            _liste.Children.Add(rk);
        }
    }

    /// <summary>
    /// Shows the list again without rescanning.
    /// </summary>
    private void VisValg()
    {
        Fejl(null);
        _tekst.Text = IntroTekst;
        _valgTrin.IsVisible = true;
        _kodeTrin.IsVisible = false;
        _venteTrin.IsVisible = false;
    }

    /// <summary>
    /// Clears the password on every entry and focuses the field.
    /// </summary>
    private void VisKode(string ssid)
    {
        Fejl(null);
        _valgtNet.Text = Strings.Format("SeltabexNet_PasswordFor", ssid);
        _kode.Text = "";
        _valgTrin.IsVisible = false;
        _kodeTrin.IsVisible = true;
        _venteTrin.IsVisible = false;
        _kode.Focus();
    }

    /// <summary>
    /// The branches are checked in order: cloud relay first, then queued activation, then the local
    /// switch. A queued page that talks to the cloud therefore takes the cloud path.
    /// </summary>
    private async Task ForbindAsync()
    {
        if (_valgt is null || _venter) return;
        var ssid = _valgt;

        // Talking to the cloud, the switch is relayed over the tablet's own channel.
        if (_api.TalksToCloud) { await SkiftViaSkyenAsync(ssid); return; }

        // I kø-tilstand står serveren for aktivering og omskift.
        if (_koe is { } koe)
        {
            await AktiverIKoeAsync(ssid, koe.Mail, koe.Kode, koe.Valg);
            return;
        }

        // Locks input while the pre-switch callback runs.
        _venter = true;
        _forbind.IsEnabled = false;

        // Først sikres tabletten — fejler det, afbrydes det her.
        try
        {
            // Receives the page, the SSID and the typed password. If it throws, the failure and
            // the exception text are shown and no switch happens. The finally block runs on
            // success too, which is why the guard is set again just below.
            if (_foerSkift is not null)
                await _foerSkift(this, ssid, _kode.Text ?? "");
        }
        catch (Exception ex)
        {
            Fejl(Strings.Format("SeltabexNet_Failed", ssid) + (string.IsNullOrWhiteSpace(ex.Message) ? "" : "\n" + ex.Message));
            return;
        }
        finally { StopNedtaelling(); _venter = false; _forbind.IsEnabled = true; }

        // A fresh 32-character hex token is stored in settings and sent with the switch. The
        // polling loop below takes a cleared token plus a reachable API as success.
        var pendingToken = Guid.NewGuid().ToString("N");
        _settings.SetPendingWifiSwitchToken(pendingToken);
        _venter = true;
        _forbind.IsEnabled = false;
        Fejl(null);

        // Take the whole screen over before the box moves — a stale list blocking taps is worse than the wait.
        _valgTrin.IsVisible = false;
        _kodeTrin.IsVisible = false;
        _venteTekst.Text = Strings.Format(_skiftFraIndstillinger ? "SeltabexNet_SwitchSwitching" : "SeltabexNet_Switching", ssid);
        _venteTrin.IsVisible = true;

        // A readout while waiting — how long until the tablet is expected back, and how long it's taken so far.
        StartNedtaelling(VentPaaSkift);

        try
        {
            // The request is started first and the network is saved on the tablet while it is in
            // flight; only then is the result awaited.
            var switchTask = _api.SwitchWifiAsync(ssid, _kode.Text ?? "", pendingToken);
            SeltabexHotspot.SaveNetworkOnTablet(ssid, _kode.Text ?? "");
            var switchResult = await switchTask;

            // Only an explicit failure returns to the password panel; a null result is treated as
            // no answer and the wait goes on.
            if (switchResult is not null && !switchResult.Success)
            {
                _settings.SetPendingWifiSwitchToken(null);
                VisKode(ssid);
                Fejl(Strings.Format("SeltabexNet_Failed", ssid));
                return;
            }

            // If the switch hasn't completed and the API isn't reachable within the window, give up and revert.
            var frist = DateTime.UtcNow + VentPaaSkift;
            // Checks every 2 seconds for up to 140 seconds, which is about 70 checks, and leaves
            // early if the page was already closed.
            while (DateTime.UtcNow < frist && !_faerdig.Task.IsCompleted)
            {
                await Task.Delay(2000);
                if (_settings.GetPendingWifiSwitchToken() is null && _apiReachable()) { await LukAsync(ok: true); return; }
            }

            // Closed meanwhile by cancel or back; the UI is left untouched.
            if (_faerdig.Task.IsCompleted) return;

            // Window expired and the bench is still where it was — tablet disappeared.
            _settings.SetPendingWifiSwitchToken(null);
            _tekst.Text = Strings.Format("SeltabexNet_Reverted", ssid);
            _venteTrin.IsVisible = false;
            _valgTrin.IsVisible = true;
            await HentNetAsync();
        }
        finally
        {
            // Whichever way the wait ends, the countdown stops and input is unlocked.
            StopNedtaelling();
            _venter = false;
            _forbind.IsEnabled = true;
        }
    }

    /// <summary>Skiftet relayet via skyen: skiftet sendes, og derefter ventes der til tabletten er på
    /// det nye net, eller nedtællingen er ude.</summary>
    private async Task SkiftViaSkyenAsync(string ssid)
    {
        // Same locking and panel swap as the local switch. The countdown shows 3 minutes while the
        // polling window is 200 seconds, so the over-time text appears for the last 20 seconds.
        _venter = true;
        _forbind.IsEnabled = false;
        Fejl(null);
        _valgTrin.IsVisible = _kodeTrin.IsVisible = false;
        _venteTekst.Text = Strings.Format("SeltabexNet_RemoteSwitching", ssid);
        _venteTrin.IsVisible = true;
        var gangeSkyet = TimeSpan.FromMinutes(3);
        StartNedtaelling(gangeSkyet);

        try
        {
            // A random token sent with the request; it is not stored in settings.
            var tid = Guid.NewGuid().ToString("N");
            var svar = await _api.SwitchWifiAsync(ssid, _kode.Text ?? "", tid);
            // An explicit failure returns to the password panel and appends the server message
            // when there is one.
            if (svar is not null && !svar.Success)
            {
                VisKode(ssid);
                Fejl(Strings.Format("SeltabexNet_Failed", ssid) + (string.IsNullOrWhiteSpace(svar.Message) ? "" : "\n" + svar.Message));
                return;
            }

            var frist = DateTime.UtcNow + VentPaaSkift + TimeSpan.FromMinutes(1);
            var saaVentende = false;                                       // et ubekræftet skift er set undervejs
            while (DateTime.UtcNow < frist && !_faerdig.Task.IsCompleted)
            {
                // Polls the status every 4 seconds; a null status is skipped.
                await Task.Delay(4000);
                var status = await _api.GetWifiStatusAsync();
                if (status is null) continue;                              // intet svar er ikke et svar
                // Done only when the box is out of AP mode and the SSID matches exactly, including
                // case.
                var ovre = !status.IsApMode && string.Equals(status.Ssid, ssid, StringComparison.Ordinal);
                // Checked before the SSID match, so an unconfirmed pending switch keeps the page
                // waiting even if the SSID already matches.
                if (status.PendingSwitch is { Confirmed: false }) { saaVentende = true; continue; }
                if (ovre) { await LukAsync(ok: true); return; }
                // Any other status ends the wait early only if a pending switch was seen before or
                // the switch call returned an answer. With a null answer and no pending switch
                // ever seen, polling goes on until the deadline.
                if (saaVentende || svar is not null) break;
            }

            if (_faerdig.Task.IsCompleted) return;

            // Reached on early break or timeout; shows the remote-reverted text and rescans.
            _tekst.Text = Strings.Format("SeltabexNet_RemoteReverted", ssid);
            _venteTrin.IsVisible = false;
            _valgTrin.IsVisible = true;
            await HentNetAsync();
        }
        finally
        {
            StopNedtaelling();
            _venter = false;
            _forbind.IsEnabled = true;
        }
    }

    /// <summary>
    /// The server activates the licence and moves the tablet. The countdown is 5 minutes, the
    /// polling window 5.5 minutes and the poll interval 3 seconds.
    /// </summary>
    private async Task AktiverIKoeAsync(string ssid, string mail, string kode, Func<List<LicenseChoice>, Task<string?>> valg)
    {
        _venter = true;
        _forbind.IsEnabled = false;
        Fejl(null);
        _valgTrin.IsVisible = false;
        _kodeTrin.IsVisible = false;
        _venteTekst.Text = Strings.Format("SeltabexNet_QueueStarted", ssid);
        _venteTrin.IsVisible = true;
        StartNedtaelling(TimeSpan.FromMinutes(5));

        try
        {
            // Sends the account mail and code together with the SSID and the wifi password from
            // _kode.
            var start = await _api.StartQueuedActivationAsync(mail, kode, ssid, _kode.Text ?? "");
            // A null or failed start shows the server message when it is non-empty, otherwise the
            // generic failure text, on the password panel.
            if (start is null || !start.Success)
            {
                var besked = start?.Message;
                VisKode(ssid);
                Fejl(besked is { Length: > 0 } ? besked : Strings.Format("SeltabexNet_Failed", ssid));
                return;
            }
            // Netværket gemmes også på tabletten.
            SeltabexHotspot.SaveNetworkOnTablet(ssid, _kode.Text ?? "");

            var frist = DateTime.UtcNow + TimeSpan.FromMinutes(5.5);
            while (DateTime.UtcNow < frist && !_faerdig.Task.IsCompleted)
            {
                await Task.Delay(3000);
                var status = await _api.GetQueuedActivationAsync();
                // No status changes the text to the follow message and keeps polling.
                if (status is null)
                {
                    _venteTekst.Text = Strings.Format("SeltabexNet_QueueFollow", ssid);
                    continue;
                }
                // Either the activated flag or state "done" closes the page with true.
                if (status.IsActivated || status.Status?.State == "done")
                {
                    // Aktiveret og tabletten på nettet.
                    await LukAsync(ok: true);
                    return;
                }
                switch (status.Status?.State)
                {
                    // With no choices the loop keeps polling. Otherwise the choice delegate is
                    // asked; the loop continues only if it returns a serial and the server accepts
                    // it, and a null serial or a rejected choice closes with false.
                    case "needsSelection":
                        if (status.Status.Choices is not { Count: > 0 } volgende)
                            continue;
                        if (await valg(volgende) is { } valgtSn
                            && await _api.ChooseQueuedActivationAsync(valgtSn))
                            continue;
                        // Ingen licens valgt — siden lukkes.
                        await LukAsync(ok: false);
                        return;
                    // Updates the text; the break leaves only the switch, so polling continues.
                    case "activating":
                        _venteTekst.Text = Strings.Format("SeltabexNet_QueueActivating", ssid);
                        break;
                    // These codes point back to the password panel. Any other code goes back to
                    // the list: "rejected" with a message shows that message, and all other cases
                    // show the no-internet text.
                    case "failed":
                        StopNedtaelling();
                        if (status.Status.Code is "wrongPassword" or "notFound" or "only5ghz" or "busy")
                        {
                            VisKode(ssid);
                            Fejl(Strings.Format("SeltabexNet_Failed", ssid));
                            return;
                        }
                        _tekst.Text = status.Status.Code == "rejected" && !string.IsNullOrWhiteSpace(status.Status.Message)
                            ? status.Status.Message
                            : Strings.Format("SeltabexNet_QueueNoInternet", ssid);
                        _venteTrin.IsVisible = false;
                        _valgTrin.IsVisible = true;
                        await HentNetAsync();
                        return;
                }
            }

            // A state the switch does not name simply keeps polling until this deadline, after
            // which the no-internet text is shown.
            if (_faerdig.Task.IsCompleted) return;
            _tekst.Text = Strings.Format("SeltabexNet_QueueNoInternet", ssid);
            _venteTrin.IsVisible = false;
            _valgTrin.IsVisible = true;
            await HentNetAsync();
        }
        finally
        {
            StopNedtaelling();
            _venter = false;
            _forbind.IsEnabled = true;
        }
    }

    /// <summary>
    /// A null or whitespace text hides the error label.
    /// </summary>
    private void Fejl(string? tekst)
    {
        _status.Text = tekst ?? "";
        _status.IsVisible = !string.IsNullOrWhiteSpace(tekst);
    }

    /// <summary>
    /// Returns true so the platform does not pop the page itself; LukAsync completes the result and
    /// does the pop.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = LukAsync(ok: false);
        return true;
    }

    /// <summary>
    /// The result is set before popping, so awaiters complete even when the modal stack is empty
    /// and no pop happens.
    /// </summary>
    private async Task LukAsync(bool ok)
    {
        _faerdig.TrySetResult(ok);
        if (Navigation.ModalStack.Count > 0)
            await Navigation.PopModalAsync(animated: false);
    }

    /// <summary>
    /// Rounded frame used around the password entry.
    /// </summary>
    private static Border Ramme(View indhold) => new()
    {
        BackgroundColor = Color.FromArgb("#1C2647"),
        Stroke = Color.FromArgb("#34406A"),
        StrokeThickness = 1,
        StrokeShape = new RoundRectangle { CornerRadius = 8 },
        Padding = new Thickness(10, 2),
        Content = indhold
    };

    /// <summary>
    /// Underlined label that runs the handler on tap; used for the refresh and other-network links.
    /// </summary>
    private static Label Link(string tekst, Action handling) => new()
    {
        Text = tekst,
        FontFamily = "Outfit",
        FontSize = 13,
        TextColor = Color.FromArgb("#C8A96E"),
        TextDecorations = TextDecorations.Underline,
        HorizontalOptions = LayoutOptions.Center,
        GestureRecognizers = { new TapGestureRecognizer { Command = new Command(handling) } }
    };
}
