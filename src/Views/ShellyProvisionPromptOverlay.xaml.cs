using System.Windows.Input;
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>
/// Small confirmation card shown after the background scan has found a brand‑new Shelly
/// sitting nearby. The user can give it a name right away (so it shows up meaningfully in
/// Settings) or skip and sort it out later.
/// </summary>
public partial class ShellyProvisionPromptOverlay : ContentView
{
    private DiscoveredShellyOverBle? _device;
    private BleScanProblem _problem = BleScanProblem.None;

    public event EventHandler<(DiscoveredShellyOverBle Device, string Name)>? Confirmed;
    public event EventHandler<DiscoveredShellyOverBle>? Skipped;

    /// <summary>The extra prompt shown on a shore‑power relay (null when not shown).</summary>
    public (bool Enabled, string InitialState)? ShoreChoice => ShorePanel.IsVisible
        ? (ShoreCheck.IsChecked, _shoreInitial)
        : null;

    /// <summary>
    /// Value is the initial state handed out through ShoreChoice; Key is only the label text.
    /// </summary>
    private static readonly (string Value, string Key)[] ShoreOptions =
    [
        ("on", "ShoreRelay_InitialOn"),
        ("off", "ShoreRelay_InitialOff"),
        ("restore_last", "ShoreRelay_InitialRestore")
    ];

    // One tile per initial state — built once, stored so the highlight can be moved around.
    private readonly List<(string Value, Border Tile)> _shoreTiles = [];
    private string _shoreInitial = "on";

