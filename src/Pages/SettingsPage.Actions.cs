using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Seltabex.Display.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Seltabex.Display.Pages;

/// <summary>
/// Settings page: sections in a sidebar (a menu on the phone), device and app updates, map data.
/// </summary>
public partial class SettingsPage : ContentView
{
    /// <summary>
    /// Only the first window's page is used. With no application or no windows this is null, and
    /// the handlers then return without doing anything.
    /// </summary>
    private static Page? WindowPage() =>
        Application.Current?.Windows.Count > 0 ? Application.Current!.Windows[0].Page : null;

    private async void OnShowSmsClicked(object? sender, EventArgs e)
    {
        if (WindowPage() is not { } page) return;
        await SmsCreditsPage.ShowAsync(page.Navigation, _api);
    }

    private async void OnShowBusDevicesClicked(object? sender, EventArgs e)
    {
        if (WindowPage() is not { } page) return;
        await BusDevicesPage.ShowAsync(page.Navigation, _api);
    }

    private async void OnShowSolarClicked(object? sender, EventArgs e)
    {
        try
        {
            if (WindowPage() is not { } page) return;
            await VictronSolarPage.ShowAsync(page.Navigation, _api);
        }
        catch (Exception ex)
        {
            DebugLog.Write("Solceller", $"Victron-siden kunne ikke åbnes: {ex}");
            await DisplayAlertAsync(Strings.Get("Settings2_Solar"), ex.Message, Strings.Get("Common_Ok"));
        }
    }

    private async void OnShowRadarModulesClicked(object? sender, EventArgs e)
    {
        try
        {
            if (WindowPage() is not { } page) return;
            await RadarModulesPage.ShowAsync(page.Navigation, _api);
        }
        catch (Exception ex)
        {
            DebugLog.Write("Radarmoduler", $"Radarmodul-siden kunne ikke åbnes: {ex}");
            await DisplayAlertAsync(Strings.Get("Settings2_RadarModules"), ex.Message, Strings.Get("Common_Ok"));
        }
    }

    private async void OnShowOpenSourceClicked(object? sender, EventArgs e)
    {
        try
        {
            if (WindowPage() is not { } page) return;
            await OpenSourceLicensesPage.ShowAsync(page.Navigation);
        }
        catch (Exception ex)
        {
            DebugLog.Write("Licenser", $"Licenssiden kunne ikke åbnes: {ex}");
        }
    }

    private void OnShowStartupNoticeClicked(object? sender, EventArgs e)
    {
        StartupNoticeOverlay.Current?.Show();
    }

    private async void OnSwitchWifiClicked(object? sender, EventArgs e)
    {
        if (WindowPage() is not { } page) return;
        await SeltabexInternetPage.ShowSwitchAsync(page.Navigation, _api, _settings,
            () => _store.IsApiReachable, OfferToBringShellysAlongAsync);
        await _vm.LoadWifiStatusAsync();
        await _vm.LoadCellularStatusAsync();
    }

