/*
 * Drives the licence gate, the first-run welcome flow and Bluetooth box discovery for the main
 * page. It labels the gate with the box's network identity and shows a renewal banner as expiry
 * approaches. An endless scan loop surfaces unactivated boxes and, on the login screen, opens
 * activated ones once each. Boxes found or set up are passed to OfferNewBoxAsync, which connects
 * either directly by IP or by joining the box hotspot and polling. Sign-in and activation handlers
 * share the _firstRun, _bleBusy and _newBoxDismissed flags with these loops, and UI changes are
 * marshalled onto the main thread.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Seltabex.Display.Core;
using Seltabex.Display.Controls;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using ZXing.Net.Maui;

namespace Seltabex.Display.Views;

public partial class MainPage
{
    /// <summary>
    /// Throttled per API URL: once a name has been found for a URL it is not looked up again,
    /// otherwise a retry is allowed at most every 30 seconds; changing the URL always triggers a
    /// fresh lookup.
    /// </summary>
    private async Task RefreshGateDeviceAsync()
    {
        var url = _api.BaseUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // _gateDeviceFor and _gateDeviceTriedUtc are stored before the await, so a second call for
        // the same URL during the lookup returns here instead of starting a parallel request.
        if (url == _gateDeviceFor && (_gateDeviceNamed || DateTime.UtcNow - _gateDeviceTriedUtc < TimeSpan.FromSeconds(30)))
        {
            return;
        }
        _gateDeviceFor = url;
        _gateDeviceTriedUtc = DateTime.UtcNow;

        (string Ssid, string Name)? identity = null;
        // Any failure leaves identity null, which gives a null label and keeps _gateDeviceNamed
        // false, so the lookup is retried after 30 seconds.
        try
        {
            identity = await _api.GetAccessIdentityAsync();
        }
        catch
        {
        }

        // Blank values are dropped, the rest are trimmed, and duplicates that differ only in case
        // are merged. Example: Ssid "Net" and Name "Box" give "Net (Box)"; Ssid "Boat" and Name
        // "boat " collapse to "Boat".
        var names = new[] { identity?.Ssid, identity?.Name }
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var tekst = names.Count switch
        {
            0 => (string?)null,
            1 => names[0],
            _ => names[0] + " (" + names[1] + ")",
        };

        _gateDeviceNamed = names.Count > 0;

        // SetDeviceName receives the untrimmed Name, which may be null, separately from the
        // combined label.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            LicenseGate.SetDevice(tekst);
            LicenseGate.SetDeviceName(identity?.Name);
        });
    }

    /// <summary>
    /// Shows the banner only for a non-demo, activated and valid licence with a known expiry whose
    /// remaining days fall between 0 and RenewalWarningDays.
    /// </summary>
    private void RefreshRenewalBanner()
    {
        var status = _store.License;
        DateTime expiry;
        if (status is null || status.IsDemo || !status.IsActivated || !status.IsValid || status.ExpiresUtc is null)
        {
            RenewalBanner.IsVisible = false;
            return;
        }
        else
        {
            expiry = status.ExpiresUtc.Value;
        }

        // Ceiling counts a part day as a whole day: 2.1 days left gives 3, and 0.5 gives 1. A
        // licence that expired less than a day ago gives a value such as -0.5, which rounds up to
        // 0 and still shows the banner; anything later becomes negative and hides it.
        var daysLeft = (int)Math.Ceiling((expiry - DateTime.UtcNow).TotalDays);
        if (daysLeft > RenewalWarningDays || daysLeft < 0)
        {
            RenewalBanner.IsVisible = false;
            return;
        }
        RenewalBannerTitle.Text = Strings.Format("Renewal_BannerTitle", daysLeft);
        // The expiry is converted to local time and formatted with a fixed day, abbreviated month
        // and year pattern rather than the culture's short date.
        RenewalBannerDetail.Text = Strings.Format("Renewal_BannerDetail", expiry.ToLocalTime().ToString("d. MMM yyyy"));
        RenewalBanner.IsVisible = true;
    }

    private async void OnRenewalBannerClicked(object? sender, EventArgs e) => await StartRenewalAsync();

    /// <summary>
    /// Waits in 500 ms steps until the startup notice is gone, then quits for good if Bluetooth is
    /// unavailable or the availability check throws; otherwise it loops forever.
    /// </summary>
    private async Task WatchForNewBoxesAsync()
    {
        while (await MainThread.InvokeOnMainThreadAsync(() => StartupNotice.IsVisible))
        {
            await Task.Delay(500);
        }

        var client = new SeltabexBleClient();
        try
        {
            if (!client.IsAvailable)
            {
                return;
            }
        }
        catch
        {
            return;
        }

        var start = DateTime.UtcNow;
        string? sidsteLog = null;
        var autoAabnet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        BleScanProblem? sidsteProblem = null;
        while (true)
        {
            // Both visibility flags are read together on the main thread. A scan runs only when no
            // BLE operation holds _bleBusy and the licence gate is hidden, and in addition the
            // welcome screen shows, the loop started under 15 minutes ago, or the app is neither
            // remote nor reaching the API.
            var (login, activated) = await MainThread.InvokeOnMainThreadAsync(() => (Welcome.IsVisible, LicenseGate.IsVisible));
            var tidligt = DateTime.UtcNow - start < TimeSpan.FromMinutes(15);
            var uden = !_remoteState.IsRemote && !_store.IsApiReachable;
            if (!_bleBusy && !activated && (login || tidligt || uden))
            {
                try
                {
                    // Each scan lasts 6 seconds and skips this device; boxes must be reachable
                    // only while the welcome screen is shown.
                    var (boxes, problem) = await client.ScanAsync(TimeSpan.FromSeconds(6), CancellationToken.None, includeThisDevice: false, requireReachable: login);
                    var nye = boxes.Where(b => !b.IsActivated).ToList();
                    sidsteProblem = problem;
                    // The summary is logged only when it differs from the previous one, so
                    // repeated identical scans stay out of the debug log.
                    var log = $"{boxes.Count} bokse, {nye.Count} ikke aktiveret ({problem})";
                    if (log != sidsteLog)
                    {
                        DebugLog.Write("SELTABEX-BLE", "søgning: " + log);
                    }
                    sidsteLog = log;
                    // The unactivated box with the strongest signal is kept for the banner click
                    // handler.
                    _lastNewBox = nye.OrderByDescending(b => b.Rssi).FirstOrDefault();
                    // On the welcome screen with no unactivated box, the first activated box not
                    // yet in autoAabnet is opened; recording its name means each box is
                    // auto-opened at most once per loop run. _bleBusy is set before dispatching
                    // and cleared in finally, which pauses scanning until the connection attempt
                    // ends.
                    if (login && !_bleBusy && _lastNewBox is null)
                    {
                        var aktiveret = boxes.FirstOrDefault(b => b.IsActivated && !autoAabnet.Contains(b.Name));
                        if (aktiveret is not null)
                        {
                            autoAabnet.Add(aktiveret.Name);
                            _bleBusy = true;
                            MainThread.BeginInvokeOnMainThread(async () =>
                            {
                                try
                                {
                                    await ConnectToActivatedBoxAsync(aktiveret);
                                }
                                finally
                                {
                                    _bleBusy = false;
                                }
                            });
                        }
                    }
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // The banner stays hidden while the welcome screen shows or after the user
                        // dismissed it; it is hidden again only when a scan finds no unactivated
                        // box.
                        Welcome.SetNewBox(nye.FirstOrDefault()?.Name, nye.FirstOrDefault()?.Rssi ?? 0);
                        if (nye.Count > 0 && !_newBoxDismissed && !Welcome.IsVisible)
                        {
                            NewBoxBannerTitle.Text = nye.Count == 1
                                ? Strings.Format("NewBox_BannerTitle", nye[0].Name)
                                : Strings.Format("NewBox_BannerTitleMany", nye.Count);
                            NewBoxBanner.IsVisible = true;
                        }
                        else if (nye.Count == 0)
                        {
                            NewBoxBanner.IsVisible = false;
                        }
                    });
                }
                catch (Exception ex)
                {
                    DebugLog.Write("SELTABEX-BLE", "søgning fejlede: " + ex.Message);
                }
            }
            // Polling interval: 2 seconds on the welcome screen or when the last scan reported
            // Bluetooth off or missing permission, otherwise 10 seconds when offline, 1 minute
            // during the first 15 minutes and 10 seconds after that. Example: 5 minutes in, API
            // reachable, no welcome screen and no Bluetooth problem gives 1 minute.
            var kraeverBluetooth = login || sidsteProblem is BleScanProblem.Off or BleScanProblem.NoPermission;
            var interval = kraeverBluetooth
                ? TimeSpan.FromSeconds(2)
                : uden ? TimeSpan.FromSeconds(10) : tidligt ? TimeSpan.FromMinutes(1) : TimeSpan.FromSeconds(10);
            // A fresh TaskCompletionSource is published in _watchKick each pass, so completing it
            // elsewhere ends the wait early; asynchronous continuations keep the loop from
            // resuming inline on the completing thread.
            var watch = (_watchKick = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
            await Task.WhenAny(Task.Delay(interval), watch.Task);
        }
    }

    /// <summary>
    /// _bleBusy is held for the whole setup page so the scan loop skips scanning meanwhile, and
    /// finally clears it even if the page throws.
    /// </summary>
    private async Task<BleSetupResult?> RunBleSetupAsync(DiscoveredSeltabex? box = null)
    {
        _bleBusy = true;
        try
        {
            return await SeltabexBleSetupPage.ShowAsync(Navigation, SendLoginCodeAsync, box);
        }
        finally
        {
            _bleBusy = false;
        }
    }

    /// <summary>
    /// The banner is hidden before setup starts; a cancelled or failed setup returns a null or
    /// unactivated result, which OfferNewBoxAsync ignores.
    /// </summary>
    private async void OnNewBoxBannerClicked(object? sender, EventArgs e)
    {
        NewBoxBanner.IsVisible = false;
        var result = await RunBleSetupAsync(_lastNewBox);
        await OfferNewBoxAsync(result);
    }

    /// <summary>
    /// Runs hello, open and status over a fresh BLE session, and builds a result only when
    /// OpenAsync returns true. Errors are logged and leave the result null. The session is disposed
    /// before OfferNewBoxAsync is called, and only activated boxes are offered.
    /// </summary>
    private async Task ConnectToActivatedBoxAsync(DiscoveredSeltabex box)
    {
        BleSetupResult? result = null;
        try
        {
            await using (var session = await new SeltabexBleClient().ConnectAsync(box, CancellationToken.None))
            {
                await session.HelloAsync();
                if (await session.OpenAsync())
                {
                    var name = box.Name;
                    var status = await session.StatusAsync();
                    result = BleSetupResult.FromStatus(name, status, session);
                }
            }
        }
        catch (Exception ex)
        {
            DebugLog.Write("SELTABEX-BLE", "aktiveret boks " + box.Name + " kunne ikke læses: " + ex.Message);
        }
        DebugLog.Write("SELTABEX-BLE", "aktiveret boks " + box.Name + ": " + (result?.Mode ?? "ingen status"));
        if (result is not null && result.Activated)
        {
            await OfferNewBoxAsync(result);
        }
    }

    /// <summary>
    /// Two paths: a box in "client" mode with an IP is reached directly over the shared network,
    /// and every other activated result is reached by joining its hotspot.
    /// </summary>
    private async Task OfferNewBoxAsync(BleSetupResult? r)
    {
        if (r is null || !r.Activated)
        {
            return;
        }
        var remote = _remoteState.IsRemote;
        // boat is set only when the app is remote, using the boat name or a fallback text, and is
        // passed with the prompt to kobl_med_boks.
        var boat = !remote ? null : string.IsNullOrWhiteSpace(_remoteState.BoatName) ? Strings.Get("NewBox_RemoteNoName") : Strings.Format("NewBox_RemoteBoat", _remoteState.BoatName);
        if (r.Mode == "client" && r.Ip is { } ip)
        {
            // Locally, if the current base URL already contains "//" + ip + ":" the app is already
            // talking to this box and nothing is offered.
            if (!remote && (_api.BaseUrl?.Contains("//" + ip + ":", StringComparison.Ordinal) ?? false))
            {
                return;
            }
            // When TryConnectAsync fails, the phone cannot reach the box, so the alert names the
            // box and asks the user to join the SSID it reported.
            if (!await TryConnectAsync(ip))
            {
                await DisplayAlertAsync(Strings.Get("NewBox_Title"), string.Join(" ", Strings.Format("NewBox_Activated", r.BoxName), Strings.Format("NewBox_JoinSameWifi", r.Ssid ?? "")), Strings.Get("Common_Ok"));
                return;
            }
            // Confirmation is asked only when remote or when the welcome screen is hidden; on the
            // local welcome screen the connection proceeds without asking.
            if ((remote || !Welcome.IsVisible) && !await DisplayAlertAsync(Strings.Get("NewBox_Title"), kobl_med_boks(Strings.Get(remote ? "NewBox_AskLocal" : "NewBox_AskConnect"), r, boat), Strings.Get("NewBox_Connect"), Strings.Get("NewBox_NotNow")))
            {
                return;
            }
            if (await _polling.ConnectDirectAsync(ip))
            {
                UpdateRemoteBanner();
            }
            else
            {
                await DisplayAlertAsync(Strings.Get("NewBox_Title"), Strings.Get("NewBox_ConnectFailed"), Strings.Get("Common_Ok"));
            }
            return;
        }
        // Hotspot path: after the user agrees, the phone joins the hotspot and is checked once a
        // second for up to 180 seconds. Once it is on the hotspot, up to 10 connection attempts
        // follow one second apart, and if all fail the loop breaks to the same failure alert as
        // the timeout.
        if (!await DisplayAlertAsync(Strings.Get("NewBox_Title"), kobl_med_boks(Strings.Format("NewBox_AskHotspot", r.HotspotSsid), r, boat), Strings.Get("NewBox_Connect"), Strings.Get("NewBox_NotNow")))
        {
            return;
        }
        await SeltabexHotspot.JoinAsync(r.HotspotSsid, r.HotspotPassword);
        for (var sekund = 0; sekund < 180; sekund++)
        {
            await Task.Delay(1000);
            if (SeltabexHotspot.IsOnSeltabexHotspot())
            {
                for (var forsoeg = 0; forsoeg < 10; forsoeg++)
                {
                    if (await _polling.ConnectViaHotspotAsync())
                    {
                        UpdateRemoteBanner();
                        return;
                    }
                    await Task.Delay(1000);
                }
                break;
            }
        }
        await DisplayAlertAsync(Strings.Get("NewBox_Title"), Strings.Get("NewBox_ConnectFailed"), Strings.Get("Common_Ok"));
    }

    /// <summary>
    /// _newBoxDismissed keeps the scan loop from showing the banner again even when new boxes keep
    /// appearing.
    /// </summary>
    private void OnNewBoxBannerClosed(object? sender, TappedEventArgs e)
    {
        NewBoxBanner.IsVisible = false;
        _newBoxDismissed = true;
    }

    /// <summary>
    /// Tries up to 10 hotspot connections one second apart and stops early once _firstRun is
    /// cleared. On success the connected state stays visible for 1.2 seconds before the welcome
    /// screen closes and the gate refreshes.
    /// </summary>
    private async void OnWelcomeHotspotConnected(object? sender, EventArgs e)
    {
        for (var forsoeg = 0; forsoeg < 10 && _firstRun; forsoeg++)
        {
            if (await _polling.ConnectViaHotspotAsync())
            {
                Welcome.ShowHotspotConnected();
                LicenseGate.SetMessage(Strings.Get("Hotspot_ConnectedLogin"));
                await Task.Delay(1200);
                _firstRun = false;
                Welcome.Hide(false);
                RefreshLicenseGate();
                return;
            }
            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Makes up to 10 attempts one second apart and gives up silently; on success the welcome
    /// screen and the gate are refreshed on the main thread.
    /// </summary>
    private async Task ConnectHotspotAtStartupAsync()
    {
        for (var forsoeg = 0; forsoeg < 10; forsoeg++)
        {
            if (await _polling.ConnectViaHotspotAsync())
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    RefreshWelcome();
                    RefreshLicenseGate();
                });
                return;
            }
            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Acts only during first run and only once there is something to decide on: a reachable API, a
    /// known licence or a remote session. Clearing _firstRun makes it one-shot. The warning is
    /// suppressed when the gate is showing or the licence is neither valid nor activated.
    /// </summary>
    private void RefreshWelcome()
    {
        if (!_firstRun)
        {
            return;
        }
        if (!_store.IsApiReachable && _store.License is null && !_remoteState.IsRemote)
        {
            return;
        }
        _firstRun = false;
        var hideWarning = LicenseGate.IsVisible || _store.License is { IsValid: false, IsActivated: false };
        Welcome.Hide(hideWarning);
        LicenseGate.ResumeMusic();
    }

    /// <summary>
    /// When the account has several installations the user picks one and sign-in is repeated with
    /// its licence key; cancelling returns quietly. The finally clears the busy state on every
    /// return path, including errors shown from the exception.
    /// </summary>
    private async void OnWelcomeLoginRequested(object? sender, (string Email, string Password) e)
    {
        Welcome.SetBusy(true);
        try
        {
            var result = await _remote.SignInAsync(PortalBaseUrl, e.Email, e.Password);
            if (result.NeedsSelection)
            {
                var chosen = await PromptForInstallationAsync(result.Choices);
                if (chosen is null)
                {
                    return;
                }
                result = await _remote.SignInAsync(PortalBaseUrl, e.Email, e.Password, chosen.LicenseKey);
            }
            if (!result.Success)
            {
                Welcome.SetMessage(result.Message, true);
                return;
            }
            if (!_remote.Connect(OnlineApiBaseUrl))
            {
                Welcome.SetMessage(Strings.Get("Main_MissingLogin"), true);
                return;
            }
            LeaveUnsetBoxIfFromGate();
            UpdateRemoteBanner();
            _firstRun = false;
            Welcome.Hide();
        }
        catch (Exception ex)
        {
            Welcome.SetMessage(ex.Message, true);
        }
        finally
        {
            Welcome.SetBusy(false);
        }
    }

    /// <summary>
    /// Acts only while the gate is visible. The current local API URL is read into IgnoredLocalUrl
    /// before the stored URL is cleared, so the order of these two calls matters.
    /// </summary>
    private void LeaveUnsetBoxIfFromGate()
    {
        if (!LicenseGate.IsVisible)
        {
            return;
        }
        _polling.IgnoredLocalUrl = _settings.GetApiBaseUrl();
        _settings.SetApiBaseUrl(null);
        LicenseGate.HideGate();
    }

    /// <summary>
    /// The code request carries the current UI language.
    /// </summary>
    private Task<bool> SendLoginCodeAsync(string phone) =>
        _remote.RequestLoginCodeAsync(PortalBaseUrl, phone, _services.GetRequiredService<TranslationService>().CurrentLanguage);

    /// <summary>
    /// The callback returns null on success or a message for the code page to show; cancelling the
    /// installation choice returns the first result's message.
    /// </summary>
    private Task<bool> RemoteCodeLoginAsync(string? email = null) =>
        CodeLoginPage.ShowAsync(Navigation, SendLoginCodeAsync, async (phone, code) =>
        {
            var result = await _remote.SignInWithCodeAsync(PortalBaseUrl, phone, code);
            if (result.NeedsSelection)
            {
                var chosen = await PromptForInstallationAsync(result.Choices);
                if (chosen is null)
                {
                    return result.Message;
                }
                result = await _remote.SignInWithCodeAsync(PortalBaseUrl, phone, code, chosen.LicenseKey);
            }
            return result.Success ? null : result.Message;
        }, email);

    private async void OnWelcomeCodeLoginRequested(object? sender, EventArgs e)
    {
        if (!await RemoteCodeLoginAsync(Welcome.TypedEmail))
        {
            return;
        }
        if (!_remote.Connect(OnlineApiBaseUrl))
        {
            Welcome.SetMessage(Strings.Get("Main_MissingLogin"), true);
            return;
        }
        LeaveUnsetBoxIfFromGate();
        UpdateRemoteBanner();
        _firstRun = false;
        Welcome.Hide();
    }

    /// <summary>
    /// Before the code page opens, EnsureSeltabexOnlineBeforeLoginAsync must succeed. While
    /// activation reports NoInternet, the internet setup page runs and activation is retried; the
    /// loop ends once that page returns false or the result is no longer NoInternet. A null result
    /// falls back to the generic failure text.
    /// </summary>
    private async void OnLicenseGateCodeLoginRequested(object? sender, EventArgs e)
    {
        if (!await EnsureSeltabexOnlineBeforeLoginAsync())
        {
            return;
        }
        if (await CodeLoginPage.ShowAsync(Navigation, SendLoginCodeAsync, async (phone, code) =>
        {
            var result = await _api.ActivateWithCodeAsync(phone, code);
            // Mangler SELTABEX internet, kobles det til internettet; derefter prøver vi igen.
            while (result is not null && result.NoInternet)
            {
                if (!await ConnectSeltabexToInternetAsync())
                {
                    return Strings.Get("SeltabexNet_StillOffline");
                }
                result = await _api.ActivateWithCodeAsync(phone, code);
            }
            if (result is not null && result.NeedsSelection)
            {
                var chosen = await PromptForActivationTargetAsync(result.Choices);
                if (chosen is null)
                {
                    return result.Message;
                }
                result = await _api.ActivateWithCodeAsync(phone, code, chosen.LicenseKey);
            }
            return result is { Success: true } ? null : result?.Message ?? Strings.Get("Main_ActivationFailed");
        }, LicenseGate.TypedEmail))
        {
            await ShowActivationOutcomeAsync();
        }
    }

    /// <summary>
    /// Same activation sequence as the code login, but messages appear on the gate because no code
    /// page is open; cancelling sign-up or the target choice returns without a message.
    /// </summary>
    private async void OnLicenseGateSignupRequested(object? sender, EventArgs e)
    {
        var konto = await SeltabexBleSetupPage.ShowSignupAsync(Navigation);
        if (konto is null)
        {
            return;
        }
        var (phone, code) = konto.Value;
        var result = await _api.ActivateWithCodeAsync(phone, code);
        while (result is not null && result.NoInternet)
        {
            if (!await ConnectSeltabexToInternetAsync())
            {
                LicenseGate.SetMessage(Strings.Get("SeltabexNet_StillOffline"), true);
                return;
            }
            result = await _api.ActivateWithCodeAsync(phone, code);
        }
        if (result is not null && result.NeedsSelection)
        {
            var chosen = await PromptForActivationTargetAsync(result.Choices);
            if (chosen is null)
            {
                return;
            }
            result = await _api.ActivateWithCodeAsync(phone, code, chosen.LicenseKey);
        }
        if (result is not null && result.Success)
        {
            await ShowActivationOutcomeAsync();
        }
        else
        {
            LicenseGate.SetMessage(result?.Message ?? Strings.Get("Main_ActivationFailed"), true);
        }
    }

    /// <summary>
    /// Re-reads the licence: activated but not valid shows the not-confirmed warning, and any other
    /// outcome, including a failed read that leaves status null, shows the activated message.
    /// </summary>
    private async Task ShowActivationOutcomeAsync()
    {
        LicenseStatus? status = null;
        try
        {
            status = await _api.GetLicenseStatusAsync();
        }
        catch
        {
        }
        if (status is { IsActivated: true, IsValid: false })
        {
            LicenseGate.SetMessage(Strings.Get("Main_ActivationNotConfirmed"), true);
        }
        else
        {
            LicenseGate.SetMessage(Strings.Get("Main_Activated"));
        }
    }

    /// <summary>
    /// The delegate lets the internet page re-check API reachability while it is open.
    /// </summary>
    private Task<bool> ConnectSeltabexToInternetAsync() =>
        SeltabexInternetPage.ShowAsync(Navigation, _api, _settings, () => _store.IsApiReachable);

    /// <summary>Juridiske dokumenter for selve SELTABEX Display-appen.</summary>
    private Task OpenAppTermsAsync() => TermsPage.ShowAsync(Navigation, _services);

    /// <summary>
    /// The renewal button and the gate stay busy for the whole flow and are restored in finally.
    /// Flow messages go to the gate when it is visible, otherwise to an alert, always on the main
    /// thread, and the gate is refreshed only after a successful renewal.
    /// </summary>
    private async Task StartRenewalAsync()
    {
        RenewalBannerButton.IsEnabled = false;
        LicenseGate.SetBusy(true);
        try
        {
            var renewed = await _services.GetRequiredService<RenewalFlow>().StartAsync(Navigation, message =>
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (LicenseGate.IsVisible)
                    {
                        LicenseGate.SetMessage(message, true);
                    }
                    else
                    {
                        DisplayAlert(Strings.Get("Renewal_Title"), message, Strings.Get("Common_Ok"));
                    }
                }));
            if (renewed)
            {
                RefreshLicenseGate();
            }
        }
        finally
        {
            RenewalBannerButton.IsEnabled = true;
            LicenseGate.SetBusy(false);
        }
    }

    /// <summary>
    /// True når SELTABEX tydeligt ikke har internet: netværket er ikke forbundet, og 4G er det heller ikke.
    /// </summary>
    private async Task<bool> SeltabexHasNoUplinkAsync()
    {
        // A failed request or a missing network module returns false, so only a positive reading
        // of no uplink counts. A missing cellular module counts as not connected: network
        // disconnected and no cellular entry gives true.
        List<ModuleStatus>? moduler;
        try
        {
            moduler = await _api.GetStatusAsync();
        }
        catch
        {
            return false;
        }
        var net = moduler?.FirstOrDefault(m => m.Module == "network");
        if (net is null)
        {
            return false;
        }
        var cellular = moduler?.FirstOrDefault(m => m.Module == "cellular");
        var foer = !net.Connected && cellular?.Connected != true;
        DebugLog.Write("AKTIVERING", $"forhåndstjek: net={net.Connected} ({net.Detail}), 4G={cellular?.Connected} → {(foer ? "intet internet" : "ok")}");
        return foer;
    }

    /// <summary>
    /// Venter mens SELTABEX stadig forbereder sig, højst 20 minutter. False hvis den ikke blev klar i tide.
    /// </summary>
    private async Task<bool> WaitWhileSeltabexPreparingAsync()
    {
        // Returns true at once when the state is null or not preparing. Otherwise it polls every 5
        // seconds and needs two readings in a row that are not preparing; a null reading resets
        // the count. Example: not preparing, null, not preparing, not preparing succeeds on the
        // fourth poll, about 20 seconds in. The deadline is checked before each wait, so the last
        // poll can land just after 20 minutes.
        var state = await _api.GetSetupStateAsync();
        if (state is null || !state.Preparing)
        {
            return true;
        }
        var device = LicenseGate.DeviceName ?? "SELTABEX";
        LicenseGate.SetBusy(true);
        LicenseGate.SetMessage(Strings.Format("BleSetup_Preparing", device));
        var frist = DateTime.UtcNow + TimeSpan.FromMinutes(20);
        var saaKlar = 0;
        while (DateTime.UtcNow < frist)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            var nu = await _api.GetSetupStateAsync();
            saaKlar = nu is { Preparing: false } ? saaKlar + 1 : 0;
            if (saaKlar >= 2)
            {
                LicenseGate.SetBusy(false);
                LicenseGate.SetMessage(null);
                return true;
            }
        }
        LicenseGate.SetBusy(false);
        LicenseGate.SetMessage(Strings.Format("BleSetup_PreparingTimeout", device), true);
        return false;
    }
}
