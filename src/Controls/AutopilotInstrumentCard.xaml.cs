/*
 * Shows the autopilot's engaged state, mode and locked heading from a LiveDataStore, and offers
 * engage and disengage buttons that send commands through IApiClient. Refresh updates the labels,
 * colours and button outlines, and records the last engaged state that SendCommandAsync needs
 * before it will send. In remote sessions the buttons are hidden and taps and commands are
 * ignored. FitStatus resizes the status text whenever the card, the label or the text changes.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

public partial class AutopilotInstrumentCard : ContentView, IInstrumentCard
{
    private static readonly Color EngagedStroke = Color.FromArgb("#6BC97A");
    private static readonly Color NeutralStrokeDark = Color.FromArgb("#3D3018");
    private static readonly Color NeutralStrokeLight = Color.FromArgb("#D4A84A");

    private readonly IApiClient _api;
    private readonly RemoteConnectionState _remote;
    /// <summary>
    /// Stays null until Refresh sees a known engaged state, and commands are refused while it is
    /// null.
    /// </summary>
    private bool? _lastEngaged;
    /// <summary>
    /// Blocks overlapping commands, and the finally block clears it even if the call throws.
    /// </summary>
    private bool _sending;

    public event EventHandler? OpenRequested;

    public AutopilotInstrumentCard(IApiClient api, RemoteConnectionState remote)
    {
        InitializeComponent();
        _api = api;
        _remote = remote;

        StatusLabel.SizeChanged += (_, _) => FitStatus();
        SizeChanged += (_, _) => FitStatus();
    }

    // Scales the status text down when it would collide with the engage/disengage column.
    private void FitStatus()
    {
        // For example, a width of 300 with a visible 80-wide button column leaves 300 - 100 - 40 =
        // 160.
        var available = Width - (ButtonsColumn.IsVisible ? ButtonsColumn.Width + 20 : 0) - 40;
        if (available <= 0) return;

        var chars = Math.Max(4, StatusLabel.Text?.Length ?? 4);
        const double bold = 0.62;
        // Treats each character as about 0.62 of the font size wide, so 160 / (10 × 0.62) ≈ 25.8
        // for ten characters, then clamps the result to 16–28.
        var fontSize = Math.Clamp(available / (chars * bold), 16.0, 28.0);
        // Skips changes under half a point, because setting FontSize can resize the label and run
        // this method again through SizeChanged.
        if (Math.Abs(StatusLabel.FontSize - fontSize) > 0.5)
            StatusLabel.FontSize = fontSize;
    }

    private void OnStatusTapped(object? sender, TappedEventArgs e)
    {
        if (_remote.IsRemote) return;
        OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Refresh(LiveDataStore store)
    {
        ButtonsColumn.IsVisible = !_remote.IsRemote;

        var engaged = store.Autopilot?.Engaged;
        _lastEngaged = engaged;

        // A locked heading is shown only while the autopilot is engaged.
        double? lockedHeading = engaged == true ? store.Autopilot?.LockedHeadingDegrees : null;
        HeadingLabel.Text = lockedHeading.HasValue
            ? Strings.Format("Autopilot_LockedHeading", Math.Round(lockedHeading.Value).ToString("0"))
            : "";
        HeadingLabel.IsVisible = lockedHeading.HasValue;

        // No engaged state known but an unsupported autopilot was found: name it and hide the buttons.
        if (engaged == null)
        {
            var unsupported = store.Autopilot?.Unsupported;
            if (unsupported is { Count: > 0 })
            {
                var u = unsupported[0];
                var device = $"{u.Manufacturer} {u.Model}".Trim();
                // Falls back to the device type, then to "Autopilot", when the manufacturer and
                // model are both blank.
                HeadingLabel.Text = Strings.Format("Autopilot_UnsupportedFound", device.Length > 0 ? device : (u.DeviceType ?? "Autopilot"));
                HeadingLabel.IsVisible = true;
                ButtonsColumn.IsVisible = false;
            }
        }

        var darkMode = Application.Current?.RequestedTheme == AppTheme.Dark;
        if (engaged == null)
        {
            StatusLabel.Text = "--";
            StatusLabel.TextColor = Color.FromArgb(darkMode ? "#E8EDF5" : "#0F1A2E");
        }
        else
        {
            StatusLabel.Text = StatusText(store.Autopilot);
            StatusLabel.TextColor = engaged.Value ? EngagedStroke : Color.FromArgb(darkMode ? "#E8EDF5" : "#0F1A2E");
        }

        var neutralStroke = darkMode ? NeutralStrokeDark : NeutralStrokeLight;
        EngageButton.Stroke = engaged == true ? EngagedStroke : neutralStroke;
        // A null state leaves both buttons neutral.
        DisengageButton.Stroke = engaged == false ? EngagedStroke : neutralStroke;

        FitStatus();
    }

    public static string StatusText(AutopilotStatus a)
    {
        var mode = a.Mode;
        // Refresh calls this only when Engaged is non-null, so its argument is never null there.
        if (string.IsNullOrEmpty(mode))
            return Strings.Get(a.Engaged == true ? "Autopilot_Mode_auto" : "AutopilotInstrumentCard_Standby");
        // The mode names the resource key, so "nav" looks up "Autopilot_Mode_nav".
        return Strings.Get("Autopilot_Mode_" + mode);
    }

    private async void OnEngageTapped(object? sender, TappedEventArgs e) => await SendCommandAsync(engage: true);
    private async void OnDisengageTapped(object? sender, TappedEventArgs e) => await SendCommandAsync(engage: false);

    private async Task SendCommandAsync(bool engage)
    {
        if (_sending || _lastEngaged == null || _remote.IsRemote) return;
        _sending = true;
        SendingLabel.Text = Strings.Get("Autopilot_Sending");
        SendingLabel.IsVisible = true;
        try
        {
            var ok = await _api.SetAutopilotEngagedAsync(engage);
            // On success the sending label disappears; on failure it shows the outcome text for
            // three seconds.
            SendingLabel.IsVisible = !ok;
            if (!ok)
            {
                SendingLabel.Text = AutopilotOutcomeText.For(_api.LastAutopilotOutcome);
                // Not awaited, so _sending clears at once and the label hides later on its own.
                _ = HideSendingLabelAfterDelayAsync();
            }
        }
        finally
        {
            _sending = false;
        }
    }

    private async Task HideSendingLabelAfterDelayAsync()
    {
        await Task.Delay(3000);
        SendingLabel.IsVisible = false;
    }
}
