/*
 * Finds radar modules over Bluetooth, shows each one as a tappable card and pairs or takes over
 * the chosen module. It then reports the pairing to the server through IApiClient. ShowAsync
 * pushes the page and waits on _done, which CloseAsync completes with whether any pairing was
 * reported. Scans start when the page loads and from the search button, and card taps run pairing;
 * all of these go through SafeAsync, so only one runs at a time. _scan holds the current scan's
 * cancellation. It is cancelled before a new scan, before pairing and on close.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Views;

/// <summary>
/// Finder radarmoduler over Bluetooth og parrer (eller overtager) dem. Vises som modal side.
/// </summary>
public sealed class RadarModuleAddPage : ContentPage
{
    private readonly IApiClient _api;
    /// <summary>
    /// Handles both the scan and the pairing exchange over Bluetooth.
    /// </summary>
    private readonly RadarModuleBleClient _ble = new();
    private readonly TaskCompletionSource<bool> _done = new();
    private readonly VerticalStackLayout _found = new() { Spacing = 10 };
    private readonly Label _status;
    private readonly Button _search;

    /// <summary>
    /// Cancellation for the most recent scan; it stays null until the first search starts.
    /// </summary>
    private CancellationTokenSource? _scan;
    /// <summary>
    /// Set by SafeAsync while an action runs; calls that arrive meanwhile are dropped, not queued.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only after the server confirms a pairing, and becomes the result of ShowAsync.
    /// </summary>
    private bool _pairedAny;

    /// <summary>Aabner siden og venter til den lukkes. <c>true</c> = mindst et modul blev parret.</summary>
    public static async Task<bool> ShowAsync(INavigation nav, IApiClient api)
    {
        var page = new RadarModuleAddPage(api);
        NavigationPage.SetHasNavigationBar(page, false);
        // Wrapped in a NavigationPage with its bar hidden. The page header built in the
        // constructor supplies the title and the close action.
        await nav.PushModalAsync(new NavigationPage(page), animated: false);
        return await page._done.Task;
    }

    private RadarModuleAddPage(IApiClient api)
    {
        _api = api;

        RadarUi.PageBackground(this);

        _status = RadarUi.Muted("RadarModules_Searching");
        _search = RadarUi.PrimaryButton("RadarModules_SearchAgain");
        _search.Clicked += async (_, _) => await SafeAsync(SearchAsync);

        var top = new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                PageHeader.Build(Strings.Get("RadarModules_AddTitle"), null, CloseAsync),
                new VerticalStackLayout
                {
                    Spacing = 4,
                    Padding = new Thickness(64, 0, 16, 8),
                    Children = { RadarUi.Muted("RadarModules_AddIntro") }
                }
            }
        };

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };
        grid.Add(top, 0, 0);
        grid.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 16, 16, 32),
                Spacing = 12,
                MaximumWidthRequest = 760,
                Children = { _status, _found, _search }
            }
        }, 0, 1);

        Content = grid;

        // Starts the first search as soon as the page is shown, so the user does not have to press
        // the button.
        Loaded += async (_, _) => await SafeAsync(SearchAsync);
    }

    /// <summary>Koerer en handling ad gangen og viser en eventuel fejl i statuslinjen.</summary>
    private async Task SafeAsync(Func<Task> action)
    {
        // A second tap, for example on a card while a scan is still running, returns here at once
        // and does nothing.
        if (_busy)
            return;
        _busy = true;
        // The button stays disabled for the whole action, so a new search cannot start during
        // pairing.
        _search.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception e)
        {
            DebugLog.Write("Radarmodul-BLE", $"Fejl ved parring af radarmodul: {e}");
            // Updating the status could itself throw. This catch keeps that exception inside
            // SafeAsync, whose callers are event handlers and a tap command.
            try
            {
                Say(Strings.Format("RadarModules_Failed", e.Message), RadarUi.ToneBad);
            }
            catch
            {
            }
        }
        finally
        {
            // Runs after both success and failure, so the page never stays locked.
            _busy = false;
            _search.IsEnabled = true;
        }
    }

    private void Say(string text, (string, string) tone)
    {
        _status.Text = text;
        RadarUi.Tone(_status, tone);
    }

    private async Task SearchAsync()
    {
        // Scanning is refused when the API talks to the cloud, and the status shows a message
        // instead.
        if (_api.TalksToCloud)
        {
            Say(Strings.Get("RadarModules_OnlyOnBoard"), RadarUi.ToneBad);
            return;
        }

        Say(Strings.Get("RadarModules_Searching"), RadarUi.ToneMuted);
        _found.Children.Clear();
        // Cancels any earlier scan before starting a new one with its own token.
        _scan?.Cancel();
        _scan = new CancellationTokenSource();

        // Scans for 8 seconds; the problem value says why nothing could be scanned.
        var (modules, problem) = await _ble.ScanAsync(TimeSpan.FromSeconds(8), _scan.Token);

        string noegle;
        switch (problem)
        {
            case BleScanProblem.None:
                if (modules.Count == 0)
                {
                    Say(Strings.Get("RadarModules_NoneFoundBle"), RadarUi.ToneMuted);
                    return;
                }
                Say(Strings.Get("RadarModules_TapToPair"), RadarUi.ToneMuted);
                foreach (var module in modules)
                    _found.Add(ModuleCard(module));
                return;
            case BleScanProblem.NoRadio:
                noegle = "BleSetup_NoRadio";
                break;
            case BleScanProblem.NoPermission:
                noegle = "BleSetup_NoPermission";
                break;
            case BleScanProblem.Off:
                noegle = "BleSetup_Off";
                break;
            // Any problem value not listed here shows the generic failure text.
            default:
                noegle = "BleSetup_Failed";
                break;
        }
        Say(Strings.Get(noegle), RadarUi.ToneBad);
    }

    private View ModuleCard(DiscoveredRadarModule m)
    {
        var kort = new VerticalStackLayout { Spacing = 4 };
        kort.Add(RadarUi.Title(m.Name));

        // Three states: not paired shows "new" in good tone; paired with the pairing window open
        // shows a warning; paired with the window closed shows muted text.
        var (tilstand, tone) = !m.Paired
            ? ("RadarModules_BleNew", RadarUi.ToneGood)
            : m.PairingWindowOpen
                ? ("RadarModules_BleWindow", RadarUi.ToneWarn)
                : ("RadarModules_BlePaired", RadarUi.ToneMuted);
        kort.Add(RadarUi.Text(Strings.Get(tilstand), tone, 13));
        kort.Add(RadarUi.Mono(Strings.Format("RadarModules_BleSignal", m.Rssi)));

        // A paired module with a closed window gets a restart hint instead of a link; any other
        // module gets a Pair link, or a Takeover link if it is already paired.
        if (m.Paired && !m.PairingWindowOpen)
            kort.Add(RadarUi.Text(Strings.Get("RadarModules_PowerCycle"), RadarUi.ToneWarn, 13));
        else
            kort.Add(RadarUi.Link(m.Paired ? "RadarModules_Takeover" : "RadarModules_Pair", RadarUi.ToneGold));

        var boks = RadarUi.Box(kort);
        // The tap goes through SafeAsync even for the restart-hint case, where PairAsync only
        // shows the restart dialog.
        boks.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await SafeAsync(() => PairAsync(m)))
        });
        return boks;
    }

    private async Task PairAsync(DiscoveredRadarModule m)
    {
        // Et parret modul med lukket parringsvindue skal genstartes foerst.
        if (m.Paired && !m.PairingWindowOpen)
        {
            await PowerCycleAsync();
            return;
        }

        var takeover = m.Paired;
        // Taking over an already paired module needs the user's confirmation; declining ends the
        // attempt.
        if (takeover && !await DisplayAlertAsync(
                Strings.Get("RadarModules_TakeoverTitle"),
                Strings.Format("RadarModules_TakeoverConfirm", m.Name, Strings.Get("RadarModules_AnotherSeltabex")),
                Strings.Get("RadarModules_Takeover"),
                Strings.Get("Common_Cancel")))
            return;

        // Stops any running scan before the module exchange begins.
        _scan?.Cancel();
        Say(Strings.Get("RadarModules_Step_package"), RadarUi.ToneMuted);

        var package = await GetPackageAsync();
        if (package is null)
        {
            // Shows the API's last error, or the "ticket" error when the API gives none.
            Say(RadarModulesPage.ErrorText(_api.LastError ?? "ticket"), RadarUi.ToneBad);
            return;
        }

        string? serial = null;
        var vinduetLukket = false;
        try
        {
            // The whole exchange is limited to 60 seconds; when the time runs out, the
            // OperationCanceledException handler below shows the timeout text.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // Progress steps may be reported off the UI thread. Each one is posted to the main
            // thread and shown with the key "RadarModules_Step_" plus the step name.
            serial = await _ble.PairAsync(m, package, takeover,
                step => MainThread.BeginInvokeOnMainThread(
                    () => Say(Strings.Get("RadarModules_Step_" + step), RadarUi.ToneMuted)),
                cts.Token);
        }
        catch (RadarModulePairingException e) when (e.Code == "paired_elsewhere" && !takeover)
        {
            Say(Strings.Get("RadarModules_State_paired_elsewhere"), RadarUi.ToneWarn);
            return;
        }
        catch (RadarModulePairingException e) when (e.Code == "pairing_window_closed")
        {
            // Only sets a flag; the dialog is shown after the catch block has ended.
            vinduetLukket = true;
        }
        catch (RadarModulePairingException e)
        {
            Say(RadarModulesPage.ErrorText(e.Code), RadarUi.ToneBad);
            return;
        }
        catch (OperationCanceledException)
        {
            Say(RadarModulesPage.ErrorText("timeout"), RadarUi.ToneBad);
            return;
        }

        if (vinduetLukket)
        {
            Say(Strings.Get("RadarModules_PowerCycle"), RadarUi.ToneWarn);
            await PowerCycleAsync();
            return;
        }

        Say(Strings.Get("RadarModules_Step_done"), RadarUi.ToneMuted);

        // Parringen meldes til serveren; op til 3 forsoeg med 2 s mellemrum.
        var reported = false;
        // Up to 3 attempts; a 2-second wait follows every failed attempt, including the third, so
        // a full failure waits about 6 seconds in total.
        for (var forsoeg = 0; forsoeg < 3 && !reported; forsoeg++)
        {
            reported = await _api.CompleteRadarAppPairingAsync(package.Ticket, serial, default);
            if (!reported)
                await Task.Delay(TimeSpan.FromSeconds(2));
        }

        // The module is already paired over Bluetooth here, but an unreported pairing leaves
        // _pairedAny unset.
        if (!reported)
        {
            Say(Strings.Format("RadarModules_PairedNotReported", RadarModulesPage.ErrorText(_api.LastError)), RadarUi.ToneBad);
            return;
        }

        _pairedAny = true;
        Say(Strings.Format("RadarModules_Paired", m.Name), RadarUi.ToneGood);
        // Removes the cards after success, so the user must search again to see modules.
        _found.Children.Clear();
    }

    /// <summary>Henter en parringspakke; op til 10 forsoeg indtil billetten er brugbar.</summary>
    private async Task<RadarAppPairingPackage?> GetPackageAsync()
    {
        // Asks the API for a new package each time. A null answer stops at once; a package whose
        // ticket is empty or contains '/', or whose key is empty, is dropped and requested again.
        // For example, the ticket "ab/cd" leads to another request, and after 10 unusable packages
        // the result is null.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            var package = await _api.CreateRadarAppPairingAsync(default);
            if (package is null)
                return null;
            if (package.Ticket.Length > 0 && !package.Ticket.Contains('/') && package.Key.Length > 0)
                return package;
        }
        return null;
    }

    /// <summary>
    /// Finishes when the user closes the single-button dialog.
    /// </summary>
    private Task PowerCycleAsync() =>
        DisplayAlertAsync(
            Strings.Get("RadarModules_PowerCycle"),
            Strings.Get("RadarModules_PowerCycleWhy"),
            Strings.Get("Common_Ok"));

    protected override bool OnBackButtonPressed()
    {
        // Closes through CloseAsync so that _done completes and ShowAsync returns.
        _ = CloseAsync();
        return true;
    }

    private async Task CloseAsync()
    {
        _scan?.Cancel();
        await Navigation.PopModalAsync(animated: false);
        // Set after the pop, so the caller resumes only once the page has left the stack.
        // TrySetResult lets repeated closes pass without error.
        _done.TrySetResult(_pairedAny);
    }
}
