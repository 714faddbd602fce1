/*
 * Handles Bluetooth discovery and Wi‑Fi provisioning of Shelly relays, the remote connection
 * banner and login flow, and the idle screensaver and keep-screen-on state for the main page.
 * Shared flags coordinate these parts. A scan is refused while another scan or a prompt is active,
 * and the screensaver stays hidden while a prompt, fullscreen view, edit mode or settings overlay
 * is active. A found relay is shown on the main thread. The skip and dismiss handlers, and a
 * successful confirm, clear _shellyPromptActive and restart the idle timer through ResetIdle.
 * Remote access goes through ConnectRemoteAsync, which may show a login modal, sign in and pick an
 * installation before connecting and redrawing the banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Pages;
using Seltabex.Display.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;

namespace Seltabex.Display.Views;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Manual scan that turns the outcome into a user-facing message instead of a prompt problem
    /// report.
    /// </summary>
    private async Task<string> ForceShellyScanAsync()
    {
        if (!await _ble.HasRadioAsync())
            return Strings.Get("Settings_ShellyScanNoBluetooth");
        if (_shellyPromptActive)
            return Strings.Get("Settings_ShellyScanPromptOpen");

        // Polls at most 30 times at 500 ms, about 15 seconds, and stops early once the running
        // scan clears its flag.
        for (var i = 0; i < 30 && _shellyScanning; i++)
            await Task.Delay(500);
        if (_shellyScanning)
            return Strings.Get("Settings_ShellyScanBusy");

        // Clearing the skipped IDs lets a forced scan offer a relay the user skipped earlier.
        _skippedShellys.Clear();

        var result = await ScanForNewShellysAsync(forced: true);
        // Found shows the model carried in Detail, Problem prefers the scan's own text, and the
        // default arm (None) reports how many Shellys Bluetooth saw, all of them already on the
        // network or skipped.
        return result.Kind switch
        {
            ShellyScanKind.Found => Strings.Format("Settings_ShellyScanFound", result.Detail ?? ""),
            ShellyScanKind.Offline => Strings.Get("Settings_ShellyScanOffline"),
            ShellyScanKind.Problem => result.Detail ?? Strings.Get("Settings_ShellyScanUnavailable"),
            ShellyScanKind.Busy => Strings.Get("Settings_ShellyScanBusy"),
            _ => Strings.Format("Settings_ShellyScanNone", result.Count),
        };
    }

    /// <summary>
    /// Guard order matters: an active scan or prompt always wins, a blocking overlay only stops
    /// unforced scans, and an unreachable API stops the scan because candidates are judged against
    /// the API's device list.
    /// </summary>
    private async Task<ShellyScanOutcome> ScanForNewShellysAsync(bool forced = false)
    {
        if (_shellyScanning || _shellyPromptActive)
            return new ShellyScanOutcome(ShellyScanKind.Busy, null, 0);
        if (!forced && BlokerendeOverlayFremme)
            return new ShellyScanOutcome(ShellyScanKind.Busy, null, 0);
        if (!_store.IsApiReachable)
            return new ShellyScanOutcome(ShellyScanKind.Offline, null, 0);
        // Set before the first await so an overlapping call gets Busy; the finally block clears it
        // even when the scan throws.
        _shellyScanning = true;
        try
        {
            // Forced scans listen for 10 seconds, background scans for 6.
            var timeout = TimeSpan.FromSeconds(forced ? 10 : 6);
            var result = await _ble.ScanAsync(timeout);
            if (result.Problem is not null)
            {
                // Background scans raise the problem as a prompt; forced scans leave it to the
                // caller's returned message.
                if (!forced)
                    ReportShellyScanProblem(result.Problem, result.Kind);
                return new ShellyScanOutcome(ShellyScanKind.Problem, result.Problem, 0);
            }
            var devices = await _api.GetShellyDevicesAsync();
            // A failed device fetch (null) counts as offline, not as an empty network.
            if (devices is null)
                return new ShellyScanOutcome(ShellyScanKind.Offline, null, 0);
            // Network names are compared with the Bluetooth DeviceId ignoring case, so a relay
            // listed under the same name in different case is treated as already joined.
            var onNetwork = devices.Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only the first unknown, unskipped relay is offered; any others wait for a later
            // scan.
            var candidate = result.Shellys.FirstOrDefault(d =>
                !onNetwork.Contains(d.DeviceId) && !_skippedShellys.Contains(d.DeviceId));
            if (candidate is null)
                return new ShellyScanOutcome(ShellyScanKind.None, null, result.Shellys.Count);
            var provisioning = await _api.GetShellyProvisioningWifiAsync();
            // When the provisioning lookup returns null, the network is assumed not to be 5 GHz
            // only.
            var kunKomma5Ghz = provisioning?.Only5Ghz == true;
            // The flag is checked again inside the posted action because another prompt may open
            // before it runs; in that case no prompt appears, yet Found is still returned.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_shellyPromptActive) return;
                _shellyPromptActive = true;
                SuppressScreensaverForPrompt();
                if (kunKomma5Ghz)
                    ShellyPrompt.ShowUnsupported(candidate, Strings.Format("Shelly_KunToKommaFireGhz", candidate.Model));
                else
                    ShellyPrompt.Show(candidate);
            });
            return new ShellyScanOutcome(ShellyScanKind.Found, candidate.Model, 0);
        }
        catch (Exception ex)
        {
            // Exceptions are not rethrown; they become a Problem outcome carrying the message.
            return new ShellyScanOutcome(ShellyScanKind.Problem, ex.Message, 0);
        }
        finally
        {
            _shellyScanning = false;
        }
    }

    /// <summary>
    /// The relay joins Wi‑Fi some time after provisioning, so this polls the device list every 5
    /// seconds up to 24 times (about 2 minutes) and writes shore power settings once it appears; if
    /// it never appears, nothing is saved.
    /// </summary>
    private async Task SaveShoreChoiceAfterProvisionAsync(string bleName, bool use, string initial)
    {
        // Takes the text after the last '-'; with no '-' the index becomes -1 + 1 = 0 and the
        // whole name is used, while "relay-AB12" gives "ab12".
        var macIndex = bleName.LastIndexOf('-') + 1;
        var mac = bleName[macIndex..].ToLowerInvariant();
        for (var attempts = 0; attempts < 24; attempts++)
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            var devices = await _api.GetShellyDevicesAsync();
            var device = devices?.FirstOrDefault(d =>
                d.Name.EndsWith(mac, StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.Name, bleName, StringComparison.OrdinalIgnoreCase));
            if (device is not null)
            {
                // Current settings are read first so BreakerAmps and unrelated fields survive; if
                // the read fails, defaults are used.
                var current = (await _api.GetShorePowerAsync())?.Settings ?? new ShorePowerSettings();
                // With use, the source becomes "<name>:switch:0" and the chosen initial state is
                // stored. Without it, the source resets to "none" only if it pointed at this
                // relay; otherwise it is kept, null turning into "none".
                await _api.SetShorePowerSettingsAsync(new ShorePowerSettings
                {
                    BreakerAmps = current.BreakerAmps,
                    ShellySource = use
                        ? $"{device.Name}:switch:0"
                        : current.ShellySource == $"{device.Name}:switch:0" ? "none" : current.ShellySource ?? "none",
                    RelayInitialState = use ? initial : current.RelayInitialState,
                });
                DebugLog.Write("SHELLY",
                    $"landstrøm for {device.Name}: {(use ? initial : "fravalgt")}");
                return;
            }
        }
    }

    /// <summary>
    /// Typed credentials take priority; with a blank SSID the Wi‑Fi details come from the SELTABEX
    /// API. Being async void, it catches everything and shows it in the prompt.
    /// </summary>
    private async void OnShellyProvisionConfirmed(object? sender, (DiscoveredShellyOverBle Device, string Name) e)
    {
        try
        {
            var ssid = ShellyPrompt.TypedSsid;
            var password = ShellyPrompt.TypedPassword;
            if (string.IsNullOrWhiteSpace(ssid))
            {
                var provisioning = await _api.GetShellyProvisioningWifiAsync();
                if (provisioning is null)
                {
                    ShellyPrompt.ShowError("Kunne ikke få fat i SELTABEX-enheden " + _api.LastError + ".");
                    return;
                }
                // A 5 GHz-only network shows the same unsupported text the scan uses.
                if (provisioning.Only5Ghz)
                {
                    ShellyPrompt.ShowUnsupported(e.Device, Strings.Format("Shelly_KunToKommaFireGhz", e.Device.Model));
                    return;
                }
                // When the API cannot supply usable credentials, the user is asked to type them,
                // so the next confirm takes the typed path.
                if (!provisioning.CanProvision || string.IsNullOrWhiteSpace(provisioning.Ssid) || string.IsNullOrWhiteSpace(provisioning.Password))
                {
                    ShellyPrompt.AskForWifi(provisioning.Ssid,
                        provisioning.Reason ?? "SELTABEX-enheden kender ikke kodeordet til nettet. Skriv det net, relæet skal på - det samme som tabletten er på.");
                    return;
                }
                ssid = provisioning.Ssid;
                password = provisioning.Password;
            }
            if (string.IsNullOrWhiteSpace(ssid))
            {
                ShellyPrompt.ShowError("Skriv navnet på det wifi, relæet skal på.");
                return;
            }
            // The chosen name is stored against the Bluetooth ID before provisioning starts.
            await _api.RememberShellyNameAsync(e.Device.DeviceId, e.Name);
            // Read before the prompt is closed below.
            var shore = ShellyPrompt.ShoreChoice;
            await _ble.ProvisionAsync(e.Device, ssid, password, e.Name, CancellationToken.None);
            // Fire-and-forget: the save polls for up to two minutes and must not hold the prompt
            // open; the Bluetooth ID serves as the name to match.
            if (shore is var (use, initial))
                _ = SaveShoreChoiceAfterProvisionAsync(e.Device.DeviceId, use, initial);
            // Reached only when provisioning succeeded; on an exception the prompt stays open with
            // the error so the user can retry.
            ShellyPrompt.Close();
            _shellyPromptActive = false;
            ResetIdle();
        }
        catch (Exception ex)
        {
            ShellyPrompt.ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Texts containing "ikke Bluetooth" are dropped, and each other distinct text is reported
    /// once, since the set rejects duplicates.
    /// </summary>
    private void ReportShellyScanProblem(string problem, BleScanProblem kind)
    {
        if (problem.Contains("ikke Bluetooth", StringComparison.OrdinalIgnoreCase))
            return;
        if (!_reportedShellyProblems.Add(problem))
            return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (_shellyPromptActive || _sensorNamePromptActive || _instrumentFullscreenActive)
            {
                // Removing the text again lets a later scan report it once the blocking view is
                // gone.
                _reportedShellyProblems.Remove(problem);
                return;
            }
            _shellyPromptActive = true;
            SuppressScreensaverForPrompt();
            ShellyPrompt.ShowProblem(problem, kind);
        });
    }

    private void OnShellyProvisionSkipped(object? sender, DiscoveredShellyOverBle device)
    {
        // Background scans skip this ID until a forced scan clears the set.
        _skippedShellys.Add(device.DeviceId);
        _shellyPromptActive = false;
        ResetIdle();
    }

    private void OnShellyPromptDismissed(object? sender, EventArgs e)
    {
        _shellyPromptActive = false;
        ResetIdle();
    }

    /// <summary>
    /// Each sensor is recorded as answered under the key "type|instance" before any save runs, so
    /// the record stands even if a save throws; null names are passed on unchanged.
    /// </summary>
    private async void OnSensorNamePromptResponded(
        object? sender, List<(SensorNameEntry Entry, string? Name)> results)
    {
        foreach (var (entry, _) in results)
            _answeredSensors.Add($"{entry.SensorType}|{entry.InstanceKey}");
        ResetIdle();
        try
        {
            // Saves run one at a time; a failure stops the remaining saves, but the finally block
            // still clears the prompt flag.
            foreach (var (entry, name) in results)
                await _api.SetSensorNameAsync(entry.SensorType, entry.InstanceKey, name);
        }
        finally
        {
            _sensorNamePromptActive = false;
        }
    }

    /// <summary>
    /// Banner layout splits on this: phones use the banner, other idioms the top bar.
    /// </summary>
    private static bool ErTelefon => DeviceInfo.Current.Idiom == DeviceIdiom.Phone;

    private void UpdateRemoteBanner()
    {
        string title;
        if (_remoteState.IsRemote)
        {
            var name = LiveDataStore.RigtigtBaadnavn(_remoteState.BoatName);
            // Falls back to the locally stored boat name when the remote name is empty after
            // RigtigtBaadnavn.
            var shown = !string.IsNullOrEmpty(name) ? name : _store.BoatName;

            RemoteBannerBoat.Text = shown;
            RemoteBannerBoat.IsVisible = !string.IsNullOrEmpty(shown);
            RemoteBanner.IsVisible = true;
            title = _remoteState.IsAdminSession
                ? Strings.Get("Admin_Banner")
                : Strings.Get("Main_RemoteConnected");
            var age = _remoteState.DescribeAge(DateTime.UtcNow);
            var detail = _remoteState.DataCapturedUtc is { } captured
                ? Strings.Format("Main_DataLastUpdated", age, captured.ToLocalTime().ToString("d. MMM HH:mm"))
                : Strings.Get("Main_FetchingFromCloud");
            // Shows the fetching text until data has a capture time, then the age text; an empty
            // value leaves only the title.
            var compact = _remoteState.DataCapturedUtc is null ? Strings.Get("Main_FetchingFromCloud") : age;
            RemoteBannerButton.Text = Strings.Get("Main_Disconnect");
            // Outside phones the banner is hidden and the remote status moves into the top bar.
            if (!ErTelefon)
            {
                RemoteBanner.IsVisible = false;
                AppTopBar.SetRemote(string.IsNullOrEmpty(compact)
                    ? title : title + " · " + compact, Strings.Get("Main_Disconnect"));
                return;
            }
            AppTopBar.SetRemote(null, null);
            RemoteBannerTitle.IsVisible = false;
            RemoteBannerDetail.Text = string.IsNullOrEmpty(compact)
                ? title : title + " · " + compact;
            return;
        }

        // While local, the banner appears only when polling says remote access should be offered.
        RemoteBanner.IsVisible = _polling.ShouldOfferRemote;
        title = Strings.Get("Main_BoatNotFound");
        var detail2 = Strings.Get("Main_FetchSnapshotInstead");
        RemoteBannerButton.Text = Strings.Get("Main_ConnectRemote");
        RemoteBannerBoat.Text = "";
        RemoteBannerBoat.IsVisible = false;
        AppTopBar.SetRemote(null, null);
        if (ErTelefon)
        {
            RemoteBannerTitle.IsVisible = false;
            RemoteBannerDetail.Text = title;
            return;
        }
        RemoteBannerTitle.IsVisible = true;
        RemoteBannerTitle.Text = title;
        RemoteBannerDetail.Text = detail2;
    }

    /// <summary>
    /// The same button disconnects and forgets the access code while remote, and connects
    /// otherwise.
    /// </summary>
    private async void OnRemoteBannerButtonClicked(object? sender, EventArgs e)
    {
        ResetIdle();
        if (_remoteState.IsRemote)
        {
            var access = _services.GetRequiredService<AccessCodeService>();
            access.ForgetCode();
            _remote.Disconnect(_settings.GetApiBaseUrl());
            UpdateRemoteBanner();
            return;
        }
        await ConnectRemoteAsync();
    }

    /// <summary>
    /// Forgets the access code, drops any remote session, then either asks for a connection code at
    /// once (closed access) or offers a fresh remote login that always shows the login page.
    /// </summary>
    private async Task LogOutAsync()
    {
        AppMenu.CloseAsync();
        var access = _services.GetRequiredService<AccessCodeService>();

        access.ForgetCode();
        if (_remoteState.IsRemote)
            _remote.Disconnect(_settings.GetApiBaseUrl());
        UpdateRemoteBanner();

        if (access.IsClosed)
        {
            await access.AskForConnectionCodeNowAsync();
            return;
        }

        var loginNu = await DisplayAlertAsync(
            Strings.Get("Nav_LogOut"),
            Strings.Get("Main_LogOutOpen"),
            Strings.Get("Main_ConnectRemote"),
            Strings.Get("Common_Close"));
        if (loginNu)
            await ConnectRemoteAsync(askForLogin: true);
    }

    /// <summary>
    /// An admin session connects remotely at once without probing. Otherwise the boat's API gets 3
    /// seconds; any non-null status means it answers locally and nothing changes, while a timeout
    /// or error falls through.
    /// </summary>
    private async Task ConnectRemoteUnlessBoatAnswersAsync()
    {
        if (_remoteState.IsAdminSession && !_remoteState.IsRemote && !_remoteState.SetupInProgress)
        {
            if (_remote.Connect(OnlineApiBaseUrl))
                UpdateRemoteBanner();
            return;
        }
        try
        {
            var reach = _api.GetStatusAsync().WaitAsync(TimeSpan.FromSeconds(3));
            if (await reach is not null)
                return;
        }
        catch
        {
        }
        // Rechecked after the probe because state may change while waiting; the SELTABEX hotspot
        // also stays local.
        if (_remoteState.IsRemote || _remoteState.SetupInProgress || SeltabexHotspot.IsOnSeltabexHotspot())
            return;
        if (_remote.Connect(OnlineApiBaseUrl))
            UpdateRemoteBanner();
    }

    /// <summary>
    /// Returns true when a remote session exists afterwards. Login is shown when forced or when no
    /// credentials are stored; setup in progress blocks connecting.
    /// </summary>
    private async Task<bool> ConnectRemoteAsync(bool askForLogin = false)
    {
        if (_remoteState.IsRemote)
            return true;
        if (_remoteState.SetupInProgress)
        {
            await DisplayAlertAsync(
                Strings.Get("Main_Remote"),
                Strings.Get("Main_RemoteDuringSetup"),
                Strings.Get("Common_Ok"));
            return false;
        }

        if (askForLogin || !_remote.HasStoredCredentials)
            if (!await PromptForPortalLoginAsync()) return false;

        if (!_remote.Connect(OnlineApiBaseUrl))
        {
            await DisplayAlert(Strings.Get("Main_Remote"),
                Strings.Get("Main_MissingLogin"), Strings.Get("Common_Ok"));
            return false;
        }
        UpdateRemoteBanner();
        return true;
    }

    private async Task VentTilModalErVaekAsync(Page side)
    {
        // Waits at most 40 × 50 ms = 2 seconds, then continues even if the page is still on the
        // stack.
        for (var i = 0; i < 40 && Navigation.ModalStack.Contains(side); i++)
            await Task.Delay(50);
    }

    private async Task<bool> PromptForPortalLoginAsync()
    {
        var side = new RemoteLoginPage();
        NavigationPage.SetHasNavigationBar(side, false);
        var ramme = new NavigationPage(side);
        await Navigation.PushModalAsync(ramme, false);
        // The login page completes Svar; null means the user cancelled, which returns false
        // without an alert.
        var login = await side.Svar;
        if (login is null)
            return false;
        if (login.MedKode)
        {
            // The code flow starts only after the login frame has left the modal stack, or after 2
            // seconds.
            await VentTilModalErVaekAsync(ramme);
            return await RemoteCodeLoginAsync(login.Email);
        }

        var result = await _remote.SignInAsync(PortalBaseUrl, login.Email, login.Adgangskode);
        // Several installations match: the user picks one, then sign-in is repeated with its
        // license key; cancelling returns false.
        if (result.NeedsSelection)
        {
            var choice = await PromptForInstallationAsync(result.Choices);
            if (choice is null)
                return false;
            result = await _remote.SignInAsync(PortalBaseUrl, login.Email, login.Adgangskode, choice.LicenseKey);
        }

        if (!result.Success)
            await DisplayAlert(Strings.Get("Main_Remote"), result.Message, Strings.Get("Common_Ok"));
        return result.Success;
    }

    private async Task<RemoteInstallation?> PromptForInstallationAsync(IReadOnlyList<RemoteInstallation> choices)
    {
        var labels = choices.Select(c => c.Label).ToArray();
        var picked = await DisplayActionSheet(Strings.Get("Remote_ChooseInstallation"), Strings.Get("Common_Cancel"), null, labels);
        // Cancel or an empty pick returns null; otherwise the label is matched back, the first
        // winning when labels repeat.
        if (string.IsNullOrWhiteSpace(picked) || picked == Strings.Get("Common_Cancel"))
            return null;
        return choices.FirstOrDefault(c => c.Label == picked);
    }

    /// <summary>
    /// Each call disposes the old one-shot timer so only the latest activity counts; no timer runs
    /// during instrument editing or when no timeout is set.
    /// </summary>
    private void ResetIdle()
    {
        _idleTimer?.Stop();
        _idleTimer?.Dispose();
        _idleTimer = null;
        if (_instrumentEditActive)
            return;
        if (_settings.GetScreensaverTimeoutSeconds() is not { } seconds)
            return;

        // Seconds become milliseconds, so 120 gives 120000; Elapsed fires off the UI thread, hence
        // the marshalling to the main thread.
        _idleTimer = new System.Timers.Timer(seconds * 1000) { AutoReset = false };
        _idleTimer.Elapsed += (_, _) => MainThread.BeginInvokeOnMainThread(ShowScreensaver);
        _idleTimer.Start();
    }

    /// <summary>
    /// The screen stays on by setting, on the map tab, or in map fullscreen, instrument fullscreen
    /// or edit mode; platform errors are ignored.
    /// </summary>
    private void UpdateKeepScreenOn()
    {
        var skalHolde = _settings.GetKeepScreenOn()
            || _activeTab == MainTab.Map
            || _mapFullscreenActive
            || _instrumentFullscreenActive
            || _instrumentEditActive;
        try
        {
            DeviceDisplay.Current.KeepScreenOn = skalHolde;
        }
        catch
        {
        }
    }

    private void ShowScreensaver()
    {
        // Rechecked when the timer fires, since a prompt, overlay or map or marina tab may be
        // showing by then.
        if (_instrumentEditActive || _instrumentFullscreenActive || _sensorNamePromptActive
            || _shellyPromptActive || _settingsOverlay.IsShown) return;
        if (_activeTab == MainTab.Map || _activeTab == MainTab.Marina) return;
        Screensaver.Show();
    }

    private void SuppressScreensaverForPrompt()
    {
        // Stops without disposing; the prompt's closing handlers call ResetIdle, which replaces
        // the timer.
        _idleTimer?.Stop();
        if (Screensaver.IsVisible)
            Screensaver.Hide();
    }

    private void OnScreensaverDismissed(object? sender, EventArgs e)
    {
        ResetIdle();
    }

    private void OnInstrumentEditModeChanged(object? sender, bool isEditing)
    {
        _instrumentEditActive = isEditing;
        if (isEditing)
        {
            _idleTimer?.Stop();
            if (Screensaver.IsVisible)
                Screensaver.Hide();
        }
        else
        {
            ResetIdle();
        }
        UpdateKeepScreenOn();
    }

    private void OnMapFullscreenChanged(object? sender, bool isFullscreen)
    {
        AppTopBar.IsVisible = !isFullscreen;
        TabBarRoot.IsVisible = !isFullscreen;
        if (isFullscreen)
        {
            _idleTimer?.Stop();
            if (Screensaver.IsVisible)
                Screensaver.Hide();
        }
        else
        {
            ResetIdle();
        }
        // Set before the two updates below, which read this flag.
        _mapFullscreenActive = isFullscreen;
        UpdateKeepScreenOn();
        UpdateTopBarBack();
    }

    private void UpdateTopBarBack()
    {
        var titel = _activeTab == MainTab.Map ? _mapPage.BackTitle : null;
        AppTopBar.SetBack(titel);
        _mapPage.SetTopBarBackShown(AppTopBar.IsVisible && AppTopBar.BackShown);
        // The tab bar is hidden in map fullscreen and whenever the map shows a back title.
        TabBarRoot.IsVisible = !_mapFullscreenActive && titel is null;
    }

    private void OnInstrumentFullscreenModeChanged(object? sender, bool isFullscreen)
    {
        _instrumentFullscreenActive = isFullscreen;
        if (isFullscreen)
        {
            _idleTimer?.Stop();
            if (Screensaver.IsVisible)
                Screensaver.Hide();
        }
        else
        {
            ResetIdle();
        }
        UpdateKeepScreenOn();
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
    }

    private void OnThemeToggle(object? sender, EventArgs e)
    {
        // While night mode is on, the button only turns it off; otherwise it flips dark and light
        // based on the current theme, any non-dark theme becoming dark.
        if (_settings.GetNightMode())
        {
            _settings.SetNightMode(false);
            ResetIdle();
            return;
        }

        var current = Application.Current!.RequestedTheme;
        var next = current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
        Application.Current.UserAppTheme = next;
        AppTopBar.UpdateThemeIcon(next);
        ResetIdle();
    }

    private void OnNightModeToggle(object? sender, EventArgs e)
    {
        _settings.SetNightMode(!_settings.GetNightMode());
        ResetIdle();
    }

    private async void OnSettingsRequested(object? sender, EventArgs e)
    {
        var access = _services.GetRequiredService<AccessCodeService>();
        // Settings open only after editing is unlocked; the host is made touchable before the
        // overlay shows.
        if (!await access.EnsureEditUnlockedAsync(true))
            return;
        SettingsHost.InputTransparent = false;
        _settingsOverlay.Show();
    }

    private void ToggleAppMenu()
    {
        if (AppMenu.IsOpen) { AppMenu.CloseAsync(); return; }
        // Opening also refreshes chart pack visibility; neither call is awaited.
        AppMenu.OpenAsync(Strings.Get("NavMenuOverlay_MENU"), MenuRootItems);
        RefreshChartPacksVisibleAsync();
    }
}
