/*
 * Builds the main page's side menu, turns a chosen menu target into a tab switch, modal page,
 * browser launch or other action, and keeps the light/dark theme in step with a day/night clock
 * and the night-mode setting. MenuRootItems returns the top-level rows. Submenu rows are built
 * inside lambdas handed to SideMenuItem, so flags such as _chartPacksVisible and
 * _weatherTabVisible are read when those lambdas run, not when the root list is built.
 * NavigateAsync dispatches on NavMenuTarget. StartThemeSchedule must run before CheckThemeSchedule
 * can compare slots, and ApplyTheme is where every theme path here writes UserAppTheme, with night
 * mode overriding any requested theme.
 */
using CommunityToolkit.Mvvm.Messaging;
using Seltabex.Display.ViewModels;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Pages;
using Seltabex.Display.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Networking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;

using System.Text.Json.Nodes;

namespace Seltabex.Display.Views;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Rows appear in the order they are added: the optional wake row first, the optional
    /// screen-off row last, and the four always-present rows (distress, map settings, functions,
    /// settings) plus website in between.
    /// </summary>
    private IReadOnlyList<SideMenuItem> MenuRootItems()
    {
        var items = new List<SideMenuItem>();

        // Wake the boat's screens — only where it can be done from here.
        if (CanWakeScreensFromHere)
        {
            items.Add(Row(NavMenuIcons.SlukSkaerm, Strings.Get("Nav_WakeScreens"), NavMenuTarget.WakeScreens));
        }

        // Distress call.
        items.Add(Row(NavMenuIcons.Noedsignal, Strings.Get("Nav_Distress"), NavMenuTarget.Safety));

        // Map settings — the map's own items, plus the chart packs row when offered.
        items.Add(new SideMenuItem(Strings.Get("Nav_MapSettings"), null, null, () =>
        {
            // Each map settings item passes through ForMapTab, and ToList makes a mutable copy so
            // the chart packs row can be appended.
            var rows = OnMapTab(_mapPage.MapSettingsItems()).ToList();
            if (_chartPacksVisible)
            {
                rows.Add(Row(NavMenuIcons.Kortpakker, Strings.Get("Nav_PurchasedChartPacks"), NavMenuTarget.ChartPacks));
            }
            return rows;
        },
        Figure: NavMenuIcons.Kort));

        // Functions — submenu.
        items.Add(new SideMenuItem(Strings.Get("Nav_Functions"), null, null, () =>
        {
            var fns = new List<SideMenuItem>
            {
                Row(NavMenuIcons.Batteri,     Strings.Get("Nav_BatteryStats"), NavMenuTarget.BatteryStats),
                Row(NavMenuIcons.Logbog,      Strings.Get("Nav_Logbook"),      NavMenuTarget.Routes),
                Row(NavMenuIcons.DelTur,      Strings.Get("Nav_SharePosition"), NavMenuTarget.ShareTrip),
            };
            // The weather row only exists while the weather tab is offered.
            if (_weatherTabVisible)
            {
                // The visibleWhen predicate returns true only while _weatherTabReady is false, so
                // this row is shown just until the weather tab becomes ready.
                fns.Add(Row(NavMenuIcons.Vejr, Strings.Get("Nav_Weather"), NavMenuTarget.Weather,
                    visibleWhen: () => !_weatherTabReady));
            }
            // Always offered.
            fns.Add(Row(NavMenuIcons.Skibe,    Strings.Get("AisList_Title"), NavMenuTarget.AisVessels));
            fns.Add(Row(NavMenuIcons.Alarm, Strings.Get("Nav_AlarmHistory"), NavMenuTarget.AlarmHistory));
            return fns;
        },
        Figure: NavMenuIcons.Funktioner));

        // Settings — submenu.
        items.Add(new SideMenuItem(Strings.Get("Nav_Settings"), null, null, () =>
        {
            var settings = new List<SideMenuItem>();
            // The chart packs row is offered both here and in Map settings.
            if (_chartPacksVisible)
            {
                settings.Add(Row(NavMenuIcons.Kortpakker, Strings.Get("Nav_PurchasedChartPacks"), NavMenuTarget.ChartPacks));
            }
            settings.Add(new SideMenuItem(Strings.Get("Nav_Communication"), null, null, () =>
            {
                return new[]
                {
                    Row(NavMenuIcons.Nmea2000Enheder, Strings.Get("Nav_Nmea2000Devices"), NavMenuTarget.BusDevices),
                    Row(NavMenuIcons.Bluetooth,       Strings.Get("Nav_BluetoothStatus"), NavMenuTarget.BluetoothStatus),
                };
            },
            Figure: NavMenuIcons.Kommunikation));
            settings.Add(Row(NavMenuIcons.SeltabexIndstillinger, Strings.Get("Nav_SeltabexSettings"), NavMenuTarget.Settings));
            settings.Add(Row(NavMenuIcons.LogUd, Strings.Get("Nav_LogOut"), NavMenuTarget.LogOut));
            // The Quit row is added only when running on Windows (WinUI).
            if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI)
            {
                settings.Add(Row(NavMenuIcons.Afslut, Strings.Get("Nav_Quit"), NavMenuTarget.Quit));
            }
            return settings;
        },
        Figure: NavMenuIcons.Indstillinger));

        // Website — opens in the system browser.
        items.Add(Row(NavMenuIcons.Websted, Strings.Get("Nav_Website"), NavMenuTarget.Website));

        // Screen off — only where the device supports it.
        if (ScreenPower.IsSupported)
        {
            // The screen-off row is passed destructive: true, unlike every other row here.
            items.Add(Row(NavMenuIcons.SlukSkaerm, Strings.Get("Nav_ScreenOff"), NavMenuTarget.ScreenOff, destructive: true));
        }

        return items;
    }

    /// <summary>
    /// Maps the map's settings items to the rows shown in the Map settings submenu.
    /// </summary>
    private IReadOnlyList<SideMenuItem> OnMapTab(IReadOnlyList<SideMenuItem> items)
    {
        // Order is kept, and an empty input gives an empty list.
        return items.Select(ForMapTab)
                    .ToList();
    }

    /// <summary>
    /// Checks whether there's a chart pack worth a menu row and shows that row.
    /// A failure leaves the row as it is.
    /// </summary>
    private async Task RefreshChartPacksVisibleAsync()
    {
        // A call made while a check is still awaiting returns at once instead of starting a second
        // check.
        if (_chartPacksChecking) return;
        _chartPacksChecking = true;
        try
        {
            // The pattern matches only a non-null bool, so a null result leaves _chartPacksVisible
            // unchanged, just as an exception does.
            if (await ChartPacksViewModel.IsAvailableAsync(_api) is bool show)
                _chartPacksVisible = show;
        }
        catch
        {
            // Offline — the row stays as it is.
        }
        finally
        {
            // Cleared in finally so a later call can check again, even after an exception.
            _chartPacksChecking = false;
        }
    }

    // A sidebar row that opens a page.
    private static bool OpensPage(NavMenuTarget target) => target is
        NavMenuTarget.Routes or NavMenuTarget.Settings or NavMenuTarget.Safety
        or NavMenuTarget.BatteryStats or NavMenuTarget.AisVessels or NavMenuTarget.ChartPacks
        or NavMenuTarget.ShareTrip or NavMenuTarget.BusDevices or NavMenuTarget.AlarmHistory
        or NavMenuTarget.BluetoothStatus;

    // Resume the suspended menu when coming back, unless a page or the
    // settings overlay is still presented.
    private void ResumeMenuIfBack()
    {
        // Nothing to resume unless the menu was suspended.
        if (!AppMenu.IsSuspended)
        {
            return;
        }

        // Any modal page on the navigation stack, or a shown settings overlay, keeps the menu
        // suspended.
        if (Navigation.ModalStack.Count > 0 || _settingsOverlay.IsShown)
        {
            return;
        }

        // The resume is started without being awaited, so this method returns before it finishes.
        AppMenu.ResumeAsync();
    }

    /// <summary>
    /// Tab targets switch tabs with the second argument true. Page targets push a modal page and
    /// complete when the push does. A target with no case here does nothing.
    /// </summary>
    private async Task NavigateAsync(NavMenuTarget target)
    {
        switch (target)
        {
            case NavMenuTarget.Instruments:
                SwitchTab(MainTab.Boat, true);
                break;
            case NavMenuTarget.Lights:
                SwitchTab(MainTab.Lights, true);
                break;
            case NavMenuTarget.Weather:
                SwitchTab(MainTab.Weather, true);
                break;
            case NavMenuTarget.Marina:
                SwitchTab(MainTab.Marina, true);
                break;
            case NavMenuTarget.Map:
                SwitchTab(MainTab.Map, true);
                break;
            case NavMenuTarget.Settings:
                // Settings goes through the same handler as the settings request event, with this
                // page as sender.
                OnSettingsRequested(this, EventArgs.Empty);
                break;
            case NavMenuTarget.Routes:
                await OpenRoutesAsync();
                break;
            case NavMenuTarget.Safety:
                await OpenSafetyAsync();
                break;
            case NavMenuTarget.BatteryStats:
                await OpenBatteryStatsAsync();
                break;
            case NavMenuTarget.ChartPacks:
                await OpenChartPacksAsync();
                break;
            case NavMenuTarget.AisVessels:
                await OpenAisVesselsAsync();
                break;
            case NavMenuTarget.Website:
                await OpenWebsiteAsync();
                break;
            case NavMenuTarget.ScreenOff:
                await TurnScreenOffAsync();
                break;
            case NavMenuTarget.WakeScreens:
                await WakeScreensOnBoardAsync();
                break;
            case NavMenuTarget.Media:
                SwitchTab(MainTab.Media, true);
                break;
            case NavMenuTarget.ShareTrip:
                await ShareTripPage.ShowAsync(
                    Navigation,
                    _api,
                    _store.BoatName,
                    _services.GetRequiredService<TranslationService>().CurrentLanguage);
                break;
            case NavMenuTarget.BusDevices:
                await BusDevicesPage.ShowAsync(Navigation, _api);
                break;
            case NavMenuTarget.BluetoothStatus:
                // Pick a box over Bluetooth, set it up, then offer the next step.
                _bleBusy = true;
                DiscoveredSeltabex? picked;
                try
                {
                    picked = await BluetoothStatusPage.ShowAsync(Navigation);
                }
                finally
                {
                    _bleBusy = false;
                }
                // A null result (no box picked) skips setup and the follow-up offer. Otherwise the
                // setup result is passed to OfferNewBoxAsync.
                if (picked is not null)
                {
                    var setupResult = await RunBleSetupAsync(picked);
                    await OfferNewBoxAsync(setupResult);
                }
                break;
            case NavMenuTarget.AlarmHistory:
                await AlarmsPage.ShowAsync(Navigation, _api, _remoteState.IsRemote);
                break;
            case NavMenuTarget.LogOut:
                await LogOutAsync();
                break;
            case NavMenuTarget.Quit:
                // If there is no current application, nothing happens.
                Application.Current?.Quit();
                break;
        }
    }

    private async Task OpenWebsiteAsync()
    {
        // The current UI language is sent with the link request.
        var lang = _services.GetRequiredService<TranslationService>().CurrentLanguage;

        // The bounded wait falls back to the plain site when no link
        // arrives in time.
        RenewalLink? link = null;
        // After 8 seconds the token cancels. The resulting OperationCanceledException leaves link
        // null, while any other exception from GetPortalLinkAsync propagates.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
        {
            try { link = await _api.GetPortalLinkAsync(lang, ct: cts.Token); }
            catch (OperationCanceledException) { /* too slow — the plain site it is */ }
        }

        // The fetched link is used only when Success is true and Url is non-null and non-empty.
        // For example, a null link, Success false, or an empty Url all fall back to PortalBaseUrl.
        var url = link is { Success: true, Url.Length: > 0 } ? link.Url : PortalBaseUrl;

        try
        {
            // Opens in the external system browser. Any failure is shown as an alert rather than
            // thrown to the caller.
            await Browser.OpenAsync(url, BrowserLaunchMode.External);
        }
        catch (Exception)
        {
            await DisplayAlert(Strings.Get("Nav_Website"), Strings.Get("Website_CouldNotOpen"), Strings.Get("Common_Ok"));
        }
    }

    /// <summary>
    /// The page is resolved from the service provider and wrapped in a NavigationPage with its bar
    /// hidden, then pushed modally. The battery, AIS, routes and safety openers below follow the
    /// same steps.
    /// </summary>
    private async Task OpenChartPacksAsync()
    {
        var page = _services.GetRequiredService<ChartPacksPage>();
        var nav = new NavigationPage(page);
        // The bar is hidden on the inner page, not on the wrapper.
        NavigationPage.SetHasNavigationBar(page, false);
        await Navigation.PushModalAsync(nav);
    }

    private async Task OpenBatteryStatsAsync()
    {
        var page = _services.GetRequiredService<BatteryStatsPage>();
        var nav = new NavigationPage(page);
        NavigationPage.SetHasNavigationBar(page, false);
        await Navigation.PushModalAsync(nav);
    }

    private async Task OpenAisVesselsAsync()
    {
        var page = _services.GetRequiredService<AisVesselsPage>();
        var nav = new NavigationPage(page);
        NavigationPage.SetHasNavigationBar(page, false);
        await Navigation.PushModalAsync(nav);
    }

    private async Task OpenRoutesAsync()
    {
        var page = _services.GetRequiredService<RoutesPage>();
        var nav = new NavigationPage(page);
        NavigationPage.SetHasNavigationBar(page, false);
        await Navigation.PushModalAsync(nav);
    }

    private async Task OpenSafetyAsync()
    {
        var page = _services.GetRequiredService<SafetyPage>();
        var nav = new NavigationPage(page);
        NavigationPage.SetHasNavigationBar(page, false);
        await Navigation.PushModalAsync(nav);
    }

    /// <summary>
    /// Only the hour counts, so 07:59 has Hour 7 and is Night while 08:00 is Day. DateTime.Now
    /// makes this local time.
    /// </summary>
    private static ThemeSlot ComputeThemeSlot(DateTime now)
    {
        // Day: 08:00 up to 19:59. Night: 20:00 up to 07:59.
        return now.Hour is >= 8 and < 20 ? ThemeSlot.Day : ThemeSlot.Night;
    }

    private void StartThemeSchedule()
    {
        // The starting slot is stored so CheckThemeSchedule can tell when the boundary is crossed.
        _themeSlot = ComputeThemeSlot(DateTime.Now);
        ApplyTheme(_themeSlot == ThemeSlot.Night ? AppTheme.Dark : AppTheme.Light);

        // Checks once a minute, repeating because of AutoReset. A boundary crossing is therefore
        // applied up to about a minute late.
        _themeScheduleTimer = new System.Timers.Timer(60_000)
        {
            AutoReset = true,
        };
        _themeScheduleTimer.Elapsed += (_, _) =>
        {
            // Elapsed is raised off the UI thread, so the check is posted to the main thread,
            // where ApplyTheme touches Application and the top bar.
            MainThread.BeginInvokeOnMainThread(CheckThemeSchedule);
        };
        _themeScheduleTimer.Start();
    }

    private void CheckThemeSchedule()
    {
        var now = DateTime.Now;
        var slot = ComputeThemeSlot(now);
        // Within the same slot nothing is written. A theme applied by other code stays in place
        // until the next 08:00 or 20:00 crossing.
        if (slot == _themeSlot)
        {
            return;
        }

        _themeSlot = slot;
        ApplyTheme(_themeSlot == ThemeSlot.Night ? AppTheme.Dark : AppTheme.Light);
    }

    /// <summary>Sets the display state (night mode ON/OFF) and shows or hides the tint overlay.</summary>
    private void ApplyNightMode()
    {
        // The parameterless form always resets the theme to the current slot when night mode is
        // off.
        ApplyNightMode(resetTheme: true);
    }

    private void ApplyNightMode(bool resetTheme)
    {
        bool night = _settings.GetNightMode();
        NightMode.Set(night);
        // The tint is shown only when night mode is on and NightMode.UsesOverlay is true.
        NightTint.IsVisible = night && NightMode.UsesOverlay;
        if (night)
        {
            // Night mode forces the dark theme.
            ApplyTheme(AppTheme.Dark);
        }
        else if (resetTheme)
        {
            // Back to the theme of the current day/night slot.
            var slot = ComputeThemeSlot(DateTime.Now);
            ApplyTheme(slot == ThemeSlot.Night ? AppTheme.Dark : AppTheme.Light);
        }
        else
        {
            // With night mode off and no reset, the current theme is kept, and only the top bar
            // icon is refreshed to match it.
            AppTopBar.UpdateThemeIcon(Application.Current!.RequestedTheme);
        }
    }

    /// <summary>Applies OS theme only — does not change night-mode display state.</summary>
    private void ApplyTheme(AppTheme theme)
    {
        // If night mode is ON, the display is forced to dark theme.
        if (_settings.GetNightMode())
        {
            // Night mode overrides any requested theme, including Light from the day slot.
            theme = AppTheme.Dark;
        }

        // Skip the rewrite when the display is already on the requested theme.
        if (Application.Current!.RequestedTheme != theme)
        {
            // UserAppTheme is written only when RequestedTheme differs from the target.
            Application.Current.UserAppTheme = theme;
        }

        // The icon is refreshed on every call, even when no theme was written.
        AppTopBar.UpdateThemeIcon(Application.Current.RequestedTheme);
    }
}
