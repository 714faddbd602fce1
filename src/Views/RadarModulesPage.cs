/*
 * Shows the radar modules known to the board's API as cards: paired modules with their state and
 * radars, offline modules that can be forgotten, and modules seen over BLE that can be paired or
 * taken over. The constructor builds a fixed layout around three stack containers, and
 * RefreshAsync clears and refills them on every call. Appearing runs one refresh and then starts a
 * five-second dispatcher timer, which Disappearing and CloseAsync stop. User actions, timer ticks
 * and the first load all go through SafeAsync, which logs exceptions and shows them in the status
 * label. The shared _busy flag keeps refreshes from overlapping.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace Seltabex.Display.Views;

/// <summary>
/// Radarmodul-siden: parrede moduler med status, glemte moduler, moduler i nærheden via BLE
/// (parring/overtagelse) og "Tilføj modul". Snakker kun med OS-brættets radar-api, ikke i skyen,
/// og opdateres hvert femte sekund mens siden vises; fejl vises som en besked på siden.
/// </summary>
public sealed class RadarModulesPage : ContentPage
{
    /// <summary>Åbner radarmodul-siden modalt.</summary>
    public static Task ShowAsync(INavigation nav, IApiClient api)
    {
        // Wrapping the page in a NavigationPage gives it a navigation stack inside the modal,
        // which the module cards use to push the detail page. The bar is hidden because PageHeader
        // draws the header.
        var page = new RadarModulesPage(api);
        NavigationPage.SetHasNavigationBar(page, false);
        return nav.PushModalAsync(new NavigationPage(page), animated: false);
    }

    private readonly IApiClient _api;
    /// <summary>
    /// These three containers are the only parts RefreshAsync rebuilds. Everything else in the
    /// layout is created once in the constructor.
    /// </summary>
    private readonly VerticalStackLayout _modules = new() { Spacing = 10 };
    private readonly VerticalStackLayout _offline = new() { Spacing = 10 };
    private readonly VerticalStackLayout _nearby = new() { Spacing = 10 };
    /// <summary>
    /// The two headings are hidden while their lists are empty. _status shows loading, error,
    /// pairing and success messages.
    /// </summary>
    private readonly Label _offlineHeading, _nearbyHeading, _status;
    /// <summary>
    /// Created lazily on the first Appearing and reused on every later appearance.
    /// </summary>
    private IDispatcherTimer? _timer;
    /// <summary>
    /// Set for the whole of a refresh so that a tick or action arriving meanwhile does not start a
    /// second one.
    /// </summary>
    private bool _busy;

    private RadarModulesPage(IApiClient api)
    {
        _api = api;
        RadarUi.PageBackground(this);
        _status = RadarUi.Muted("RadarModules_Loading");
        _offlineHeading = RadarUi.Heading("RadarModules_OfflineHeading");
        _nearbyHeading = RadarUi.Heading("RadarModules_NearbyHeading");

        var add = RadarUi.PrimaryButton("RadarModules_Add");
        // A true result from the add page triggers an immediate refresh instead of waiting for the
        // next tick.
        add.Clicked += async (_, _) => await SafeAsync(async () =>
        {
            if (await RadarModuleAddPage.ShowAsync(Navigation, _api))
                await RefreshAsync();
        });

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        // Row 0 is auto-sized and holds the header, intro and status, so the status stays visible
        // while row 1 scrolls.
        grid.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                PageHeader.Build(Strings.Get("RadarModules_Title"), null,
                    () => SafeAsync(CloseAsync)),
                new VerticalStackLayout
                {
                    Spacing = 4,
                    Padding = new Thickness(64, 0, 16, 8),
                    Children =
                    {
                        RadarUi.Muted("RadarModules_Intro"),
                        _status,
                    },
                },
            },
        }, 0, 0);
        grid.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 16, 16, 32),
                Spacing = 12,
                MaximumWidthRequest = 760,
                Children =
                {
                    RadarUi.Heading("RadarModules_Title"),
                    _modules,
                    _offlineHeading,
                    _offline,
                    _nearbyHeading,
                    _nearby,
                    add,
                },
            },
        }, 0, 1);
        Content = grid;

        // The first refresh is awaited before the timer starts, so the first tick comes five
        // seconds after the initial load ends.
        Appearing += async (_, _) =>
        {
            await SafeAsync(RefreshAsync);
            // Opdater løbende, så parringsvinduer og moduler i nærheden følger med.
            if (_timer is null)
            {
                _timer = Dispatcher.CreateTimer();
                _timer.Interval = TimeSpan.FromSeconds(5);
                _timer.Tick += async (_, _) => await SafeAsync(RefreshAsync);
                _timer.Start();
            }
            else
                _timer.Start();
        };
        // Polling pauses whenever the page is not shown, and Appearing restarts the same timer.
        Disappearing += (_, _) => _timer?.Stop();
    }

    /// <summary>
    /// Exceptions are caught here because the callers are event handlers and tap commands. The
    /// inner catch keeps a failing label update from escaping as well.
    /// </summary>
    private async Task SafeAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex)
        {
            DebugLog.Write("Radarmoduler", $"Fejl på radarmodul-siden: {ex}");
            try
            {
                _status.Text = Strings.Format("RadarModules_Failed", ex.Message);
                RadarUi.Tone(_status, RadarUi.ToneBad);
            }
            catch { }
        }
    }

    private async Task RefreshAsync()
    {
        // A refresh requested while another is running returns at once and does nothing. This also
        // applies to the refresh after pairing or forgetting; the next tick catches up.
        if (_busy) return;
        _busy = true;
        try
        {
            // In cloud mode no API call is made and all lists are emptied. The status tone is not
            // reset here, so it keeps its last colour.
            if (_api.TalksToCloud)
            {
                _status.Text = Strings.Get("RadarModules_OnlyOnBoard");
                _modules.Children.Clear();
                _offline.Children.Clear();
                _nearby.Children.Clear();
                _offlineHeading.IsVisible = _nearbyHeading.IsVisible = false;
                return;
            }
            var list = await _api.GetRadarModulesAsync();
            // In this branch the cards from the previous successful refresh stay on screen. Only
            // the status changes.
            if (list is null)
            {
                // 404 betyder at OS-brættets api er ældre end onboarding-siden — ikke en radarfejl.
                _status.Text = string.IsNullOrEmpty(_api.LastError)
                    ? Strings.Get("RadarModules_NeedsUpdate")
                    : Strings.Format("RadarModules_Failed", _api.LastError);
                RadarUi.Tone(_status, RadarUi.ToneBad);
                return;
            }
            // If the device lookup fails, it becomes an empty list, so cards show no radars
            // instead of the refresh stopping.
            var devices = await _api.GetRadarDevicesAsync() ?? [];
            // Clearing the status text here is why callers that want a message after a refresh
            // must set it afterwards.
            _status.Text = "";

            _modules.Children.Clear();
            if (list.Modules.Count == 0)
                _modules.Add(RadarUi.Muted("RadarModules_None"));
            // Modules are sorted by name, ignoring case. The nearby list is passed so each card
            // can show its BLE signal.
            foreach (var m in list.Modules.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
                _modules.Add(ModuleCard(m, devices, list.Nearby));

            _offline.Children.Clear();
            foreach (var o in list.Offline)
                _offline.Add(OfflineCard(o));
            _offlineHeading.IsVisible = list.Offline.Count > 0;

            _nearby.Children.Clear();
            foreach (var n in list.Nearby)
                _nearby.Add(NearbyCard(n));
            _nearbyHeading.IsVisible = list.Nearby.Count > 0;
        }
        finally { _busy = false; }
    }

    private View ModuleCard(RadarModuleEntry m, List<RadarDeviceListItem> devices, List<RadarModuleNearbyEntry> nearby)
    {
        var card = new VerticalStackLayout { Spacing = 4 };
        var title = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        // The title falls back from name to serial, then URL, then "?". An empty serial is not
        // skipped, because ?? only replaces null.
        title.Add(RadarUi.Title(!string.IsNullOrWhiteSpace(m.Name) ? m.Name : m.Serial ?? m.Url ?? "?"), 0, 0);
        if (!string.IsNullOrWhiteSpace(m.Emulating))
            title.Add(RadarUi.Badge(Strings.Get("RadarModules_EmulatedBadge")), 1, 0);
        card.Add(title);

        var (stateText, stateTone) = StateText(m.State, m.PairedWith);
        card.Add(RadarUi.Text(stateText, stateTone, 14));
        // A BLE entry matches when its name ends with the last four characters of the serial,
        // ignoring case. For example, serial "AB123456" matches a name ending in "3456". Serials
        // shorter than four characters never match, and the first match wins.
        var ble = nearby.FirstOrDefault(n => m.Serial is { Length: >= 4 } s
            && n.Name.EndsWith(s[^4..], StringComparison.OrdinalIgnoreCase));
        card.Add(RadarUi.Mono(BusDataText.Join(
            m.Version is { Length: > 0 } ? Strings.Format("RadarModules_Version", m.Version) : null,
            m.Serial is { Length: > 0 } ? Strings.Format("RadarModules_Serial", m.Serial) : null,
            ble is null ? null : Strings.Format("RadarModules_BleSignal", ble.Rssi))));
        if (!string.IsNullOrWhiteSpace(m.Emulating))
            card.Add(RadarUi.Text(Strings.Format("RadarModules_Emulated", m.Emulating), RadarUi.ToneWarn));

        // Only devices with a non-null Device whose Id is listed in the module's Radars are shown
        // under this module.
        var radars = devices.Where(d => d.Device is { } dd && m.Radars.Contains(dd.Id)).ToList();
        // The "no radar" note appears only for modules in state "ok". Other states already explain
        // why nothing is listed.
        if (m.State == "ok" && radars.Count == 0)
            card.Add(RadarUi.Text(Strings.Get("RadarModules_NoRadar"), RadarUi.ToneMuted));
        foreach (var d in radars)
            card.Add(RadarUi.Text(Strings.Format("RadarModules_Radar", RadarText(d.Device!, d.Active)), RadarUi.ToneText));
        if (m.PairingWindowOpen && m.PairingWindowSecondsLeft > 0)
        {
            // Remaining seconds are rounded up to whole minutes, with a minimum of 1: 61 s gives
            // 2, 30 s gives 1 and 120 s gives 2.
            var min = Math.Max(1, (int)Math.Ceiling(m.PairingWindowSecondsLeft / 60d));
            card.Add(RadarUi.Text(Strings.Format("RadarModules_WindowOpen", min), RadarUi.ToneMuted, 12));
        }
        if (m.State == "unreachable" && !string.IsNullOrWhiteSpace(m.Error))
            card.Add(RadarUi.Mono(m.Error));

        var box = RadarUi.Box(card);
        // Only modules that have a serial and are paired here open the detail page. The tap is
        // attached to the whole box, not just the link text.
        if (!string.IsNullOrEmpty(m.Serial) && m.PairedHere)
        {
            // Trykbar — åbner modulets detaljeside.
            card.Add(RadarUi.Link("RadarModules_Open", RadarUi.ToneGold));
            // The command captures this refresh's module and radar list. The card is replaced on
            // the next refresh anyway.
            box.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () => await SafeAsync(async () =>
                    await RadarModuleDetailPage.PushAsync(Navigation, _api, m,
                        [.. radars.Select(r => r.Device!)]))),
            });
        }
        return box;
    }

    private View OfflineCard(RadarModuleOfflineEntry o)
    {
        var card = new VerticalStackLayout { Spacing = 4 };
        card.Add(RadarUi.Title(o.Serial));
        // The pairing date is shown as a short date in local time and the current culture, or "?"
        // when unknown.
        card.Add(RadarUi.Text(Strings.Format("RadarModules_OfflineText",
            o.PairedUtc?.ToLocalTime().ToString("d") ?? "?"), RadarUi.ToneMuted));
        var forget = RadarUi.Link("RadarModules_Forget", RadarUi.ToneBad);
        forget.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await SafeAsync(async () =>
            {
                // The user must confirm first. After the call the lists are refreshed whether
                // forgetting succeeded or not.
                var ok = await DisplayAlertAsync(
                    Strings.Get("RadarModules_Forget"),
                    Strings.Format("RadarModules_ForgetConfirm", o.Serial),
                    Strings.Get("RadarModules_Forget"),
                    Strings.Get("Common_Cancel"));
                if (!ok) return;
                if (!await _api.ForgetRadarModuleAsync(o.Serial, reset: false))
                    await DisplayAlertAsync(Strings.Get("RadarModules_Forget"), ErrorText(_api.LastError),
                        Strings.Get("Common_Ok"));
                await RefreshAsync();
            })),
        });
        card.Add(forget);
        return RadarUi.Box(card);
    }

    private View NearbyCard(RadarModuleNearbyEntry n)
    {
        var card = new VerticalStackLayout { Spacing = 4 };
        var title = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        title.Add(RadarUi.Title(n.Name), 0, 0);
        card.Add(title);
        // There are three cases. An unpaired module is new and gets a Pair link. A paired module
        // with an open window gets a takeover link. A paired module with a closed window gets a
        // power-cycle hint and no link.
        card.Add(RadarUi.Text(Strings.Get(n.Paired
            ? (n.PairingWindowOpen ? "RadarModules_BleWindow" : "RadarModules_BlePaired")
            : "RadarModules_BleNew"),
            n.Paired ? (n.PairingWindowOpen ? RadarUi.ToneWarn : RadarUi.ToneMuted) : RadarUi.ToneGood));
        card.Add(RadarUi.Mono(BusDataText.Join(n.Address, Strings.Format("RadarModules_BleSignal", n.Rssi))));
        if (!n.Paired || n.PairingWindowOpen)
        {
            var pair = RadarUi.Link(n.Paired ? "RadarModules_Takeover" : "RadarModules_Pair", RadarUi.ToneGold);
            pair.VerticalOptions = LayoutOptions.Center;
            pair.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () => await SafeAsync(() => PairViaCoreAsync(n))),
            });
            title.Add(pair, 1, 0);
        }
        else
            card.Add(RadarUi.Text(Strings.Get("RadarModules_PowerCycle"), RadarUi.ToneWarn));
        return RadarUi.Box(card);
    }

    private async Task PairViaCoreAsync(RadarModuleNearbyEntry n)
    {
        // Confirmation is asked only for a takeover, meaning a module already paired. New modules
        // are paired directly.
        if (n.Paired && !await DisplayAlertAsync(Strings.Get("RadarModules_TakeoverTitle"),
                Strings.Format("RadarModules_TakeoverConfirm", n.Name,
                    Strings.Get("RadarModules_AnotherSeltabex")),
                Strings.Get("RadarModules_Takeover"), Strings.Get("Common_Cancel")))
            return;
        _status.Text = Strings.Get("RadarModules_Pairing");
        RadarUi.Tone(_status, RadarUi.ToneMuted);
        // The paired flag is passed with the address. A null result counts as failure and is shown
        // through ErrorText.
        if (await _api.PairRadarModuleAsync(n.Address, n.Paired) is null)
        {
            _status.Text = ErrorText(_api.LastError);
            RadarUi.Tone(_status, RadarUi.ToneBad);
            return;
        }
        await RefreshAsync();
        // The success text is set after RefreshAsync because a successful refresh clears the
        // status text.
        _status.Text = Strings.Format("RadarModules_Paired", n.Name);
        RadarUi.Tone(_status, RadarUi.ToneGood);
    }

    /// <summary>
    /// Maps the API's state strings to a text and a tone, and any unlisted state shows as unknown.
    /// For "paired_elsewhere", the named text is used when pairedWith is given.
    /// </summary>
    internal static (string Text, (string Bg, string Fg) Tone) StateText(string state, string? pairedWith) =>
        state switch
        {
            "ok" => (Strings.Get("RadarModules_State_ok"), RadarUi.ToneGood),
            "unpaired" => (Strings.Get("RadarModules_State_unpaired"), RadarUi.ToneWarn),
            "paired_elsewhere" => (string.IsNullOrWhiteSpace(pairedWith)
                ? Strings.Get("RadarModules_State_paired_elsewhere")
                : Strings.Format("RadarModules_State_paired_named", pairedWith), RadarUi.ToneWarn),
            "key_rejected" => (Strings.Get("RadarModules_State_key_rejected"), RadarUi.ToneBad),
            "unreachable" => (Strings.Get("RadarModules_State_unreachable"), RadarUi.ToneBad),
            "duplicate" => (Strings.Get("RadarModules_State_duplicate"), RadarUi.ToneMuted),
            _ => (Strings.Get("RadarModules_State_unknown"), RadarUi.ToneMuted),
        };

    /// <summary>Mærke, model, scanner, adresse og effekt til en radar-linje.</summary>
    internal static string RadarText(RadarDeviceInfo d, bool active = false) => BusDataText.Join(
        (d.Brand + " " + d.Model).Trim(), d.Scanner is { Length: > 0 } s ? s : null, d.Address, d.Power,
        active ? Strings.Get("RadarModules_RadarActive") : null);

    /// <summary>Fejlkoderne fra radar-modulets api. En ukendt kode falder tilbage til den rå kode.</summary>
    internal static string ErrorText(string? code)
    {
        // A missing code still yields a readable failure message.
        if (string.IsNullOrWhiteSpace(code))
            return Strings.Format("RadarModules_Failed", "?");
        var key = "RadarModules_Err_" + code;
        var text = Strings.Get(key);
        // The code treats a lookup that returns the key itself, or nothing, as having no
        // translation. For example, code "timeout" without a "RadarModules_Err_timeout" entry
        // becomes the generic failure text with "timeout".
        return text == key || string.IsNullOrEmpty(text)
            ? Strings.Format("RadarModules_Failed", code) : text;
    }

    private async Task CloseAsync()
    {
        // The timer is stopped before popping so that no tick starts a refresh while the page is
        // closing.
        _timer?.Stop();
        await Navigation.PopModalAsync(animated: false);
    }
}
