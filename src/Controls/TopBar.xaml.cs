using Seltabex.Display.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Controls;

/// <summary>Top row / header of the Display chrome: logo or back header, title and
/// subtitle, the remote-dongle status/button, and the assistant and theme buttons.
/// Dumb view: every action is raised as an event; the owning page performs it.</summary>
public partial class TopBar : ContentView
{
    /// <summary>Below this content width (DIP) we treat the window as a phone: the
    /// logo shrinks and the title stack is hidden.</summary>
    private const double PhoneBreakpointDip = 600;

    /// <summary>Map-hero floating mode: no bar background; the logo, title and back
    /// header are hidden.</summary>
    private bool _floating;

    /// <summary>Back-header title (a phase/model name) — null on the normal header.</summary>
    private string? _backTitle;

    /// <summary>⛵ boat name (configured) — title while set.</summary>
    private string? _boatName;

    /// <summary>Configured device name — title when no boat is named, else subtitle.</summary>
    private string? _deviceName;

    public event EventHandler? ThemeToggleRequested;
    public event EventHandler? SettingsRequested;

    private string _title = "";

    public TopBar()
    {
        // Must run first: it creates ThemeToggleBtn, LogoImage and the other named elements that
        // the wiring below uses.
        InitializeComponent();

        // Tap = theme cycle; hold = night-mode toggle.
        TapOrHold.Attach(ThemeToggleBtn,
            () => ThemeToggleRequested?.Invoke(this, EventArgs.Empty),
            () => NightModeToggleRequested?.Invoke(this, EventArgs.Empty));

        // Night mode can flip while the header is showing: re-show the subtitle with
        // (or without) its night line. ShowTitle touches MAUI labels, so marshal it.
        NightMode.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(ShowTitle);

        // Phone vs desktop logo: below the breakpoint the compact 50 DIP logo.
        SizeChanged += (_, _) =>
        {
            // Width is not positive before the first layout pass. While floating, resizes are
            // ignored, so the logo height stays at its last non-floating value until a resize
            // after floating ends.
            if (Width <= 0 || _floating)
            {
                return;
            }

            LogoImage.HeightRequest = Width < PhoneBreakpointDip ? 50 : 72;
            ApplyBack(); // title stack follows the breakpoint
        };
    }

    /// <summary>Map-hero mode: no bar background, buttons float over the map.</summary>
    public void SetFloating(bool floating)
    {
        // Re-applying the same mode would only recompute the same visibility, padding and
        // background.
        if (_floating == floating)
        {
            return;
        }

        _floating = floating;
        ApplyBack(); // floating hides the back header and logo; waking restores them

        // The theme is read only at this call, so the solid background matches whichever theme was
        // active when floating ended.
        BarGrid.BackgroundColor = floating
            ? Microsoft.Maui.Graphics.Colors.Transparent
            : Application.Current?.RequestedTheme == AppTheme.Light
                ? Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF")
                : Microsoft.Maui.Graphics.Color.FromArgb("#0D1024"); // tab = page bg
    }

    /// <summary>The ‹ back chip was tapped.</summary>
    public event EventHandler? BackRequested;

    /// <summary>Promote the header to a back bar (title = the phase/model name)
    /// — or back to the normal logo header (null).</summary>
    public void SetBack(string? title)
    {
        _backTitle = title;
        BackTitle.Text = title ?? "";
        ApplyBack();
    }

    /// <summary>Whether the back header is showing.</summary>
    public bool BackShown => BackHeader.IsVisible;

    private void ApplyBack()
    {
        // The back header needs a title and a non-floating bar. SetBack while floating is
        // remembered and appears once floating ends.
        bool back = _backTitle != null && !_floating; // floating hides it
        BackHeader.IsVisible = back;
        LogoImage.IsVisible = !_floating && !back; // the back header replaces the logo
        // Back mode hides the action buttons, so the back chip is the only control in the bar.
        ActionsGroup.IsVisible = !back;
        // Before layout Width is not positive, so the title stack stays hidden until SizeChanged
        // calls this again.
        TitleStack.IsVisible = !back && !_floating && Width >= PhoneBreakpointDip;

        // Compact padding while floating, taller for the back header.
        BarGrid.Padding = _floating
            ? new Microsoft.Maui.Thickness(12, 8)
            : back
                ? new Microsoft.Maui.Thickness(16, 14)
                : new Microsoft.Maui.Thickness(24, 2);
    }

    private void OnBackTapped(object sender, TappedEventArgs e) =>
        BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Header title; setting it refreshes the title labels.</summary>
    public string Title
    {
        get => _title;
        set { _title = value ?? ""; ShowTitle(); }
    }

    /// <summary>Title = ⛵ boat (or the device name); subtitle = the device name
    /// (when a boat is named) and/or the night-mode line.</summary>
    private void ShowTitle()
    {
        // Boat "Aurora", device "Nav1", night on gives title "Aurora" and subtitle "Nav1 · <night
        // line>". With no boat, the title is "Nav1" and the subtitle is just the night line.
        TitleLabel.Text = _boatName ?? _deviceName ?? "";
        string?[] sub =
        [
            _boatName != null ? _deviceName : null,
            NightMode.IsOn ? Core.Strings.Get("TopBar_NightMode") : null,
        ];
        SubtitleLabel.Text = string.Join(" · ", sub.Where(s => !string.IsNullOrWhiteSpace(s)));
        // An empty subtitle is hidden so it takes no row height.
        SubtitleLabel.IsVisible = SubtitleLabel.Text.Length > 0;
    }

    /// <summary>⛵ boat name + device name shown in the header.</summary>
    public void SetIdentity(string? boatName, string? deviceName)
    {
        // Whitespace-only names count as unset, so the title falls back to the device name, then
        // to "".
        _boatName = string.IsNullOrWhiteSpace(boatName) ? null : boatName.Trim();
        _deviceName = string.IsNullOrWhiteSpace(deviceName) ? null : deviceName.Trim();
        ShowTitle();
    }

    /// <summary>Remote-dongle status line + its (Connect / Disconnect) button.</summary>
    public void SetRemote(string status, string buttonText)
    {
        RemoteLabel.Text = status ?? "";
        // A null or empty status hides the label instead of leaving a blank line.
        RemoteLabel.IsVisible = !string.IsNullOrEmpty(status);
        RemoteButton.Text = buttonText ?? "";
        RemoteButton.IsVisible = !string.IsNullOrEmpty(buttonText);
    }

    /// <summary>The remote-dongle button was clicked.</summary>
    public event EventHandler? RemoteButtonClicked;

    private void OnRemoteButtonClicked(object? sender, EventArgs e) =>
        RemoteButtonClicked?.Invoke(this, EventArgs.Empty);

    public void UpdateThemeIcon(AppTheme theme)
    {
        // The toggle shows the theme you'd switch to: in dark mode the sun icon,
        // otherwise the moon icon.
        ThemeToggleIcon.Text = theme == AppTheme.Dark ? "☀️" : "🌙";
    }

    /// <summary>Long-press on the ☀/🌙 — the night mode toggle.</summary>
    public event EventHandler? NightModeToggleRequested;

    private void OnSettingsTapped(object sender, TappedEventArgs e) =>
        SettingsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>The assistant button was tapped.</summary>
    public event EventHandler? AssistantRequested;

    private void OnAssistantTapped(object sender, TappedEventArgs e) =>
        AssistantRequested?.Invoke(this, EventArgs.Empty);
}
