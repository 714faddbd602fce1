/*
 * Keeps a page of light cards in step with live device data and with a separately fetched list of
 * bus switch buttons, and lays the cards out in columns or around a boat picture on wide screens.
 * RefreshData runs on load and on each store update; it creates or updates one LightCardItem per
 * switch or light output and per bus button, each under a fixed key, and _items and _itemsByKey
 * are changed together. A reported on/off state only overwrites a card after two matching reports
 * in a row, and not within PressGrace of a local press, so a fresh toggle is not undone by an
 * older poll. Bus buttons are fetched on a throttle outside the device cycle and toggled through
 * their own API call, with optional confirmation. Boat images and hull outlines load once from the
 * app package and, together with page width, decide whether the boat layout is used.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.Collections.ObjectModel;

namespace Seltabex.Display.Views;

public partial class LightsPage : ContentView
{
    /// <summary>
    /// The key joins device name and component id with a colon, e.g. device "A" with component 1
    /// gives "A:1".
    /// </summary>
    private static string Key(string deviceName, int componentId) => $"{deviceName}:{componentId}";

    private readonly LiveDataStore _store;
    private readonly IApiClient _api;
    private readonly ISettingsService _settings;
    private readonly RemoteConnectionState _remote;
    private readonly DataPollingService _polling;
    private readonly AccessCodeService _access;
    private const double PhoneBreakpointDip = 600;

    /// <summary>
    /// The UI columns are filled from _items, while _itemsByKey finds the same cards by key; every
    /// add or remove in this class updates both.
    /// </summary>
    private readonly ObservableCollection<LightCardItem> _items = new();
    private readonly Dictionary<string, LightCardItem> _itemsByKey = new();
    /// <summary>
    /// Replaced in the constructor by 3 on phones and 4 otherwise.
    /// </summary>
    private int _columns = 4;

    /// <summary>
    /// Per key, the reported state that disagrees with the card and how many reports in a row have
    /// shown it.
    /// </summary>
    private readonly Dictionary<string, (bool State, int Count)> _reportedChange = new();
    /// <summary>
    /// Time of the last local press per key; reports that arrive within PressGrace of it are
    /// ignored.
    /// </summary>
    private readonly Dictionary<string, DateTime> _pressedUtc = new();

    private void ApplyReportedState(string key, LightCardItem item, bool? reported)
    {
        // A null report leaves both the card and any pending count untouched.
        if (reported is not { } r) return;
        // A report that agrees with the card drops any half-counted disagreement, so a later stray
        // report starts again from one.
        if (r == item.IsOn) { _reportedChange.Remove(key); return; }
        if (_pressedUtc.TryGetValue(key, out var pressed) && DateTime.UtcNow - pressed < PressGrace) return;
        // Trace: the card is on and false is reported; the first false stores (false, 1) and
        // returns, and the second false in a row gives count 2, clears the entry and sets IsOn to
        // false.
        var count = _reportedChange.TryGetValue(key, out var c) && c.State == r ? c.Count + 1 : 1;
        if (count < 2) { _reportedChange[key] = (r, count); return; }
        _reportedChange.Remove(key);
        item.IsOn = r;
    }

    private void MarkPressed(LightCardItem item)
    {
        var key = Key(item.DeviceName, item.ComponentId);
        // Stamping the press and dropping the pending count means the grace window and the
        // two-report rule both start fresh.
        _pressedUtc[key] = DateTime.UtcNow;
        _reportedChange.Remove(key);
    }

    public LightsPage(LiveDataStore store, IApiClient api, ISettingsService settings,
        RemoteConnectionState remote, DataPollingService polling,
        AccessCodeService access)
    {
        _access = access;
        _access.ClosedChanged += (_, _) =>
            { FillColumns(); UpdateActiveCount(); };
        InitializeComponent();

        _store = store;
        _api = api;
        _settings = settings;
        _remote = remote;
        _polling = polling;

        // Phones get three columns and tighter padding.
        var phone = DeviceInfo.Current.Idiom == DeviceIdiom.Phone;
        _columns = phone ? 3 : 4;
        if (phone)
            RootGrid.Padding = new Thickness(10, 16, 10, 12);

        // Not awaited; the boat layout stays off until loading ends and ApplyBoatLayout runs.
        LoadBoatImagesAsync();

        // Any add or remove in _items rebuilds the columns, dispatched so the rebuild runs after
        // the current change.
        _items.CollectionChanged += (_, _) => Dispatcher.Dispatch(FillColumns);
        SizeChanged += (_, _) => Dispatcher.Dispatch(ApplyBoatLayout);

        UpdateActiveCount();
        // The store subscription is tied to Loaded and Unloaded, so a detached page stops
        // refreshing; the immediate RefreshData shows cards without waiting for the next update.
        Loaded += (_, _) =>
        {
            _store.Updated += OnStoreUpdated;
            RefreshData();
        };
        Loaded += async (_, _) => await LoadScenesAsync();
        // When automations are saved, the scene chips are rebuilt on the main thread, and a null
        // scene list becomes empty.
        AutomationsPage.Saved += s => MainThread.BeginInvokeOnMainThread(() =>
        {
            _scenes = s.Scenes ?? new();
            BuildSceneChips();
        });
        // The water animation runs only while the page is loaded and in boat layout.
        Loaded += (_, _) => { if (_boatLayout) BoatWater.Start(); };
        Unloaded += (_, _) => { _store.Updated -= OnStoreUpdated; BoatWater.Stop(); };
    }

    private void OnStoreUpdated(object? sender, EventArgs e)
        => MainThread.BeginInvokeOnMainThread(RefreshData);

    private void RefreshData()
    {
        var configs = _settings.GetLightConfigs();
        // Collects the keys present this round; cards missing from it are later marked unreachable
        // instead of removed, so they keep their place and settings.
        var seen = new HashSet<string>();

        foreach (var d in _store.ShellyDevices)
        {
            // Only switch and light components become cards; a device with no components yields
            // none.
            var outputs = d.Components?
                .Where(c => c.Kind == "switch" || c.Kind == "light")
                .ToList() ?? [];

            foreach (var comp in outputs)
            {
                var key = Key(d.Name, comp.Id);
                seen.Add(key);

                if (_itemsByKey.TryGetValue(key, out var existing))
                {
                    // Existing card: the state goes through the two-report rule and brightness
                    // changes only when reported, while shore power overrides the function and a
                    // card that stops being shore power falls back to General.
                    ApplyReportedState(key, existing, comp.Output);
                    if (comp.BrightnessPercent is { } b) existing.Brightness = b;
                    existing.IsReachable = true;
                    existing.AutoOffHours = comp.AutoOffHours;
                    existing.AutoOffText = AutoOffCountdown(comp.AutoOffAtUtc);
                    existing.IsShorePower = comp.IsShorePower;
                    if (comp.IsShorePower)
                        existing.Function = LightFunction.ShorePower;
                    else if (existing.Function == LightFunction.ShorePower)
                        existing.Function = LightFunction.General;
                    // A blank display name from the device keeps the current name.
                    if (!string.IsNullOrWhiteSpace(comp.DisplayName))
                        existing.Name = comp.DisplayName;
                    continue;
                }

                var deviceName = d.DisplayName ?? d.Name;
                // The component id is appended only when a device has several outputs, e.g. device
                // "X" with outputs 0 and 1 gives "X 0" and "X 1".
                var displayName = outputs.Count > 1 ? $"{deviceName} {comp.Id}" : deviceName;

                // Saved configuration supplies icon, width, group and function, and the name when
                // the device reports none; a ShorePower function is taken only from the device,
                // never from saved config.
                configs.TryGetValue(key, out var cfg);

                var item = new LightCardItem
                {
                    DeviceName = d.Name,
                    ComponentId = comp.Id,
                    IsLightComponent = comp.Kind == "light",
                    IsOn = comp.Output ?? false,
                    Brightness = comp.BrightnessPercent ?? 100,
                    IsReachable = true,
                    Name = comp.DisplayName ?? cfg?.Name ?? displayName,
                    Icon = cfg?.Icon ?? LightIconType.Cabin,
                    WidePreference = cfg?.Wide,
                    Group = cfg?.Group,
                    Function = comp.IsShorePower ? LightFunction.ShorePower
                             : cfg?.Function is { } f && f != LightFunction.ShorePower ? f : LightFunction.General,
                    IsShorePower = comp.IsShorePower,
                    AutoOffHours = comp.AutoOffHours,
                    AutoOffText = AutoOffCountdown(comp.AutoOffAtUtc),
                    IsArranging = _arranging
                };

                _itemsByKey[key] = item;
                _items.Add(item);
            }
        }

        // Bus buttons are merged in the same round so their visible keys count as seen.
        ApplySwitchButtons(seen, configs);

        // Bus buttons are refetched only on board, when no fetch is running and
        // SwitchFetchInterval has passed since the last attempt.
        if (!_remote.IsRemote && !_switchFetching
            && DateTime.UtcNow - _switchFetchedUtc > SwitchFetchInterval)
            FetchSwitchButtonsAsync();

        foreach (var (key, item) in _itemsByKey)
        {
            if (!seen.Contains(key))
                item.IsReachable = false;
        }

        ApplyWidths();
        UpdateActiveCount();
        UpdatePendingBanner();
        // Remotely, pending commands are polled no more often than PendingPollInterval, and the
        // returned task is discarded.
        if (_remote.IsRemote && DateTime.UtcNow - _pendingFetchedUtc > PendingPollInterval)
            _ = HentVentendeAsync();
    }

    // ---------------------------------------------------------------
    //  Kontaktpulte (bus-relæer)
    //  Hentes uden for Shellys cyklus. Nøglen n2k:<id>:0 rammer
    //  aldrig en Shelly-kontakt. En fejlet hentning rører ikke
    //  synligheden.
    // ---------------------------------------------------------------

    private List<SwitchButtonInfo>? _switchButtons;
    private bool _switchFetching;
    /// <summary>
    /// MinValue makes the first interval check overdue.
    /// </summary>
    private DateTime _switchFetchedUtc = DateTime.MinValue;

    /// <summary>
    /// Bus keys use the "n2k:" prefix and component 0, e.g. id "7" gives "n2k:7:0".
    /// </summary>
    private static string BusKey(string id) => Key("n2k:" + id, 0);

    private async Task FetchSwitchButtonsAsync()
    {
        _switchFetching = true;
        try
        {
            var fetched = await _api.GetSwitchButtonsAsync();
            // The timestamp is set before the null check and also in the catch, so an empty or
            // failed fetch also waits out the interval; a null result keeps the previous list.
            _switchFetchedUtc = DateTime.UtcNow;
            if (fetched is null) return;
            _switchButtons = fetched;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Passing null for seen makes ApplySwitchButtons set reachability on each card
                // directly.
                ApplySwitchButtons(null, _settings.GetLightConfigs());
                ApplyWidths();
                UpdateActiveCount();
            });
        }
        catch { _switchFetchedUtc = DateTime.UtcNow; }
        finally { _switchFetching = false; }
    }

    /// <summary>Tilføjer, opdaterer og fjerner kontaktpulte som lyskort.</summary>
    /// <param name="seen">Nøgler set denne runde, eller null ved henting uden for cyklussen.</param>
    private void ApplySwitchButtons(HashSet<string>? seen, Dictionary<string, LightConfig> configs)
    {
        var list = _switchButtons;
        // Nothing happens until one fetch has returned a list.
        if (list is null) return;

        var findes = list.Select(b => BusKey(b.Id)).ToHashSet();
        // Bus cards whose id is gone from the list are removed from both collections; ToList takes
        // a snapshot so the dictionary can be changed inside the loop.
        foreach (var kv in _itemsByKey.Where(kv => kv.Value.IsBusRelay && !findes.Contains(kv.Key)).ToList())
        {
            _itemsByKey.Remove(kv.Key);
            _items.Remove(kv.Value);
        }

        foreach (var b in list)
        {
            var key = BusKey(b.Id);
            // Bus cards count as reachable only on board, so remotely they all show as
            // unreachable.
            var synlig = b.IsReachable && !_remote.IsRemote;
            if (synlig) seen?.Add(key);

            if (_itemsByKey.TryGetValue(key, out var item))
            {
                // Remote sessions skip state updates for bus cards.
                if (!_remote.IsRemote) ApplyReportedState(key, item, b.IsOn);
                item.Name = b.Name;
                item.ConfirmOff = b.ConfirmOff;
                item.ConfirmText = b.ConfirmText;
                // During RefreshData, the seen set decides reachability afterwards; on an
                // out-of-cycle fetch it is set here.
                if (seen is null) item.IsReachable = synlig;
                continue;
            }

            // New bus cards go to HiddenGroup unless a saved group exists.
            configs.TryGetValue(key, out var cfg);
            var nyt = new LightCardItem
            {
                DeviceName = "n2k:" + b.Id,
                ComponentId = 0,
                IsBusRelay = true,
                SwitchButtonId = b.Id,
                IsOn = b.IsOn ?? false,
                IsReachable = synlig,
                Name = b.Name,
                ConfirmOff = b.ConfirmOff,
                ConfirmText = b.ConfirmText,
                Icon = cfg?.Icon ?? LightIconType.Cabin,
                WidePreference = cfg?.Wide,
                Group = cfg?.Group ?? HiddenGroup,
                Function = cfg?.Function is { } f && f != LightFunction.ShorePower ? f : LightFunction.General,
                IsArranging = _arranging,
            };
            _itemsByKey[key] = nyt;
            _items.Add(nyt);
        }
    }

    private async Task ToggleBusRelayAsync(LightCardView card, LightCardItem item, bool isOn)
    {
        // Remotely the switch is refused: the card returns to its previous state, the hold is
        // released and a message is shown.
        if (_remote.IsRemote)
        {
            card.ReleaseHold();
            item.IsOn = !isOn;
            await (Vaert?.DisplayAlertAsync(item.Name,
                Strings.Get("SwitchButtons_OnlyOnBoard"), Strings.Get("Common_Ok")) ?? Task.CompletedTask);
            return;
        }

        var spoerg = false;
        // Turning off a button flagged ConfirmOff asks first; cancelling releases the hold and
        // puts the card back on.
        if (!isOn && item.ConfirmOff)
        {
            if (!await SpoergOmSlukAsync(item)) { card.ReleaseHold(); item.IsOn = true; return; }
            spoerg = true;
        }

        // The card is updated before the call, and MarkPressed stops polls from flipping it back
        // during the grace period.
        item.IsOn = isOn;
        MarkPressed(item);
        var result = await _api.SetSwitchButtonAsync(item.SwitchButtonId ?? "", isOn, spoerg);

        // The server can demand confirmation even when the card was not flagged; the flag is then
        // kept and, if the user agrees, the call is repeated with true as its third argument,
        // while declining puts the card back on.
        if (result == SwitchButtonSetResult.ConfirmRequired)
        {
            item.ConfirmOff = true;
            if (await SpoergOmSlukAsync(item))
                result = await _api.SetSwitchButtonAsync(item.SwitchButtonId ?? "", isOn, true);
            else { item.IsOn = true; return; }
        }
        // A failure only shows an alert; the card keeps its new state until reports change it.
        if (result == SwitchButtonSetResult.Failed)
            await (Vaert?.DisplayAlertAsync(item.Name,
                Strings.Get("SwitchButtons_Failed"), Strings.Get("Common_Ok")) ?? Task.CompletedTask);
    }

    /// <summary>
    /// With no Vaert the answer is false, so the off is treated as cancelled; a blank ConfirmText
    /// falls back to the default message.
    /// </summary>
    private static async Task<bool> SpoergOmSlukAsync(LightCardItem item)
        => Vaert is not null && await Vaert.DisplayAlertAsync(
            Strings.Format("SwitchButtons_OffTitle", item.Name),
            string.IsNullOrWhiteSpace(item.ConfirmText) ? Strings.Get("SwitchButtons_OffDefault") : item.ConfirmText,
            Strings.Get("SwitchButtons_OffConfirm"), Strings.Get("Common_Cancel"));

    private async void OnBusRelaysTapped(object? sender, TappedEventArgs e)
        => await OpenBusRelaysAsync(null);

    /// <summary>
    /// Åbner siden hvor kontaktpultene konfigureres, eventuelt med en
    /// bestemt knap valgt.
    /// </summary>
    private async Task OpenBusRelaysAsync(string? buttonId)
    {
        if (Vaert is null) return;
        var side = new SwitchButtonsPage(_api, _store, buttonId);
        // Changes made on the configuration page trigger a refetch of bus buttons.
        side.Changed += (_, _) => FetchSwitchButtonsAsync();
        NavigationPage.SetHasNavigationBar(side, false);
        await Vaert.Navigation.PushModalAsync(new NavigationPage(side), false);
    }

    private void ApplyWidths()
    {
        // The boat layout uses 2 columns; otherwise the phone or tablet count applies.
        int cols = _boatLayout ? 2 : _columns;

        foreach (var item in _items)
        {
            // A saved width preference wins, else light components are wide; e.g. with 4 columns a
            // narrow card gets 0.25 of the row and a wide one 1.0.
            item.IsWide = item.WidePreference ?? item.IsLightComponent;
            item.WidthFraction = item.IsWide ? 1.0 : 1.0 / cols;
        }
    }

    // ---------------------------------------------------------------
    //  Boat layout — lights on the sides, boat in the middle.
    //  On narrow screens the page keeps its plain layout.
    // ---------------------------------------------------------------
    private const double BoatLayoutMinWidth = 1500;

    private enum BoatType { Seahog, Electra, Yacht, Sailing }
    private const string BoatTypeKey = "lights_boat_type";

    private readonly Dictionary<BoatType, byte[]> _boatImages = new();
    private bool _boatLayout;
    private bool _boatImagesLoaded;
    private BoatType _boatType;
    private BoatType? _shownType;

    private const double SideMinWidth = 380;
    private const double BoatMinWidth = 220;
    private const double BoatWiden = 1.18;

    private readonly Dictionary<BoatType, float[]> _boatHulls = new();
    private RectF _boatRect;

    private const int DefaultGroup = 3;
    private const int HiddenGroup = 4;
    private const string GroupNamesKey = "lights_group_names";

    private readonly ObservableCollection<LightCardItem>[] _groupItems =
        Enumerable.Range(0, LightGroups.Length).Select(_ => new ObservableCollection<LightCardItem>()).ToArray();
    private Border[]? _groupSections;
    private Label[]? _groupHints;
    private Label[]? _groupLabels;
    private Label[]? _groupCounts;
    private BoxView[]? _groupLines;
    private bool _arranging;
    private int _overflowGroup = -1;
    private readonly ObservableCollection<LightCardItem> _overflowItems = new();
    private BoxView? _overflowLine;
    private Border? _overflowSection;
    private bool _themeHooked;

    private List<AutomationScene> _scenes = new();
    private bool _sceneThemeHooked;

    private ShellyPendingCommands? _pending;
    private bool _hentingVentende;
    private DateTime _pendingFetchedUtc = DateTime.MinValue;

    private async Task LoadBoatImagesAsync()
    {
        foreach (BoatType type in Enum.GetValues<BoatType>())
        {
            try
            {
                // File names are the lowercased type, e.g. Seahog gives "boats/seahog.png"; a
                // missing file is skipped, and only loaded images count toward the boat layout.
                await using var stream = await FileSystem.OpenAppPackageFileAsync("boats/" + type.ToString().ToLowerInvariant() + ".png");
                using var copy = new System.IO.MemoryStream();
                await stream.CopyToAsync(copy);
                _boatImages[type] = copy.ToArray();
            }
            catch { /* not bundled */ }

            try
            {
                await using var stream = await FileSystem.OpenAppPackageFileAsync("boats/" + type.ToString().ToLowerInvariant() + ".hull");
                using var reader = new StreamReader(stream);
                var csv = await reader.ReadToEndAsync();
                // The hull file is comma-separated floats parsed with the invariant culture; a bad
                // value drops that hull only.
                _boatHulls[type] = csv.Split(',')
                    .Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture))
                    .ToArray();
            }
            catch { }
        }

        _boatType = PreferredBoatType();
        _boatImagesLoaded = true;
        // Resetting to false means ApplyBoatLayout applies the full switch if the page is already
        // wide enough.
        _boatLayout = false;
        ApplyBoatLayout();
    }

    private void ApplyBoatLayout()
    {
        // The boat layout needs loaded images, a width of at least BoatLayoutMinWidth and a
        // non-phone device.
        var wide = _boatImagesLoaded && _boatImages.Count > 0
            && Width >= BoatLayoutMinWidth
            && DeviceInfo.Current.Idiom != DeviceIdiom.Phone;

        // Sizing runs on every size change while wide; the rest runs only when the layout flips.
        if (wide) SizeBoat();
        if (wide == _boatLayout) return;

        _boatLayout = wide;
        if (wide) BoatWater.Start(); else BoatWater.Stop();
        BoatColumn.IsVisible = RightColumn.IsVisible = wide;
        // Without the boat and right columns, the left column spans all three.
        Grid.SetColumnSpan(LeftColumn, wide ? 1 : 3);

        ApplyWidths();
        FillColumns();
        UpdateBoat();
    }
}