    /// <summary>
    /// Before the unit changes network: offers to move the relays on the current network along to the new one.
    /// </summary>
    private async Task OfferToBringShellysAlongAsync(Page side, string ssid, string password)
    {
        var check = await _vm.CheckShellyMoveAsync(ssid);
        // With no check result or no relays, nothing is asked and the network switch goes ahead.
        if (check is null || check.DeviceCount == 0) return;
        // A network seen only on 5 GHz gets a notice and no offer to move, because the relays
        // cannot join it.
        if (check.Only5Ghz)
        {
            await side.DisplayAlert("WiFi",
                $"{check.DeviceCount} relæ(er) mister forbindelsen: {ssid} ses kun på 5 GHz, og en Shelly kan kun 2,4 GHz.",
                Strings.Get("Common_Ok"));
            return;
        }
        if (!await side.DisplayAlert("WiFi",
                $"Der er {check.DeviceCount} relæ(er) på det net, SELTABEX er på nu. Skal de også kunne bruge {ssid}?",
                Strings.Get("Common_Ok"), Strings.Get("Common_Cancel")))
            return;

        var result = await _vm.BringShellysAlongAsync(ssid, password);
        // A null result does not stop the switch; it only tells the person that the relays need
        // setting up again.
        if (result is null)
        {
            await side.DisplayAlert("WiFi",
                $"Relæerne kunne ikke sættes op til {ssid}. Skiftet fortsætter - de skal sættes op igen bagefter.",
                Strings.Get("Common_Ok"));
            return;
        }
        // The partial-success notice and the list of moved relays can both appear, one after the
        // other.
        if (result.Succeeded < result.Total)
        {
            await side.DisplayAlert("WiFi",
                $"{result.Succeeded} af {result.Total} relæer tog imod det nye net. Resten skal sættes op igen bagefter.",
                Strings.Get("Common_Ok"));
        }
        if (result.Moved is { Count: > 0 })
        {
            await side.DisplayAlert("WiFi",
                "Disse er ældre modeller, der kun kan ét net ad gangen, og er FLYTTET: " + string.Join(", ", result.Moved) +
                ". Virker det nye net ikke, skal de sættes op igen.",
                Strings.Get("Common_Ok"));
        }
    }

    private void OnResetLicenseCheckChanged(object? sender, CheckedChangedEventArgs e)
    {
        ResetLicenseButton.IsEnabled = e.Value;
    }

