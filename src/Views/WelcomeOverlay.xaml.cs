/*
 * Runs a welcome overlay that helps the user join a box's Wi-Fi hotspot and also accepts an
 * email/password login. A hotspot search, or a scanned Wi-Fi QR code, stores the found SSID in
 * _hotspotSsid and opens a prompt. There the user types up to 12 letters or digits across three
 * 4-character entries, and ValidateCode checks them against that SSID. Joining starts a background
 * poll that raises HotspotConnected on the main thread once the device is on the hotspot with free
 * internet. _declined holds SSIDs the user dismissed, which automatic searches skip.
 * _lookingForHotspot prevents overlapping searches.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Seltabex.Shared;

namespace Seltabex.Display.Views;

public partial class WelcomeOverlay : ContentView
{
    public event EventHandler HotspotConnected;

    /// <summary>
    /// True when the user seems busy with something else: onboarding is shown, login is disabled, a
    /// credential field is focused or non-empty, or a modal page is open; automatic hotspot prompts
    /// are held back then.
    /// </summary>
    bool BrugerenErIGang() =>
        OnBoardLayer.IsVisible || !LoginButton.IsEnabled || EmailEntry.IsFocused || PasswordEntry.IsFocused
        || !string.IsNullOrEmpty(EmailEntry.Text) || !string.IsNullOrEmpty(PasswordEntry.Text)
        || Navigation.ModalStack.Count > 0;

    /// <summary>
    /// Automatic searches (userAsked false) also give up when already on the hotspot, when
    /// BrugerenErIGang, or when _newBoxName is set; only a user request shows the not-found label
    /// when nothing turns up.
    /// </summary>
    async Task LookForHotspotAsync(bool userAsked)
    {
        if (!SeltabexHotspot.CanScan || _lookingForHotspot || HotspotPromptLayer.IsVisible) return;
        if (!userAsked && (SeltabexHotspot.IsOnSeltabexHotspot() || BrugerenErIGang())) return;
        if (!userAsked && _newBoxName != null) return;

        _lookingForHotspot = true;
        try
        {
            var ssid = await SeltabexHotspot.FindAsync(true);
            HotspotNotFoundLabel.Text = Strings.Get("Welcome_HotspotNotFound");
            HotspotNotFoundLabel.IsVisible = userAsked && ssid == null;
            // Checked again after the await, because the overlay may have been hidden or the user
            // may have started typing during the search.
            if (ssid == null || !IsVisible) return;
            if (!userAsked && (_declined.Contains(ssid) || BrugerenErIGang())) return;
            ShowHotspotPrompt(ssid);
        }
        finally { _lookingForHotspot = false; }
    }

    void ShowHotspotPrompt(string ssid)
    {
        _hotspotSsid = ssid;
        HotspotFoundLabel.Text = Strings.Format("Welcome_HotspotReadyText", ssid);

        HotspotHintLabel.IsVisible = false;
        HotspotHintLabel.TextColor = Color.FromArgb("#AEB4C4");

        // Resets the code for the new SSID; ValidateCode then disables the connect button and
        // hides the status message.
        CodeEntry1.Text = CodeEntry2.Text = CodeEntry3.Text = "";
        ValidateCode();
        OnBoardLayer.IsVisible = false;
        HotspotPromptLayer.Opacity = 0;
        HotspotPromptLayer.IsVisible = true;
        // FitCardHeight runs twice, on the next dispatcher pass and again after 400 ms, while the
        // layer fades in.
        Dispatcher.Dispatch(FitCardHeight);
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(400), FitCardHeight);
        HotspotPromptLayer.FadeToAsync(1, 250, Easing.CubicOut);
    }

    void OnCodeEntryChanged(Entry felt, Entry naeste, TextChangedEventArgs e)
    {
        // Assigning Text below raises this handler again; _fordeler makes that nested call return
        // at once, so redistribution is not repeated.
        if (_fordeler) return;

        // små bogstaver, ingen mellemrum, ingen bindestreger, ingenting andet
        var ren = new string((e.NewTextValue ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        _fordeler = true;
        try
        {
            // Pasted or overlong input is merged with the earlier fields and split into groups of
            // 4. Pasting "abcd-efgh-ijkl" into CodeEntry1 gives "abcdefghijkl", which becomes abcd
            // / efgh / ijkl; anything past 12 characters is dropped.
            if (ren.Length > 4)
            {
                var helhed = new string(((felt == CodeEntry1 ? "" : felt == CodeEntry2 ? CodeEntry1.Text : CodeEntry1.Text + CodeEntry2.Text) + ren)
                    .Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
                CodeEntry1.Text = helhed.Length > 0 ? helhed.Substring(0, Math.Min(4, helhed.Length)) : "";
                CodeEntry2.Text = helhed.Length > 4 ? helhed.Substring(4, Math.Min(8, helhed.Length) - 4) : "";
                CodeEntry3.Text = helhed.Length > 8 ? helhed.Substring(8, Math.Min(12, helhed.Length) - 8) : "";
            }
            else if (felt.Text != ren)
            {
                felt.Text = ren;
            }
        }
        finally { _fordeler = false; }

        // After a full group of 4, focus moves on to the next entry when one is given.
        if (ren.Length == 4 && naeste != null)
            naeste.Focus();

        ValidateCode();
    }

    string KodeIFelterne => CodeEntry1.Text + CodeEntry2.Text + CodeEntry3.Text;

    void ValidateCode()
    {
        var kode = KodeIFelterne;

        var godkendt = _hotspotSsid != null && HotspotCode.IsValid(_hotspotSsid, kode);
        HotspotConnectButton.IsEnabled = godkendt;
        HotspotConnectButton.Opacity = godkendt ? 1 : 0.45;

        // The wrong-code message appears only once 12 or more letters or digits are entered and
        // the code still fails, so partial input shows no error.
        var paabegyndt = new string(kode.Where(char.IsLetterOrDigit).ToArray()).Length >= 12;

        CodeStatusLabel.Text = Strings.Format("Hotspot_CodeWrong", _hotspotSsid ?? "SELTABEX-");
        CodeStatusLabel.IsVisible = paabegyndt && !godkendt;
    }

    async void OnJoinHotspotClicked(object sender, EventArgs e)
    {
        // The code is normalized and validated again before joining; the password sent is
        // HotspotCode.Format of the normalized code.
        var kode = HotspotCode.Normalize(KodeIFelterne);
        if (_hotspotSsid == null || kode == null || !HotspotCode.IsValid(_hotspotSsid, kode)) return;

        await JoinHotspotAsync(_hotspotSsid, HotspotCode.Format(kode));
    }
    async Task JoinHotspotAsync(string ssid, string password)
    {
        HotspotHintLabel.Text = Strings.Format("Welcome_HotspotHintBox", ssid);

        HotspotHintLabel.TextColor = Color.FromArgb("#AEB4C4");
        HotspotHintLabel.IsVisible = true;

        await SeltabexHotspot.JoinAsync(ssid, password);
        WatchForHotspot();
    }

    void WatchForHotspot()
    {
        // Cancels any earlier watcher, so only the newest poll loop can raise the event.
        _hotspotVagt?.Cancel();
        var vagt = _hotspotVagt = new CancellationTokenSource();

        // Polls every 2.5 s off the UI thread; the event is marshalled to the main thread because
        // its handlers work with the UI.
        _ = Task.Run(async () =>
        {
            while (!vagt.IsCancellationRequested)
            {
                await Task.Delay(2500);
                if (SeltabexHotspot.IsOnSeltabexHotspot() && SeltabexHotspot.InternetIsFree())
                {
                    vagt.Cancel();
                    MainThread.BeginInvokeOnMainThread(() => HotspotConnected?.Invoke(this, EventArgs.Empty));
                    break;
                }
            }
        });
    }

    public void ShowHotspotConnected()
    {
        HotspotHintLabel.Text = Strings.Get("Hotspot_ConnectedLogin");
        HotspotHintLabel.TextColor = Color.FromArgb("#7FD4A8");
        HotspotHintLabel.IsVisible = true;
    }

    async void OnScanQrClicked(object sender, EventArgs e)
    {
        var raw = await QrScanPage.ScanAsync(Navigation);
        if (raw == null) return;
        var wifi = QrScanPage.ParseWifi(raw);
        // Item1 is the SSID and Item2 the password; only SSIDs with the box prefix are accepted.
        if (wifi == null || !wifi.Value.Item1.StartsWith("SELTABEX-", StringComparison.OrdinalIgnoreCase))
        {
            var besked = Strings.Get("QrScan_NotSeltabexBox");
            if (HotspotPromptLayer.IsVisible) { HotspotHintLabel.Text = besked; HotspotHintLabel.IsVisible = true; }
            else { HotspotNotFoundLabel.Text = besked; HotspotNotFoundLabel.IsVisible = true; }
            return;
        }
        OnBoardLayer.IsVisible = false;
        // ShowHotspotPrompt runs only if the prompt is hidden; the SSID and label are set again so
        // an open prompt switches to the scanned network.
        if (!HotspotPromptLayer.IsVisible) ShowHotspotPrompt(wifi.Value.Item1);
        _hotspotSsid = wifi.Value.Item1;
        ValidateCode();
        HotspotFoundLabel.Text = Strings.Format("Welcome_HotspotReadyText", wifi.Value.Item1);
        await JoinHotspotAsync(wifi.Value.Item1, wifi.Value.Item2 ?? "");
    }

    async void OnHotspotNotNowTapped(object sender, TappedEventArgs e)
    {
        // Declined SSIDs are skipped by later automatic searches but not by user-requested ones.
        if (_hotspotSsid != null) _declined.Add(_hotspotSsid);
        await HotspotPromptLayer.FadeToAsync(0, 200, Easing.CubicIn);
        HotspotPromptLayer.IsVisible = false;
    }

    void OnOpenWifiClicked(object sender, EventArgs e) => SeltabexHotspot.OpenWifiSettings();

    void OnOnBoardTapped(object sender, TappedEventArgs e)
    {
        HotspotNotFoundLabel.IsVisible = false;
        OnBoardLayer.Opacity = 0;
        OnBoardLayer.IsVisible = true;
        Dispatcher.Dispatch(FitCardHeight);
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(400), FitCardHeight);
        OnBoardLayer.FadeToAsync(1, 200, Easing.CubicOut);
    }
    void OnOnBoardCloseClicked(object sender, EventArgs e) => OnBoardLayer.IsVisible = false;

    async void OnSearchAgainClicked(object sender, EventArgs e)
    {
        // The button stays disabled during the search so repeated taps can't start overlapping
        // searches.
        SearchAgainButton.IsEnabled = false;
        try { await LookForHotspotAsync(userAsked: true); }
        finally { SearchAgainButton.IsEnabled = true; }
    }


    void OnLoginClicked(object sender, EventArgs e)
    {
        // The email is trimmed and the password is used as typed; if either is empty or
        // whitespace, the missing-credentials message is shown.
        var email = EmailEntry.Text?.Trim();
        var password = PasswordEntry.Text;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            SetMessage(Strings.Get("LicenseGate_MissingCredentials"), isError: true);
            return;
        }
        SetMessage(null, false);
        LoginRequested?.Invoke(this, (email, password));
    }

    async void OnCreateAccountTapped(object sender, TappedEventArgs e)
    {
        await WebshopLinks.OpenSeltabexShopAsync();
    }
}
