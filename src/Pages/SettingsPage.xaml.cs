/*
 * Runs a settings overlay that fades in over a backdrop. It binds to a view model and sends each
 * tap either to a view-model call or to a page pushed on the first window's navigation. Show
 * reloads many status areas, starts a 30-second internet poll and animates the card in. CloseAsync
 * starts saving boat settings before the fade-out, stops the poll, raises Closed and only then
 * awaits the save. The access-code rows are rebuilt from the access service whenever it or the
 * remote connection changes, and a busy flag lets only one code-dialog sequence run at a time.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Seltabex.Display.Pages;

public partial class SettingsPage : ContentView
{
    /// <summary>
    /// A width below 600 device-independent units counts as phone layout: the sidebar is hidden and
    /// its column collapses to zero.
    /// </summary>
    private const double PhoneBreakpointDip = 600;

    private readonly SettingsViewModel _vm;
    private bool _visible;
    /// <summary>
    /// Duration in milliseconds shared by every fade and slide in Show and CloseAsync.
    /// </summary>
    private const uint FadeMs = 200;

    private readonly Dictionary<VisualElement, bool> _sectionVisibility = new();

    private readonly IApiClient _api;
    private readonly ISettingsService _settings;
    private readonly LiveDataStore _store;
    private readonly AccessCodeService _access;
    private readonly RemoteConnectionState _remote;
    /// <summary>
    /// Token source of the running internet poll; it is replaced on each Show and cancelled on
    /// close.
    /// </summary>
    private CancellationTokenSource? _internetWatch;
    /// <summary>
    /// Set while an access-code flow waits on prompts or the boat, so repeated taps on either
    /// access button are ignored.
    /// </summary>
    private bool _accessBusy;

    private Views.UpdateFlowOverlay? _updateFlow;

    private int _versionTryk;
    private DateTime _foersteVersionTryk;
    private int _enhedTryk;
    private DateTime _foersteEnhedTryk;
    private bool _mapDataBusy;
    private bool? _phoneMode;
    /// <summary>
    /// The open section, any subsection inside it and the section's title are kept so BackAsync can
    /// step back one level.
    /// </summary>
    private VisualElement? _openSection;
    private VisualElement? _openSub;
    private string _openSectionTitle = "";

    public event EventHandler? Closed;

    public bool IsShown => _visible;

    public SettingsPage(SettingsViewModel vm, IApiClient api, ISettingsService settings, LiveDataStore store,
        AccessCodeService access, RemoteConnectionState remote)
    {
        // Must run before any named XAML element is touched below.
        InitializeComponent();
        _vm = vm;
        _api = api;
        _settings = settings;
        _store = store;
        _access = access;
        _remote = remote;
        BindingContext = vm;
        RefreshAccess();
        _access.ClosedChanged += (_, _) => RefreshAccess();
        // A remote-state change is marshalled to the main thread because RefreshAccess updates UI
        // elements.
        _remote.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(RefreshAccess);
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Phone)
            ContentStack.Padding = new Thickness(16, 8, 16, 24); // lidt luft på smal bredde
        SizeChanged += (_, _) =>
        {
            // Width is zero or negative before the first layout pass; skipping it keeps that pass
            // from being treated as phone width.
            if (Width <= 0) return;
            // For example, a width of 412 gives phone mode with no sidebar, while 1024 shows the
            // sidebar in a 280-wide column.
            bool phone = Width < PhoneBreakpointDip;
            SettingsSidebar.IsVisible = !phone;
            SettingsBodyGrid.ColumnDefinitions[0].Width = phone ? new GridLength(0) : new GridLength(280);
            SetPhoneMode(phone);
        };
        // Sets the initial radio state from the view model's current BoatMode.
        UpdateModeButtons();
        vm.PropertyChanged += (_, e) =>
        {
            // Knappens tilgængelighed spejler netstatus.
            if (e.PropertyName == nameof(SettingsViewModel.DeviceInternetAvailable) && !_mapDataBusy)
                MapDataCheckButton.IsEnabled = vm.DeviceInternetAvailable;
            // Modusvalget spejler bådens tilstand.
            if (e.PropertyName == nameof(SettingsViewModel.BoatMode))
                MainThread.BeginInvokeOnMainThread(() => UpdateModeButtons());
        };
    }

    public void Show()
    {
        // A repeat call while the overlay is open returns early, so the loaders and the poll do
        // not start twice.
        if (_visible) return;
        _visible = true;
        // The loaders are started without being awaited, so the card appears at once and the rows
        // fill in as results arrive.
        _vm.ReloadAlarmsFromStore();
        _vm.LoadWifiStatusAsync();
        _vm.LoadCellularStatusAsync();
        _vm.LoadNmeaBusStatusAsync();
        _vm.ConnectedToText = ConnectionIdentity.Text;
        _vm.LoadOwnerContactAsync();
        LoadSmsUsageAsync();
        ShowAlarmSounds();
        _vm.LoadDepthGridAsync();
        _vm.LoadBoatDataSyncStatusAsync();
        _vm.LoadAvailableUpdatesAsync();
        _ = _vm.LoadAppUpdateVisibilityAsync();
        _vm.RefreshRecordingsAsync();
        StartInternetWatch();
        _vm.RefreshFromLiveData();
        IsVisible = true;
        InputTransparent = false;
        // Start state is transparent and 24 units low, so the card slides up while it fades in.
        // The three animations run in parallel and are not awaited.
        Backdrop.Opacity = 0; Card.Opacity = 0; Card.TranslationY = 24;
        _ = Task.WhenAll(
            Backdrop.FadeTo(1, FadeMs),
            Card.FadeTo(1, FadeMs),
            Card.TranslateTo(0, 0, FadeMs, Easing.CubicOut));
    }

    public async Task CloseAsync()
    {
        if (!_visible) return;
        _visible = false;
        // Taps pass through at once, so nothing is hit during the fade-out.
        InputTransparent = true;
        // The save starts before the fade and runs during the 200 ms animation. It is awaited
        // last, and any exception is swallowed, so a failed save never makes closing fail.
        var save = _vm.SaveBoatSettingsAsync();
        await Task.WhenAll(
            Backdrop.FadeTo(0, FadeMs),
            Card.FadeTo(0, FadeMs),
            Card.TranslateTo(0, 24, FadeMs, Easing.CubicIn));
        IsVisible = false;
        _internetWatch?.Cancel();
        Closed?.Invoke(this, EventArgs.Empty);
        try { await save; } catch { }
    }

    private void OnBackdropTapped(object sender, TappedEventArgs e) => _ = CloseAsync();

    // Netadgangen tjekkes hvert 30. sekund mens skærmen er åben, så
    // kortdata-knappen følger netstatus.
    private void StartInternetWatch()
    {
        // Cancelling any earlier poll first keeps one loop per Show.
        _internetWatch?.Cancel();
        // The loop captures its own token source, so replacing the field later does not leave the
        // old loop running.
        var cts = _internetWatch = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                // Each check runs on the main thread. Errors are ignored so one failed check does
                // not end the loop.
                try { await MainThread.InvokeOnMainThreadAsync(_vm.LoadDeviceInternetAsync); } catch { }
                // Cancellation breaks out during the delay, so the loop stops at once instead of
                // after up to 30 seconds.
                try { await Task.Delay(TimeSpan.FromSeconds(30), cts.Token); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    private void OnSaveClicked(object sender, EventArgs e) => _vm.Save();

    private async void OnConnectClicked(object sender, EventArgs e)
    {
        // The tapped button stays disabled while ConnectAsync runs and is re-enabled in finally,
        // even if the call throws.
        if (sender is VisualElement element) element.IsEnabled = false;
        try
        {
            await _vm.ConnectAsync();
        }
        finally
        {
            if (sender is VisualElement view) view.IsEnabled = true;
        }
    }

    private async void OnScanClicked(object sender, EventArgs e) => await _vm.ScanAsync();

    /// <summary>
    /// Saving boat settings happens by closing, because CloseAsync starts SaveBoatSettingsAsync.
    /// </summary>
    private async void OnSaveBoatSettingsClicked(object sender, EventArgs e) => await CloseAsync();

    private async void OnCancelClicked(object sender, EventArgs e) => await BackAsync();

    public async Task BackAsync()
    {
        // Steps back one level. With a subsection open it returns to its section. In phone mode
        // with only a section open it returns to the menu. Otherwise it closes the overlay.
        if (_openSub != null && _openSection != null)
        {
            ShowSection(_openSection, _openSectionTitle);
            return;
        }
        // A null or false _phoneMode falls through to closing.
        if (_phoneMode == true && _openSection != null)
        {
            ShowPhoneMenu();
            return;
        }
        await CloseAsync();
    }

    private async void OnModeRowTapped(object? sender, EventArgs e)
    {
        // The tapped row's ClassId must parse as a BoatMode name such as "Away". Any other value
        // is ignored.
        if (sender is not Element element || element.ClassId is not { } key ||
            !Enum.TryParse(key, out BoatMode mode)) return;
        // Indikatoren skifter med det samme; bådens svar på BoatMode
        // opdaterer den bagefter via UpdateModeButtons.
        UpdateModeButtons(overrideMode: mode);
        await _vm.SetBoatModeAsync(mode);
    }

    private void UpdateModeButtons(BoatMode? overrideMode = null)
    {
        // An override mode takes precedence over the view model, so the tapped row is checked
        // before the boat confirms.
        var current = overrideMode ?? _vm.BoatMode;
        ModeHomeRow.IsChecked = current == BoatMode.Home;
        ModeAwayRow.IsChecked = current == BoatMode.Away;
        ModeAnchoredRow.IsChecked = current == BoatMode.Anchored;
        ModeStandbyRow.IsChecked = current == BoatMode.Standby;
    }

    private async void OnUseCurrentPositionClicked(object sender, EventArgs e) => await _vm.UseCurrentPositionForGeofenceAsync();

    private async void OnAisAlarmEditClicked(object sender, EventArgs e)
    {
        await AisAlarmDialog.ShowAsync(_vm);
    }

    private static Task DisplayAlertAsync(string title, string message, string cancel)
    {
        // The page comes from the first window. If there is none, the alert is skipped and the
        // confirm returns false, so a confirmed action such as a reboot does not run.
        var page = Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0].Page : null;
        return page?.DisplayAlert(title, message, cancel) ?? Task.CompletedTask;
    }

    private static Task<bool> DisplayConfirmAsync(string title, string message, string accept, string cancel)
    {
        var page = Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0].Page : null;
        return page?.DisplayAlert(title, message, accept, cancel) ?? Task.FromResult(false);
    }

    private void RefreshAccess()
    {
        // A closed state shows the Change and Open buttons, while an open state shows only Close.
        // The footer status is cleared each time.
        bool closed = _access.IsClosed;
        // Status vises som rækkens værdi, ikke i titlen.
        AccessStateRow.Value = Strings.Get(closed ? "Access_StateClosed" : "Access_StateOpen");
        AccessCloseButton.IsVisible = !closed;
        AccessChangeButton.IsVisible = closed;
        AccessOpenButton.IsVisible = closed;
        AccessStatus = "";
    }

    // Kun fjernforbindelser viser en ventebesked; lokale forsøg er hurtige.
    private void ShowAccessWaiting()
    {
        if (_remote.IsRemote)
            AccessStatus = Strings.Get("Access_WaitingForBoat");
    }

    /// <summary>
    /// The access status text lives in the access group's footer.
    /// </summary>
    private string AccessStatus
    {
        get => AccessGroup.Footer ?? "";
        set => AccessGroup.Footer = value;
    }

    private async void OnAccessCloseClicked(object? sender, EventArgs e)
    {
        if (_accessBusy) return;
        _accessBusy = true;
        try
        {
            // Ændring af koden kræver den nuværende først; første lukning gør ikke.
            string? current = null;
            // If a code is already set, this flow changes it: it asks for the current code and
            // passes that along to CloseAsync.
            if (_access.IsClosed)
            {
                current = await AccessCodeService.PromptCodeAsync(Strings.Get("Access_ChangeCode"), Strings.Get("Access_CurrentCode"));
                if (current == null) return;
                // Lokalt verificeres den nuværende kode først; over en
                // fjernforbindelse springes tjekket over.
                if (!_remote.IsRemote)
                {
                    var check = await _api.VerifyAccessCodeAsync(current);
                    if (check != AccessCodeCheck.Ok)
                    {
                        AccessStatus = Describe(check, "");
                        return;
                    }
                }
            }
            // The new code must have at least 4 characters and be typed twice the same. For
            // example, "123" shows the too-short message. Cancelling any prompt ends the flow with
            // the status unchanged.
            string? first = await AccessCodeService.PromptCodeAsync(Strings.Get("Access_NewCodeTitle"), Strings.Get("Access_NewCodeMessage"));
            if (first == null) return;
            if (first.Length < 4) { AccessStatus = Strings.Get("Access_TooShort"); return; }
            string? repeat = await AccessCodeService.PromptCodeAsync(Strings.Get("Access_NewCodeTitle"), Strings.Get("Access_RepeatCode"));
            if (repeat == null) return;
            if (repeat != first) { AccessStatus = Strings.Get("Access_Mismatch"); return; }

            ShowAccessWaiting();
            var result = await _access.CloseAsync(first, current);
            // A Wrong result when closing for the first time means a code was already set, so the
            // state is marked closed locally. The footer still shows the wrong-code text.
            if (result == AccessCodeCheck.Wrong && current == null) _access.MarkClosed(); // koden var sat alligevel
            AccessStatus = Describe(result, Strings.Get(current == null ? "Access_ClosedDone" : "Access_CodeChanged"));
            RefreshAccessKeepStatus();
        }
        finally { _accessBusy = false; }
    }

    private async void OnAccessOpenClicked(object? sender, EventArgs e)
    {
        if (_accessBusy) return;
        _accessBusy = true;
        try
        {
            string? code = await AccessCodeService.PromptCodeAsync(Strings.Get("Access_Open"), Strings.Get("Access_OpenMessage"));
            if (code == null) return;
            ShowAccessWaiting();
            var result = await _access.OpenAsync(code);
            AccessStatus = Describe(result, Strings.Get("Access_OpenedDone"));
            RefreshAccessKeepStatus();
        }
        finally { _accessBusy = false; }
    }

    private void RefreshAccessKeepStatus()
    {
        // RefreshAccess clears the footer, so the message is saved first and put back afterwards.
        var message = AccessStatus;
        RefreshAccess();
        AccessStatus = message;
    }

    /// <summary>
    /// Any result not listed, such as an unreachable boat, shows the unreachable text with detail
    /// taken from the API client.
    /// </summary>
    private string Describe(AccessCodeCheck result, string ok) => result switch
    {
        AccessCodeCheck.Ok => ok,
        AccessCodeCheck.Wrong => Strings.Get("Access_WrongCode"),
        AccessCodeCheck.LockedOut => Strings.Get("Access_LockedOut"),
        AccessCodeCheck.TooShort => Strings.Get("Access_TooShort"),
        _ => AccessCodeService.WithDetail(Strings.Get("Access_Unreachable"), _api),
    };

    private async void OnRebootClicked(object sender, EventArgs e)
    {
        if (!await DisplayConfirmAsync(
                Strings.Get("SettingsPage_GenstartSeltabex"),
                Strings.Get("Settings_RebootConfirm"),
                Strings.Get("SettingsPage_GenstartSeltabex"),
                Strings.Get("Common_Cancel"))) return;
        await _vm.RebootDeviceAsync();
    }

    private async void OnScanShellysClicked(object sender, EventArgs e) => await _vm.ScanForShellysNowAsync();

    private async void OnShowAlarmsClicked(object sender, EventArgs e)
    {
        var page = Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0].Page : null;
        if (page != null)
            await Views.AlarmsPage.ShowAsync(page.Navigation, _api, _vm.IsRemote);
    }

    private async void OnShowAutomationsClicked(object sender, EventArgs e)
    {
        var page = Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0].Page : null;
        if (page != null)
            await Views.AutomationsPage.ShowAsync(page.Navigation, _api, _store, _vm.IsRemote);
    }

    private async Task LoadSmsUsageAsync()
    {
        try
        {
            var status = await _api.GetSmsCreditsAsync();
            // The row is cleared to null when there is no status, when Status is set, or when the
            // free allowance is zero or less. For example, FreeUsed 3, FreePerMonth 10 and
            // PurchasedLeft 0 format Sms_RowUsage with 3 and 10.
            string? usage = status == null || status.Status != null || status.FreePerMonth <= 0
                ? null
                : status.PurchasedLeft > 0
                    ? Strings.Format("Sms_RowUsageWithPurchased", status.FreeUsed, status.FreePerMonth, status.PurchasedLeft)
                    : Strings.Format("Sms_RowUsage", status.FreeUsed, status.FreePerMonth);
            // The row is set on the main thread because the continuation after the await may run
            // elsewhere. Errors are swallowed, so the row keeps its old value.
            MainThread.BeginInvokeOnMainThread(() => SmsRow.Value = usage);
        }
        catch { }
    }

    // Viser de valgte alarmlyde for generelle alarmer og AIS-alarmer.
    private void ShowAlarmSounds()
    {
        // The false argument selects the general alarm sound and true selects the AIS sound.
        AlarmSoundGeneralRow.Value = Strings.Get(AlarmSounds.Get(false).NameKey);
        AlarmSoundAisRow.Value = Strings.Get(AlarmSounds.Get(true).NameKey);
    }

    private async void OnAlarmSoundGeneralClicked(object sender, EventArgs e) => await OpenAlarmSoundAsync(false);

    private async void OnAlarmSoundAisClicked(object sender, EventArgs e) => await OpenAlarmSoundAsync(true);

    private async Task OpenAlarmSoundAsync(bool ais)
    {
        // ShowAlarmSounds is passed to the sound page as a callback, so that page can refresh
        // these two rows.
        var page = Application.Current?.Windows.Count > 0 ? Application.Current.Windows[0].Page : null;
        if (page != null)
            await Views.AlarmSoundPage.ShowAsync(page.Navigation, ais, ShowAlarmSounds);
    }
}