    private async void OnResetLicenseClicked(object? sender, EventArgs e)
    {
        // The reset runs only while the checkbox is ticked. The checkbox is unticked straight
        // away, so another attempt needs a fresh tick.
        if (!ResetLicenseCheckBox.IsChecked) return;
        ResetLicenseCheckBox.IsChecked = false;
        if (!await DisplayConfirmAsync(
                Strings.Get("SettingsPage_FactoryResetTitle"),
                Strings.Get("Settings_FactoryResetConfirmAll"),
                Strings.Get("Common_Reset"), Strings.Get("Common_Cancel")))
            return;

        // FactoryResetCompleted is raised after a unit reset, or after the app-only reset is
        // confirmed when the unit reset fails.
        if (await _vm.ResetLicenseAsync())
        {
            FactoryResetCompleted?.Invoke(this, EventArgs.Empty);
            return;
        }
        // The unit could not be reset - offer to reset the app alone.
        if (await DisplayConfirmAsync(
                Strings.Get("SettingsPage_FactoryResetTitle"),
                Strings.Get("Settings_FactoryResetAppOnly"),
                Strings.Get("Common_Reset"), Strings.Get("Common_Cancel")))
            FactoryResetCompleted?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? FactoryResetCompleted;

    private async void OnRemoteSignOutClicked(object? sender, EventArgs e)
    {
        if (!await DisplayConfirmAsync(
                Strings.Get("SettingsPage_RemoteSignOut"),
                Strings.Format("SettingsPage_RemoteSignOutConfirm", _vm.RemoteAccountText),
                Strings.Get("SettingsPage_RemoteSignOut"), Strings.Get("Common_Cancel")))
            return;
        _vm.SignOutRemote();
    }

    private async void OnSyncNowClicked(object? sender, EventArgs e)
    {
        await _vm.TriggerBoatDataSyncAsync();
    }

    /// <summary>
    /// MainPage injects the central UpdateFlow overlay so that a successful device update
    /// can be followed through to the end of the reboot (otherwise VersionStatus shows nothing).
    /// </summary>
    public UpdateFlowOverlay? UpdateFlow
    {
        get => _updateFlow;
        set
        {
            // The handler is unhooked from the old overlay before hooking the new one. Without
            // this, reassigning the same overlay would subscribe twice, and replacing it would
            // keep the page listening to the old one.
            if (_updateFlow is not null) _updateFlow.Closed -= OnUpdateFlowClosed;
            _updateFlow = value;
            if (_updateFlow is not null) _updateFlow.Closed += OnUpdateFlowClosed;
        }
    }

    private void OnUpdateFlowClosed(object? sender, bool changed)
    {
        // A false result means nothing was updated, so nothing is reloaded.
        if (!changed) return;
        // The device updated itself: refresh the observed version and the available updates
        // so that UpdateToLatestBox/VersionStatus show the actual state.
        _vm.LoadAvailableUpdatesAsync();
        _vm.LoadAppUpdateVisibilityAsync();
    }

    private async void OnSendDiagnosticsClicked(object? sender, EventArgs e)
    {
        // Deliberately from Settings too: the same diagnostics as on the update flow,
        // when something doesn't add up here instead.
        if (UpdateFlow is null) return;
        // A null boat name is passed on as an empty string.
        await UpdateFlow.RunDiagnoseAsync(_vm.BoatName ?? "", BuildAppLog, _vm.IsRemote);
    }

    /// <summary>Updates the app itself, from Apple/Google (downloads the new version).</summary>
    private async void OnUpdateAppClicked(object? sender, EventArgs e)
    {
        if (UpdateFlow is null) return;
        await UpdateFlow.RunAppUpdateAsync(_vm.IsRemote);
    }

    /// <summary>Secret gesture on the app version: go through the guided setup once more.</summary>
    public event EventHandler? OnboardingPreviewRequested;

    private void OnShowOnboardingPreviewClicked(object? sender, EventArgs e)
    {
        OnboardingPreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? AdminRemoteRequested;

    /// <summary>
    /// Five taps within three seconds on the device version opens the remote-control area.
    /// Hidden in everyday use.
    /// </summary>
    private void OnDeviceVersionTapped(object? sender, EventArgs e)
    {
        var nu = DateTime.UtcNow;
        // The three-second window is measured from the first tap of a run, not from the previous
        // tap. Taps at 0, 0.5, 1, 2 and 2.9 s open the area on the fifth; a tap at 3.1 s starts a
        // new run counting 1.
        if (nu - _foersteEnhedTryk > TimeSpan.FromSeconds(3)) { _foersteEnhedTryk = nu; _enhedTryk = 0; }
        if (++_enhedTryk < 5) return;
        // The count goes back to zero so that a sixth tap starts a new run instead of firing the
        // event again.
        _enhedTryk = 0;
        AdminRemoteRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The app version packs a hidden gesture: five taps within three seconds open the guided setup once more.
    /// Invisible to the ordinary user.
    /// </summary>
    private void OnAppVersionTapped(object? sender, EventArgs e)
    {
        var nu = DateTime.UtcNow;
        // Same rule as the device-version gesture: five taps within three seconds of the first
        // tap, and the count resets after firing.
        if (nu - _foersteVersionTryk > TimeSpan.FromSeconds(3)) { _foersteVersionTryk = nu; _versionTryk = 0; }
        if (++_versionTryk < 5) return;
        _versionTryk = 0;
        OnboardingPreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler<MapDataUpdateStatus>? MapDataUpdateRequested;

    /// <summary>
    /// Says WHY no connection, with the actual error, instead of a guess that leaves people
    /// facing a plug.
    /// </summary>
    private string IngenForbindelseMedGrund()
    {
        // LastError is handed on here untouched.
        var grund = _api.LastError;
        // The error text is added in brackets only when LastError is non-empty. Otherwise only the
        // plain message shows.
        return grund is { Length: > 0 }
            ? $"{Strings.Get("MapDataUpdate_NoConnection")} ({grund})"
            : Strings.Get("MapDataUpdate_NoConnection");
    }

    /// <summary>
    /// Repair log, to be sent as text: app + the SELTABEX unit, phone, screen, language, remote mode
    /// and the app's own log.
    /// </summary>
    private string BuildAppLog()
    {
        // If the handler or the service is not available, state is null and remote mode is
        // reported as "nej".
        var state = Handler?.MauiContext?.Services.GetService<RemoteConnectionState>();
        var linjer = new[]
        {
            "SELTABEX fejlsøgning",
            $"Tid: {DateTime.Now:yyyy-MM-dd HH:mm:ss} (UTC {DateTime.UtcNow:HH:mm:ss})",
            $"App: {_vm.AppVersionNumber} {_vm.AppVersionBuild}",
            $"SELTABEX-enhed: {_vm.InstalledVersion}",
            $"Telefon: {DeviceInfo.Current.Manufacturer} {DeviceInfo.Current.Model} · {DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString} · {DeviceInfo.Current.Idiom}",
            $"Skærm: {DeviceDisplay.Current.MainDisplayInfo.Width:0}×{DeviceDisplay.Current.MainDisplayInfo.Height:0} px, tæthed {DeviceDisplay.Current.MainDisplayInfo.Density:0.##}",
            $"Sprog: {Strings.Language} · tema: {Application.Current?.RequestedTheme}",
            $"Fjern-tilstand: {(state?.IsRemote == true ? "ja" : "nej")} · adresse: {DebugLog.Url(_api.BaseUrl)}",
            new string('-', 40)
        };
        // The fixed header lines come first, followed by the log snapshot, all joined with
        // newlines.
        return string.Join("\n", linjer.Concat(DebugLog.Snapshot()));
    }

    private void ShowMapDataStatus(string text)
    {
        MapDataStatusRow.Title = text;
        // Empty text hides the status row, so clearing and hiding happen in one call.
        MapDataStatusRow.IsVisible = text.Length > 0;
    }

    /// <summary>
    /// Checks SELTABEX's map data (NavData). Exactly how many megabytes comes only when the
    /// person goes THROUGH with it - the check just says whether there is anything, so
    /// that nobody is shown a fake number.
    /// </summary>
    private async void OnCheckMapDataClicked(object? sender, EventArgs e)
    {
        _mapDataBusy = true;
        MapDataCheckButton.IsEnabled = false;
        MapDataCheckButton.Title = Strings.Get("MapDataUpdate_Checking");
        ShowMapDataStatus("");
        try
        {
            var status = await _api.CheckMapDataUpdateAsync();
            if (status is null)
            {
                ShowMapDataStatus(IngenForbindelseMedGrund());
                return;
            }
            // A busy status is handed to the listener as it is, so no second download is started.
            if (status.IsBusy)
            {
                // Someone else is already downloading - follow along instead of starting another one.
                MapDataUpdateRequested?.Invoke(this, status);
                return;
            }
            if (!status.HasUpdate)
            {
                ShowMapDataStatus(Strings.Get("MapDataUpdate_UpToDate"));
                return;
            }
            if (!status.OnWifi)
            {
                // The unit does not do this unassisted - saying so plainly instead of trying.
                ShowMapDataStatus(Strings.Get("MapDataUpdate_WifiRequired"));
                return;
            }

            // This divides by 1024 * 1024 = 1,048,576 bytes per megabyte; for example, 3,145,728
            // bytes gives 3.
            var megabyte = status.TotalBytes / (1024 * 1024);
            if (!await DisplayConfirmAsync(
                    Strings.Get("MapDataUpdate_Title"),
                    Strings.Format("MapDataUpdate_Confirm", megabyte),
                    Strings.Get("MapDataUpdate_Start"), Strings.Get("Common_Cancel")))
                return;

            var start = await _api.StartMapDataUpdateAsync();
            if (start is null)
            {
                ShowMapDataStatus(IngenForbindelseMedGrund());
                return;
            }
            // The phase is compared as the exact string "Failed". A null Message falls back to the
            // no-connection text.
            if (start.Phase == "Failed")
            {
                // No Wi-Fi access point - not a "no connection", which would be false.
                ShowMapDataStatus(start.Message ?? Strings.Get("MapDataUpdate_NoConnection"));
                return;
            }
            MapDataUpdateRequested?.Invoke(this, start);
        }
        finally
        {
            // This runs on every early return and on exceptions. The button is enabled again only
            // when the device has internet, not restored to its earlier state.
            _mapDataBusy = false;
            MapDataCheckButton.Title = Strings.Get("MapDataUpdate_CheckButtonShort");
            MapDataCheckButton.IsEnabled = _vm.DeviceInternetAvailable;
        }
    }

    private async void OnUpdateToLatestClicked(object? sender, EventArgs e)
    {
        if (UpdateFlow is null) return;
        // Without a known latest version, no device update is started.
        if (string.IsNullOrWhiteSpace(_vm.LatestAvailableVersion)) return;
        await UpdateFlow.RunDeviceUpdateAsync(_vm.InstalledVersion, _vm.LatestAvailableVersion, _vm.IsRemote,
            _vm.PollRemoteUpdateAsync);
    }

    /// <summary>
    /// The section is the tap recognizer's CommandParameter. It is null when the item has no
    /// recognizer or the parameter is not a VisualElement.
    /// </summary>
    private static VisualElement? SectionOf(Border item) =>
        item.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault()?.CommandParameter as VisualElement;

    /// <summary>
    /// The title is the text of the first Label in the item, or empty if the item has none.
    /// </summary>
    private static string TitleOf(Border item) =>
        item.GetVisualTreeDescendants().OfType<Label>().FirstOrDefault()?.Text ?? "";

    private void OnSidebarSectionTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Border item && SectionOf(item) is { } section)
            ShowSection(section, TitleOf(item));
    }

    /// <summary>
    /// Only Borders with a tap recognizer count as items, so spacers and gaps without a tap are
    /// skipped.
    /// </summary>
    private IEnumerable<Border> SidebarItems() =>
        SettingsSidebar.GetVisualTreeDescendants()
            .OfType<Border>().Where(b => b.GestureRecognizers.OfType<TapGestureRecognizer>().Any());

    private void RememberSectionVisibility()
    {
        // The snapshot is taken only once, on the first call, so it records each section's
        // visibility as designed. Taken later, it would record the hiding that ShowSection itself
        // did. If two items point at the same section, the first one's value is kept.
        if (_sectionVisibility.Count > 0) return;
        foreach (var item in SidebarItems())
            if (SectionOf(item) is { } s && !_sectionVisibility.ContainsKey(s))
                _sectionVisibility[s] = s.IsVisible;
    }

    // On the phone the shell shows one area at a time - the sidebar becomes the menu (see
    // BuildPhoneMenu). The two shapes share the content below, and cannot use the same
    // widgets at the same time: widgets have only one parent.
    private void ShowSection(VisualElement section, string titel)
    {
        RememberSectionVisibility();
        _openSection = section;
        _openSectionTitle = titel;
        _openSub = null;
        foreach (var (kosten, sek) in _sectionVisibility)
            kosten.IsVisible = ReferenceEquals(kosten, section) && sek;
        foreach (var deltat in SubSections())
            deltat.IsVisible = false;             // back up one level - the list, not a detail screen
        PhoneMenu.IsVisible = false;
        ContentScroll.IsVisible = true;
        ContentScroll.ScrollToAsync(0, 0, false); // each area starts at the top, instead of where the last one left off

        // Any value other than true gets the sidebar layout.
        if (_phoneMode == true)
        {
            HeaderTitle.Text = titel;             // the area name IS the header, no sidebar to point at
            SectionHeading.IsVisible = false;
            return;
        }
        HeaderTitle.Text = Strings.Get("Settings2_Settings");
        SectionHeading.Text = titel;
        SectionHeading.IsVisible = true;
        if (SidebarItems().FirstOrDefault(i => ReferenceEquals(SectionOf(i), section)) is { } mark)
            MarkSidebarSelected(mark);
    }

    /// <summary>
    /// The sub-sections: the content's children marked with ClassId "sub".
    /// </summary>
    private IEnumerable<VisualElement> SubSections() =>
        ContentStack.Children.OfType<VisualElement>().Where(v => v.ClassId == "sub");

    private void OnAlarmRowTapped(object? sender, EventArgs e)
    {
        if (sender is SettingsRow row && row.CommandParameter is VisualElement deltat)
            ShowSubSection(deltat, row.Title);
    }

    private void ShowSubSection(VisualElement under, string titel)
    {
        // Every top-level section is hidden, including the open one. _openSection is left
        // unchanged.
        foreach (var element in _sectionVisibility.Keys) element.IsVisible = false;
        foreach (var deltat in SubSections())
            deltat.IsVisible = ReferenceEquals(deltat, under);
        _openSub = under;
        ContentScroll.ScrollToAsync(0, 0, false);
        if (_phoneMode == true)
        {
            HeaderTitle.Text = titel;             // the underpage's own name, like a list item pushing a new screen
            return;
        }
        SectionHeading.Text = titel;
    }

    private void ShowPhoneMenu()
    {
        // On the phone the list is the sidebar, out of the way of the form (see BuildPhoneMenu).
        _openSection = null;
        _openSub = null;
        BuildPhoneMenu();
        PhoneMenu.IsVisible = true;
        ContentScroll.IsVisible = false;
        HeaderTitle.Text = Strings.Get("Settings2_Settings");
    }

    private void SetPhoneMode(bool on)
    {
        // The adaptive shell reports on SIZE, not on form factor - a window being resized
        // re-runs this while this page is on screen, and rebuilding it then would close
        // whatever form the person was part way through.
        if (_phoneMode == on) return;
        _phoneMode = on;
        if (on)
        {
            ShowPhoneMenu();
            return;
        }
        // Back where the sidebar is: the section the person was in, otherwise the first one -
        // NOT showing a section would leave the whole surface blank.
        var section = _openSection ?? SidebarItems().Select(SectionOf).FirstOrDefault(s => s is not null);
        var item = SidebarItems().FirstOrDefault(i => ReferenceEquals(SectionOf(i), section));
        // If no sidebar item points at the section, the title is empty.
        if (section is not null) ShowSection(section, item is not null ? TitleOf(item) : "");
    }

    private void MarkSidebarSelected(Border item)
    {
        // The shared gray tint was one of the app's grays, and in dark mode that turned the
        // sidebar's background into a light lozenge. Made an SELTABEX role instead, light and dark.
        foreach (var option in SidebarItems())
        {
            if (ReferenceEquals(option, item))
                option.SetAppThemeColor(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty,
                    Color.FromArgb("#DCE6F5"), Color.FromArgb("#1A2648"));
            else
                option.BackgroundColor = Colors.Transparent;
        }
    }

    // The phone's menu is the SAME menu as the sidebar's - same rows, same groups - and not
    // handbuilt. Two copies had grown apart, and "Wi-Fi" reading "Netværk" on one of them
    // would have made the very same control hard to find. A section's own icon rides along
    // with it, so nothing here has to be told about section by section.
    private void BuildPhoneMenu()
    {
        // The menu is built only once. Later calls reuse the existing rows, so sidebar changes
        // made after the first build do not reach the phone menu.
        if (PhoneMenuList.Children.Count > 0) return;
        SettingsGroup? gruppe = null;
        foreach (var item in SidebarItems())
        {
            if (SectionOf(item) is not { } section) continue;
            // A gap starts a new group - the sidebar's gaps already say where one ends.
            if (gruppe is null || item.ClassId == "break")
            {
                gruppe = new SettingsGroup();
                PhoneMenuList.Children.Add(gruppe);
            }
            // The colour comes from the first Border below the item, with the item itself filtered
            // out because the descendant list can include it. If there is no such Border, the
            // colour is null.
            var label = item.GetVisualTreeDescendants().OfType<Border>()
                .FirstOrDefault(b => !ReferenceEquals(b, item));
            // The icon is the Data of the first Path inside the item, or null if there is none.
            var sti = item.GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.Shapes.Path>().FirstOrDefault()?.Data;
            gruppe.Rows.Add(BuildPhoneMenuRow(sti, label?.BackgroundColor, TitleOf(item), section));
        }
    }
}