    public ShellyProvisionPromptOverlay()
    {
        InitializeComponent();

        foreach (var (value, key) in ShoreOptions)
        {
            var tile = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                StrokeThickness = 1,
                Padding = new Thickness(12, 6),
                Margin = new Thickness(0, 0, 8, 8),
                Content = new Label { Text = Strings.Get(key), Style = (Style)Application.Current!.Resources["BadgeLabel"] }
            };
            // Each tile's command is bound to that tile's own value.
            var captured = value;
            tile.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SelectShoreInitial(captured)) });
            ShoreInitialChoices.Children.Add(tile);
            _shoreTiles.Add((value, tile));
        }

        // Highlight the tile matching the default of _shoreInitial.
        SelectShoreInitial("on");
    }

    /// <summary>Only shore relays ask the extra question — judge by the name being typed.</summary>
    private static bool LooksLikeShore(string? name)
        => name != null && (name.Contains("landstr", StringComparison.OrdinalIgnoreCase)
                            || name.Contains("shore", StringComparison.OrdinalIgnoreCase));

    private void OnNameChanged(object? sender, TextChangedEventArgs e)
    {
        // Only the naming flow shows the shore question. ShoreChoice reports null whenever this
        // panel is hidden.
        ShorePanel.IsVisible = NameEntry.IsVisible && LooksLikeShore(e.NewTextValue);
    }

    private void OnShoreChecked(object? sender, CheckedChangedEventArgs e)
    {
        // The label and the tile row are shown and hidden together.
        ShoreInitialLabel.IsVisible = ShoreInitialChoices.IsVisible = e.Value;
    }

    private void SelectShoreInitial(string value)
    {
        _shoreInitial = value;
        // Colours follow the theme at the moment of selection. A later theme change shows only
        // after the next selection.
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        foreach (var (tileValue, tile) in _shoreTiles)
        {
            var selected = tileValue == value;
            tile.BackgroundColor = selected
                ? Color.FromArgb(dark ? "#1F1810" : "#F5EDD8")
                : Colors.Transparent;
            tile.Stroke = Color.FromArgb(selected
                ? (dark ? "#C8A96E" : "#D97706")
                : (dark ? "#1A2240" : "#D0D8E8"));
        }
    }

    private void OnSettingsClicked(object? sender, EventArgs e)
    {
        // Opening system settings can throw on some platforms; the card stays as it is.
        try { AppInfo.Current.ShowSettingsUI(); } catch { /* best effort */ }
    }

    public void Show(DiscoveredShellyOverBle device)
    {
        _device = device;
        _problem = BleScanProblem.None;
        TitleLabel.Text = Strings.Get("ShellyProvisionPromptOverlay_NytShellyRelaeFundet");
        SettingsButton.IsVisible = false;
        SubtitleLabel.Text = "Fundet i nærheden: " + device.Model;
        NameEntry.IsVisible = true;
        ConfirmButton.IsVisible = true;
        BlockedLabel.IsVisible = false;
        SkipButton.Text = Strings.Get("ShellyProvisionPromptOverlay_IkkeNu");
        // Clearing the name also fires OnNameChanged, which hides the shore panel; the next line
        // makes sure of it.
        NameEntry.Text = "";
        ShorePanel.IsVisible = false;
        // Each new device starts with shore enabled and initial state "on".
        ShoreCheck.IsChecked = true;
        SelectShoreInitial("on");
        ErrorLabel.IsVisible = false;
        WifiPanel.IsVisible = false;
        SsidEntry.Text = "";
        WifiPasswordEntry.Text = "";
        // Also hides the busy panel left over from a previous device.
        SetBusy(false);

        IsVisible = true;
        this.FadeTo(1, 150);
        NameEntry.Focus();
    }

    /// <summary>
    /// Shown instead of <see cref="Show"/> when the background scan couldn't even look —
    /// no Bluetooth permission, or the radio is switched off — so the user knows why
    /// nothing turns up rather than being left guessing.
    /// </summary>
    public void ShowProblem(string message, BleScanProblem kind = BleScanProblem.Failed)
    {
        _device = null;
        _problem = kind;
        // The Settings affordance is only worth showing when it would actually get you
        // somewhere — on iOS the relevant screen isn't reachable from the app.
        switch (kind)
        {
            case BleScanProblem.NoPermission:
                TitleLabel.Text = Strings.Get("Ble_NoPermissionTitle");
                SubtitleLabel.Text = Strings.Get("Ble_Why");
                BlockedLabel.Text = Strings.Get(DeviceInfo.Platform == DevicePlatform.iOS
                                                || DeviceInfo.Platform == DevicePlatform.MacCatalyst
                    ? "Ble_NoPermissionHowIos" : "Ble_NoPermissionHowAndroid");
                // For a missing permission, Settings is offered on every platform.
                SettingsButton.IsVisible = true;
                break;
            case BleScanProblem.Off:
                TitleLabel.Text = Strings.Get("Ble_OffTitle");
                SubtitleLabel.Text = Strings.Get("Ble_Why");
                BlockedLabel.Text = Strings.Get(DeviceInfo.Platform == DevicePlatform.iOS
                                                || DeviceInfo.Platform == DevicePlatform.MacCatalyst
                    ? "Ble_OffHowIos" : "Ble_OffHowAndroid");
                // When the radio is off, the Settings button is offered only on Android.
                SettingsButton.IsVisible = DeviceInfo.Platform == DevicePlatform.Android;
                break;
            default:
                TitleLabel.Text = Strings.Get("ShellyProvisionPromptOverlay_NytShellyRelaeFundet");
                SubtitleLabel.Text = "Kunne ikke lede efter nye enheder";
                // Only this case shows the caller's message; the other two use fixed texts.
                BlockedLabel.Text = message;
                SettingsButton.IsVisible = false;
                break;
        }
        NameEntry.IsVisible = false;
        NameEntry.Text = "";
        BlockedLabel.IsVisible = true;
        ConfirmButton.IsVisible = false;
        WifiPanel.IsVisible = false;
        BusyPanel.IsVisible = false;
        ErrorLabel.IsVisible = false;
        // Nothing was found to skip — this just dismisses the card.
        SkipButton.Text = Strings.Get("ShellyProvisionPromptOverlay_Ok");
        SkipButton.IsEnabled = true;

        IsVisible = true;
        this.FadeTo(1, 150);
    }

    /// <summary>
    /// Warn about a device the scan spotted but the app can't add — a different brand entirely,
    /// or a Shelly the protocol doesn't reach. Without this the user just sees nothing happen
    /// and reasonably concludes the app is broken.
    /// </summary>
    public void ShowUnsupported(DiscoveredShellyOverBle device, string message)
    {
        _device = device;
        _problem = BleScanProblem.None;
        TitleLabel.Text = Strings.Get("ShellyProvisionPromptOverlay_NytShellyRelaeFundet");
        SettingsButton.IsVisible = false;
        SubtitleLabel.Text = "Fundet i nærheden: " + device.Model;
        BlockedLabel.Text = message;
        NameEntry.IsVisible = false;
        NameEntry.Text = "";
        BlockedLabel.IsVisible = true;
        ConfirmButton.IsVisible = false;
        WifiPanel.IsVisible = false;
        BusyPanel.IsVisible = false;
        ErrorLabel.IsVisible = false;
        SkipButton.Text = Strings.Get("ShellyProvisionPromptOverlay_Ok");
        SkipButton.IsEnabled = true;

        IsVisible = true;
        this.FadeTo(1, 150);
    }

    public void ShowError(string message)
    {
        // Re-enable the inputs so the user can correct the input and try again.
        SetBusy(false);
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }

    /// <summary>What the user typed into the Wi‑Fi fields, once asked for (null otherwise).</summary>
    public string? TypedSsid => WifiPanel.IsVisible ? SsidEntry.Text?.Trim() : null;
    /// <summary>
    /// The password is passed on exactly as typed, because spaces may be part of it; only the SSID
    /// is trimmed.
    /// </summary>
    public string? TypedPassword => WifiPanel.IsVisible ? WifiPasswordEntry.Text : null;

    /// <summary>
    /// Asks for the Wi‑Fi network and password; the user re‑presses Configure once
    /// they're filled in.
    /// </summary>
    public void AskForWifi(string? ssidGuess, string reason)
    {
        SetBusy(false);
        ErrorLabel.IsVisible = false;
        WifiReasonLabel.Text = reason;
        WifiPanel.IsVisible = true;
        // Only fill the guess into an empty field, so asking again keeps what the user already
        // typed.
        if (!string.IsNullOrWhiteSpace(ssidGuess) && string.IsNullOrWhiteSpace(SsidEntry.Text))
            SsidEntry.Text = ssidGuess;
        // Focus the first field that still needs input.
        if (string.IsNullOrWhiteSpace(SsidEntry.Text))
            SsidEntry.Focus();
        else
            WifiPasswordEntry.Focus();
    }

    public event EventHandler? Dismissed;

    /// <summary>
    /// async void, so this returns while the 150 ms fade is still running. IsVisible, _device and
    /// Dismissed change only after it ends, so Skipped is raised before Dismissed.
    /// </summary>
    public async void Close()
    {
        await this.FadeTo(0, 150);
        IsVisible = false;
        _device = null;
        Dismissed?.Invoke(this, EventArgs.Empty);
    }

    private void SetBusy(bool busy)
    {
        BusyPanel.IsVisible = busy;
        ConfirmButton.IsEnabled = !busy;
        SkipButton.IsEnabled = !busy;
        NameEntry.IsEnabled = !busy;
        SsidEntry.IsEnabled = !busy;
        WifiPasswordEntry.IsEnabled = !busy;
    }

    private void OnConfirmClicked(object? sender, EventArgs e)
    {
        // ShowProblem leaves no device, so a confirm then has nothing to report.
        if (_device is null) return;
        var name = NameEntry.Text?.Trim();
        // A name made only of spaces counts as empty; the trimmed name is what Confirmed carries.
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowError("Giv enheden et navn, så du kan kende den igen.");
            return;
        }
        ErrorLabel.IsVisible = false;
        // The card stays busy, with Confirm and Skip disabled, until ShowError, AskForWifi or Show
        // calls SetBusy(false) again.
        SetBusy(true);
        Confirmed?.Invoke(this, (_device, name));
    }

    private void OnSkipClicked(object? sender, EventArgs e)
    {
        // Copy the device before Close, which clears _device after its fade. Skipped fires only
        // when a device was shown, so the OK after ShowProblem just dismisses the card.
        var device = _device;
        Close();
        if (device is not null) Skipped?.Invoke(this, device);
    }
}
