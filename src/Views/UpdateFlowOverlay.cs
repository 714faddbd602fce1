/*
 * Shows a modal card that walks the user through one of three jobs (device software install, app
 * download and install, diagnostics upload) as a checklist of steps whose markers move from
 * waiting to running to done or failed. Each public Run method calls Begin first, which cancels
 * any earlier run, clears the card and creates a fresh CancellationTokenSource. The method then
 * adds steps and awaits IApiClient calls or helper tasks, and ends through Finish with a tinted
 * message and a Close button. The buttons are driven by shared fields: _startChoice holds a
 * pending start decision, and Close cancels the token that every polling loop checks. Closed
 * reports _changed so the caller knows whether software was touched.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Views;

/// <summary>
/// Full-screen progress dialog for the update flows: app, device and error report.
/// It reports the four live states - waiting, running, done, error - as a checklist
/// instead of a blank busy screen.
/// </summary>
public sealed class UpdateFlowOverlay : ContentView
{
    /// <summary>
    /// Also true when there is no current Application, because null never equals AppTheme.Light;
    /// the palette then falls back to the dark colors.
    /// </summary>
    private static bool Dark => Application.Current?.RequestedTheme != AppTheme.Light;

    /// <summary>
    /// Each color is a computed property, so every read picks the current theme. ApplyTheme at each
    /// Begin, and every Step state change, therefore repaint with whatever theme is active at that
    /// moment.
    /// </summary>
    private static Color Gold => Dark ? Color.FromArgb("#C8A96E") : Color.FromArgb("#D97706");
    private static Color Text => Dark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#0F1A2E");
    private static Color Muted => Dark ? Color.FromArgb("#8A94A6") : Color.FromArgb("#5A6373");
    private static Color Red => Dark ? Color.FromArgb("#F08A84") : Color.FromArgb("#B42318");
    private static Color Faint => Dark ? Color.FromArgb("#2A3550") : Color.FromArgb("#C8D0E0");
    private static Color CardBg => Dark ? Color.FromArgb("#0F1428") : Colors.White;
    private static Color CardStroke => Dark ? Color.FromArgb("#24304F") : Color.FromArgb("#D8DFEA");
    private static Color PanelBg => Dark ? Color.FromArgb("#0A0F1F") : Color.FromArgb("#F3F5F9");
    private static Color GoldSoft => Dark ? Color.FromArgb("#2A2213") : Color.FromArgb("#FBF1DE");

    /// <summary>
    /// The local flow gives the restart up to 90 s to show, then allows up to 5 minutes from that
    /// point for the device to answer again. The remote flow watches for 10 minutes in total before
    /// giving up quietly.
    /// </summary>
    private static readonly TimeSpan ReconnectTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RestartWindow = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan RemoteWatch = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Upper bound for the card width; the SizeChanged handler lowers it on narrow windows.
    /// </summary>
    private const double CardWidth = 560;
    /// <summary>
    /// Path mini-language strings parsed by PathGeometryConverter; Begin swaps the icon between the
    /// two depending on the flow.
    /// </summary>
    private const string UpdateGlyph = "M12,3 L12,15 M6.5,9.5 L12,15 L17.5,9.5 M5,20 L19,20";
    private const string DiagnoseGlyph = "M2,12 L7,12 L9.5,6 L13.5,18 L16,12 L22,12";

    /// <summary>
    /// Source of every install, version, build and report call, and of LastError, which Reason
    /// appends to failure texts.
    /// </summary>
    private readonly IApiClient _api;
    private readonly Label _title;
    private readonly Label _versions;
    private readonly Label _intro;
    private readonly VerticalStackLayout _steps;
    private readonly ProgressBar _progress;
    private readonly Label _progressText;
    private readonly Label _message;
    private readonly Button _secondary;
    private readonly Button _primary;
    private readonly Border _card;
    private readonly Border _icon;
    private readonly Microsoft.Maui.Controls.Shapes.Path _iconPath;
    private readonly Border _versionPill;
    private readonly Border _messageBox;
    private readonly Border _stepsPanel;
    private readonly Grid _buttons;

    /// <summary>
    /// Non-null only while AskToStartAsync waits for a decision; OnPrimary and OnSecondary use it
    /// to tell "start" and "cancel" clicks apart from a plain close.
    /// </summary>
    private TaskCompletionSource<bool>? _startChoice;
    /// <summary>
    /// Kept in a field so the remote watch loop can call it; when null that loop only waits out its
    /// time.
    /// </summary>
    private Func<Task<(string Target, UpdateRequestInfo? Request)?>>? _pollRemote;
    /// <summary>
    /// One source per run: Begin cancels the previous one and makes a new one, and Close cancels it
    /// so the running loops stop.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Reset by Begin and set only once the user agrees to a device install, so app updates and
    /// diagnostics always report false through Closed.
    /// </summary>
    private bool _changed;

    /// <summary>
    /// Raised when the user closes the dialog. True when the installed app or
    /// device software changed, so the caller knows to refresh its versions.
    /// </summary>
    public event EventHandler<bool>? Closed;

    /// <summary>
    /// Builds the whole visual tree once; the same controls are reused by every run, with Begin and
    /// the Run methods only changing text, visibility and colors.
    /// </summary>
    public UpdateFlowOverlay(IApiClient api)
    {
        _api = api;
        // Stays hidden until Begin fades it in.
        IsVisible = false;
        BackgroundColor = Color.FromArgb("#D9070B18");

        // The icon geometry set here is replaced on each Begin, so this initial value only matters
        // before the first run.
        _iconPath = new Microsoft.Maui.Controls.Shapes.Path
        {
            Data = (Microsoft.Maui.Controls.Shapes.Geometry)new Microsoft.Maui.Controls.Shapes.PathGeometryConverter().ConvertFromInvariantString(UpdateGlyph)!,
            Stroke = Gold,
            StrokeThickness = 2,
            StrokeLineCap = Microsoft.Maui.Controls.Shapes.PenLineCap.Round,
            StrokeLineJoin = Microsoft.Maui.Controls.Shapes.PenLineJoin.Round,
            WidthRequest = 24,
            HeightRequest = 24,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        _icon = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Ellipse(),
            Stroke = Gold,
            StrokeThickness = 1.5,
            BackgroundColor = GoldSoft,
            WidthRequest = 56,
            HeightRequest = 56,
            HorizontalOptions = LayoutOptions.Center,
            Content = _iconPath
        };

        _title = new Label
        {
            FontFamily = "Outfit",
            FontAttributes = FontAttributes.Bold,
            FontSize = 22,
            TextColor = Text,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        };

        _versions = new Label
        {
            FontFamily = "DMMonoLight",
            FontSize = 16,
            TextColor = Gold
        };
        // A CornerRadius larger than half the height gives fully rounded ends; Begin hides the
        // pill when the versions text is empty.
        _versionPill = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = 99
            },
            Stroke = Gold.WithAlpha(0.45f),
            StrokeThickness = 1,
            BackgroundColor = GoldSoft,
            Padding = new Thickness(16, 6),
            HorizontalOptions = LayoutOptions.Center,
            Content = _versions
        };

        _intro = new Label
        {
            FontFamily = "Outfit",
            FontSize = 14,
            TextColor = Muted,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
            Margin = new Thickness(8, 4, 8, 0)
        };

        _steps = new VerticalStackLayout { Spacing = 16 };

        // The bar and its text stay hidden except during the app download, where the progress
        // callback updates them.
        _progress = new ProgressBar
        {
            ProgressColor = Gold,
            HeightRequest = 6,
            IsVisible = false,
            Margin = new Thickness(36, 0, 0, 0)
        };
        _progressText = new Label
        {
            FontFamily = "DMMonoLight",
            FontSize = 12,
            TextColor = Muted,
            IsVisible = false,
            Margin = new Thickness(36, 0, 0, 0)
        };

        // Sunken panel behind the checklist (mockup .sunken).
        _stepsPanel = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = 12
            },
            StrokeThickness = 0,
            BackgroundColor = PanelBg,
            Padding = new Thickness(20, 18),
            Margin = new Thickness(0, 8, 0, 0),
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children = { _steps, _progress, _progressText }
            }
        };

        _message = new Label
        {
            FontFamily = "Outfit",
            FontSize = 14,
            TextColor = Text,
            LineBreakMode = LineBreakMode.WordWrap
        };
        // Its colors are set by ShowMessage each time it becomes visible, so none are given here.
        _messageBox = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = 10
            },
            StrokeThickness = 1,
            Padding = new Thickness(16, 12),
            IsVisible = false,
            Content = _message
        };

        // Neutral outline - Cancel/Close is a low-key action (mockup), not a red button.
        _secondary = new Button
        {
            Text = Strings.Get("Common_Cancel"),
            FontFamily = "Outfit",
            FontSize = 15,
            BackgroundColor = Colors.Transparent,
            BorderWidth = 1,
            BorderColor = Faint,
            TextColor = Muted,
            CornerRadius = 10,
            HeightRequest = 50
        };
        // The secondary button only acts while a start decision is pending; see OnSecondary.
        _secondary.Clicked += (_, _) => OnSecondary();

        _primary = new Button
        {
            FontFamily = "Outfit",
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            BackgroundColor = Gold,
            TextColor = Colors.White,
            CornerRadius = 10,
            HeightRequest = 50
        };
        // The primary button either confirms a pending start or closes the dialog; see OnPrimary.
        _primary.Clicked += (_, _) => OnPrimary();

        // Two equal columns; LayoutButtons moves the primary button to span both when it is alone.
        _buttons = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 12,
            Margin = new Thickness(0, 10, 0, 0)
        };
        _buttons.Add(_secondary, 0, 0);
        _buttons.Add(_primary, 1, 0);

        _card = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = 20
            },
            BackgroundColor = CardBg,
            Stroke = CardStroke,
            StrokeThickness = 1,
            WidthRequest = CardWidth,
            Padding = new Thickness(32, 30, 32, 28),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = new VerticalStackLayout
            {
                Spacing = 12,
                Children = { _icon, _title, _versionPill, _intro, _stepsPanel, _messageBox, _buttons }
            }
        };

        // On narrow windows the card shrinks to the available width (min() below).
        SizeChanged += (_, _) =>
        {
            // Width is 0 before the first layout pass, so that case is skipped. Example: a window
            // width of 400 gives min(560, 368) = 368; a width of 800 keeps 560.
            if (Width > 0)
                _card.WidthRequest = Math.Min(CardWidth, Width - 32);
        };

        // The first child fills the grid behind the centered card.
        Content = new Grid
        {
            Children =
            {
                // Dims and blocks the screen behind the dialog.
                new BoxView { BackgroundColor = Colors.Transparent },
                _card
            }
        };
    }

    /// <summary>
    /// Re-reads every theme-dependent color property and pushes it onto the long-lived controls,
    /// since those were only colored once in the constructor.
    /// </summary>
    private void ApplyTheme()
    {
        _card.BackgroundColor = CardBg;
        _card.Stroke = CardStroke;
        _stepsPanel.BackgroundColor = PanelBg;
        _icon.Stroke = Gold;
        _icon.BackgroundColor = GoldSoft;
        _iconPath.Stroke = Gold;
        _versionPill.Stroke = Gold.WithAlpha(0.45f);
        _versionPill.BackgroundColor = GoldSoft;
        _title.TextColor = Text;
        _versions.TextColor = Gold;
        _intro.TextColor = Muted;
        _progress.ProgressColor = Gold;
        _progressText.TextColor = Muted;
        _message.TextColor = Text;
        _secondary.BorderColor = Faint;
        _secondary.TextColor = Muted;
        _primary.BackgroundColor = Gold;
    }

    /// <summary>With a single button (the final close button) it spans the whole card width.</summary>
    private void LayoutButtons()
    {
        // Secondary always sits in column 0; when both buttons show, primary takes column 1,
        // otherwise it moves to column 0 and spans both.
        bool both = _secondary.IsVisible && _primary.IsVisible;
        Grid.SetColumn(_primary, both ? 1 : 0);
        Grid.SetColumnSpan(_primary, both ? 1 : 2);
    }

    /// <summary>
    /// Installs a device software version over Wi-Fi and watches it restart. Starts,
    /// as local installs do, only when the user says so.
    /// The device keeps serving while it installs; the new software swaps in on the
    /// next start, so version checks run every few seconds until the box either drops
    /// off or answers with the new version - that tells the user whether to hurry to
    /// the device or can wait.
    /// </summary>
    /// <param name="remote">The install is ordered from abroad: the box fetches the
    /// software from the manufacturer itself, so there is no reconnect to wait for -
    /// only the order and then the device visiting.</param>
    /// <param name="pollRemote">Looks up the boat's outstanding boat-update request;
    /// returns null when it cannot be looked up.</param>
    public async Task RunDeviceUpdateAsync(string installed, string target, bool remote,
        Func<Task<(string Target, UpdateRequestInfo? Request)?>>? pollRemote)
    {
        // Stored before the run so RemoteDeviceUpdateAsync can reach it through the field.
        _pollRemote = pollRemote;
        // A blank installed version is shown as "?" in the pill rather than as an empty slot.
        Begin(Strings.Get("UpdateFlow_TitleDevice"),
            Strings.Format("UpdateFlow_Versions", string.IsNullOrWhiteSpace(installed) ? "?" : installed, target),
            Strings.Get(remote ? "UpdateFlow_DeviceIntroRemote" : "UpdateFlow_DeviceIntro"));

        // Returns false only through OnSecondary, which has already closed the dialog, so nothing
        // else is left to do here.
        if (!await AskToStartAsync(Strings.Get("UpdateFlow_Start")))
            return;

        _intro.IsVisible = false;
        // Set right after the user confirms, even if the install later fails, so the caller
        // refreshes its versions on close.
        _changed = true;

        if (remote)
            await RemoteDeviceUpdateAsync(target);
        else
            await LocalDeviceUpdateAsync(target);
    }

    /// <summary>
    /// Runs four steps in order. It sends the install order, then polls the version every 2 s for
    /// up to RestartWindow to see whether the device dropped off or already reports the target. It
    /// then polls every 3 s until the device answers again, with ReconnectTimeout as the limit.
    /// Finally it compares the reported version with target.
    /// </summary>
    private async Task LocalDeviceUpdateAsync(string target)
    {
        // Begin has always run before this point, so the token source exists.
        var ct = _cts!.Token;
        var install = AddStep(Strings.Format("UpdateFlow_StepInstall", target));
        var restart = AddStep(Strings.Get("UpdateFlow_StepRestart"));
        var reconnect = AddStep(Strings.Get("UpdateFlow_StepReconnect"));
        var running = AddStep(Strings.Format("UpdateFlow_StepRunning", target));

        install.Active();
        var result = await _api.InstallUpdateAsync(target, ct);
        // Null means no usable answer at all; Reason appends the client's last error text if there
        // is one.
        if (result == null)
        {
            install.Failed();
            Finish(Strings.Get("Settings_InstallFailed") + Reason(), true);
            return;
        }
        // A failure whose message equals the "no answer" text is not treated as a failure: the
        // order may still be running on the device, so the flow continues with a note on the step.
        if (!result.Success && result.Message != Strings.Get("Api_InstallNoAnswer"))
        {
            install.Failed();
            Finish(result.Message ?? Strings.Get("Settings_InstallFailed"), true);
            return;
        }

        // The order is out. The box has been given time and may answer right away
        // (already restarted) - then there is nothing left to wait for. Otherwise the
        // install takes about as long as the restart itself, so first hold off
        // entirely and only then watch for the software to change.
        install.Detail(result.Success ? null : Strings.Get("UpdateFlow_InstallStillRunning"));
        install.Done();
        // From here on the dialog offers Close instead of Cancel; closing cancels the token and
        // ends the polling below.
        AllowClose();

        restart.Active();
        var started = DateTime.UtcNow;
        bool sawDown = false;
        string? version = null;

        // Ends on timeout or cancellation, or through the breaks below; version keeps the last
        // reading for the reconnect phase.
        while (DateTime.UtcNow - started < RestartWindow && !ct.IsCancellationRequested)
        {
            version = await _api.GetDeviceVersionAsync(ct);
            // No version means the device stopped answering, i.e. it is restarting, so the flow
            // moves on to waiting for it to come back.
            if (version == null)
            {
                sawDown = true;
                break;
            }
            // Already on the target without being seen down; the reconnect loop will then exit on
            // its first check.
            if (version == target)
                break;

            // Delay swallows cancellation, so a close ends the wait early and the loop condition
            // then stops the loop.
            await Delay(TimeSpan.FromSeconds(2), ct);
        }

        restart.Done();
        reconnect.Active();
        started = DateTime.UtcNow;

        while (!ct.IsCancellationRequested)
        {
            // Covers the case where the restart phase already saw the target version.
            if (!sawDown && version == target)
                break;

            version = await _api.GetDeviceVersionAsync(ct);
            // After a drop, any answer ends the wait and the final check judges the version.
            // Without a drop, only the target version counts, so an old version keeps the loop
            // waiting until the timeout.
            if (version != null && (sawDown || version == target))
                break;

            reconnect.Detail(Strings.Format("UpdateFlow_Elapsed", Elapsed(started)));

            // Example: polling since 0:00 with no qualifying answer, at 5:03 the elapsed time
            // exceeds five minutes, the step is marked failed and the run ends.
            if (DateTime.UtcNow - started > ReconnectTimeout)
            {
                reconnect.Failed();
                Finish(Strings.Get("UpdateFlow_DeviceNoContact"), true);
                return;
            }

            await Delay(TimeSpan.FromSeconds(3), ct);
        }

        // A cancelled run comes from Close or a new Begin; the dialog is going away or reused, so
        // no result is shown.
        if (ct.IsCancellationRequested)
            return;

        reconnect.Detail(null);
        reconnect.Done();

        // A device that came back on another version gets its actual version written into the last
        // step, which is then marked failed.
        if (version == target)
        {
            running.Done();
            Finish(Strings.Get("UpdateFlow_DeviceDone"), false);
        }
        else
        {
            running.Text(Strings.Format("UpdateFlow_StepRunning", version ?? "?"));
            running.Failed();
            Finish(Strings.Format("UpdateFlow_DeviceWrongVersion", version ?? "?", target), true);
        }
    }

    /// <summary>
    /// Sends the order, then every 10 s asks pollRemote about the outstanding request for up to
    /// RemoteWatch. It finishes as done when the reported target matches, as failed when the
    /// request status is "Failed", and otherwise shows the request description as step detail.
    /// </summary>
    private async Task RemoteDeviceUpdateAsync(string target)
    {
        var ct = _cts!.Token;
        var order = AddStep(Strings.Get("UpdateFlow_StepOrder"));
        var fetch = AddStep(Strings.Format("UpdateFlow_StepBoatFetches", target));
        var running = AddStep(Strings.Format("UpdateFlow_StepRunning", target));

        // The user can close the dialog here. From now on it only watches; the box
        // fetches and restarts on its own.
        AllowClose();

        order.Active();
        var result = await _api.InstallUpdateAsync(target, ct);
        // Unlike the local flow, any unsuccessful result ends the run here, because there is no
        // reconnect phase that could confirm a late install.
        if (result == null || !result.Success)
        {
            order.Failed();
            Finish(result?.Message ?? Strings.Get("Settings_InstallFailed") + Reason(), true);
            return;
        }
        order.Done();

        // Shown as a non-error note while the watch continues, so the user knows closing will not
        // stop the install.
        ShowMessage(Strings.Get("UpdateFlow_RemoteClosable"), false);
        fetch.Active();

        var started = DateTime.UtcNow;
        // The wait comes first in each pass, so the first lookup happens about 10 s after the
        // order.
        while (!ct.IsCancellationRequested && DateTime.UtcNow - started < RemoteWatch)
        {
            await Delay(TimeSpan.FromSeconds(10), ct);
            if (ct.IsCancellationRequested)
                return;

            // Without a lookup function, and on a failed lookup (null), the pass is skipped and
            // the loop just keeps waiting until RemoteWatch runs out.
            if (_pollRemote == null)
                continue;
            var state = await _pollRemote();
            if (state == null)
                continue;

            // The target comparison ignores case; a match means the device reports the new
            // software, so both remaining steps are marked done together.
            if (string.Equals(state.Value.Target, target, StringComparison.OrdinalIgnoreCase))
            {
                fetch.Detail(null);
                fetch.Done();
                running.Done();
                Finish(Strings.Get("UpdateFlow_DeviceDone"), false);
                return;
            }

            // The status is compared to "Failed" exactly, so a different casing is treated like
            // any other in-progress status.
            if (state.Value.Request?.Status == "Failed")
            {
                fetch.Failed();
                Finish(SettingsViewModel.DescribeRemoteRequest(state.Value.Request, state.Value.Target), true);
                return;
            }

            // The step detail always shows the latest request description, so the user sees each
            // state change while waiting.
            fetch.Detail(SettingsViewModel.DescribeRemoteRequest(state.Value.Request, state.Value.Target));
        }

        // Reached after RemoteWatch without a result; this is shown as a neutral note, not an
        // error, since the order may still complete.
        Finish(Strings.Get("UpdateFlow_RemoteClosable"), false);
    }

    /// <summary>Updates the installed app over the Display's server: download, then system installer.</summary>
    public async Task RunAppUpdateAsync(bool remote)
    {
        // The pill first shows only the installed version; after the check it is replaced with
        // "installed → latest".
        Begin(Strings.Get("UpdateFlow_TitleApp"), AppInfo.Current.VersionString, "");
        _intro.IsVisible = false;
        // Download + install hand-off do not need the device - the user may leave.
        AllowClose();

        // Begin has just created the token source.
        var ct = _cts!.Token;
        var check = AddStep(Strings.Get("UpdateFlow_StepCheck"));
        check.Active();

        var info = await _api.GetLatestAppBuildAsync(ct);
        // Null means the build query got no answer; the error text depends on whether the app is
        // working remotely or through the device.
        if (info == null)
        {
            check.Failed();
            Finish(Strings.Get(remote ? "Settings_AppVersionFetchFailed" : "Settings_DeviceUnreachable") + Reason(), true);
            return;
        }
        // A build counts as usable only if it is marked available and has both a download URL and
        // a version; otherwise the server's own message is preferred.
        if (!info.Available || string.IsNullOrWhiteSpace(info.DownloadUrl) || string.IsNullOrWhiteSpace(info.Version))
        {
            check.Failed();
            Finish(info.Message ?? Strings.Get("Settings_NoAppVersion"), true);
            return;
        }
        check.Done();
        _versions.Text = Strings.Format("UpdateFlow_Versions", AppInfo.Current.VersionString, info.Version);

        // Equal versions (case-insensitive) end the flow as a success without downloading.
        if (string.Equals(AppInfo.Current.VersionString, info.Version, StringComparison.OrdinalIgnoreCase))
        {
            Finish(Strings.Format("Settings_AlreadyNewest", info.Version), false);
            return;
        }

        var download = AddStep(Strings.Format("UpdateFlow_StepDownload", info.Version));
        var open = AddStep(Strings.Get("UpdateFlow_StepOpenInstaller"));
        download.Active();

        // Example: SizeBytes 5,242,880 gives 5.0 MB; the figure is fixed for the whole download
        // while the percentage changes.
        double mb = info.SizeBytes / 1024d / 1024d;
        string sizeMb = mb.ToString("0.0");
        _progress.Progress = 0;
        _progress.IsVisible = _progressText.IsVisible = true;
        _progressText.Text = Strings.Format("UpdateFlow_DownloadProgress", 0, sizeMb);

        // Progress<T> reports through the synchronization context captured when it is created
        // here. Each report p from 0 to 100 maps to a bar value of p/100, e.g. 37 becomes 0.37.
        var downloadProgress = new Progress<int>(p =>
        {
            _progress.Progress = p / 100d;
            _progressText.Text = Strings.Format("UpdateFlow_DownloadProgress", p, sizeMb);
        });

        // failure is only used in the default branch, as the reason for a failed download.
        var (outcome, failure) = await AppPackageInstaller.DownloadAndInstallAsync(
            info.DownloadUrl, info.Version, info.SizeBytes, downloadProgress, ct);

        // Hidden before the outcome is shown; Finish hides them too, but this covers every branch.
        _progress.IsVisible = _progressText.IsVisible = false;

        // Started, NeedsPermission and SignatureMismatch all mean the download itself worked, so
        // only the installer step differs. Every other outcome marks the download as failed.
        switch (outcome)
        {
            case AppPackageInstaller.Outcome.Started:
                download.Done();
                open.Done();
                Finish(Strings.Get("UpdateFlow_AppInstallerOpened"), false);
                break;
            case AppPackageInstaller.Outcome.NeedsPermission:
                download.Done();
                open.Failed();
                Finish(Strings.Get("Settings_AppInstallNeedsPermission"), true);
                break;
            case AppPackageInstaller.Outcome.SignatureMismatch:
                download.Done();
                open.Failed();
                Finish(Strings.Format("Settings_AppSignatureMismatch", info.Version), true);
                break;
            default:
                download.Failed();
                Finish(Strings.Format("Settings_AppDownloadFailed", failure ?? "-"), true);
                break;
        }
    }

    /// <summary>Collects the app log + device diagnostics and sends them to the manufacturer.</summary>
    public async Task RunDiagnoseAsync(string boatName, Func<string> buildAppLog, bool remote)
    {
        // Empty versions and intro hide the pill and intro text; the last argument switches the
        // icon to the diagnose glyph.
        Begin(Strings.Get("UpdateFlow_TitleDiagnose"), "", "", true);
        var ct = _cts!.Token;

        var collect = AddStep(Strings.Get("UpdateFlow_StepCollectLog"));
        var send = AddStep(Strings.Get(remote ? "UpdateFlow_StepSendRemote" : "UpdateFlow_StepSendDevice"));

        collect.Active();
        // The caller's log builder runs synchronously here, before the send step starts.
        string appLog = buildAppLog();
        collect.Detail(Strings.Format("UpdateFlow_LogLines", DebugLog.Count));
        collect.Done();

        send.Active();
        var result = await _api.SendDiagnosticsReportAsync(boatName, appLog, ct);
        // A null result and an unsuccessful one both end as failure; the message falls back to the
        // generic text, followed by Reason.
        if (result != null && result.Success)
        {
            send.Done();
            Finish(Strings.Get("UpdateFlow_DiagnoseSent"), false);
        }
        else
        {
            send.Failed();
            Finish((result?.Message ?? Strings.Get("Settings_ErrorReportFailed")) + Reason(), true);
        }
    }

    /// <summary>
    /// Resets all shared state for a new run. It cancels the previous run's token so its loops
    /// stop, clears any pending start choice, empties the checklist, and hides every optional part
    /// and both buttons until the flow decides which to show. It then reapplies theme colors and
    /// starts the fade and scale-in animations.
    /// </summary>
    private void Begin(string title, string versions, string intro, bool diagnose = false)
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _changed = false;
        _startChoice = null;

        _iconPath.Data = (Microsoft.Maui.Controls.Shapes.Geometry)
            new Microsoft.Maui.Controls.Shapes.PathGeometryConverter().ConvertFromInvariantString(
                diagnose ? DiagnoseGlyph : UpdateGlyph)!;

        _title.Text = title;
        _versions.Text = versions;
        // Empty strings hide the pill and intro, which is how the diagnose flow and the app flow
        // drop them.
        _versionPill.IsVisible = versions.Length > 0;
        _intro.Text = intro;
        _intro.IsVisible = intro.Length > 0;
        _steps.Children.Clear();
        _progress.IsVisible = _progressText.IsVisible = false;
        _messageBox.IsVisible = false;
        _secondary.IsVisible = false;
        _primary.IsVisible = false;

        ApplyTheme();
        // Opacity is set to 0 before becoming visible so the fade starts from fully transparent;
        // both animations run without being awaited.
        Opacity = 0;
        IsVisible = true;
        _card.Scale = 0.96;
        _ = this.FadeToAsync(1, 180);
        _ = _card.ScaleToAsync(1, 220, Easing.CubicOut);
    }

    /// <summary>
    /// Creates the TaskCompletionSource that OnPrimary completes with true and OnSecondary with
    /// false; the caller's await stays suspended until one of them is clicked.
    /// </summary>
    private Task<bool> AskToStartAsync(string startText)
    {
        _startChoice = new TaskCompletionSource<bool>();
        _secondary.Text = Strings.Get("Common_Cancel");
        _secondary.IsVisible = true;
        _primary.Text = startText;
        _primary.IsVisible = true;
        StylePrimary(strong: true);
        LayoutButtons();
        return _startChoice.Task;
    }

    /// <summary>Closing is always allowed now: the work runs on the server or device side.</summary>
    private void AllowClose()
    {
        // Clearing the pending choice makes a later primary click act as Close rather than as a
        // start confirmation.
        _startChoice = null;
        _secondary.IsVisible = false;
        _primary.Text = Strings.Get("Common_Close");
        _primary.IsVisible = true;
        StylePrimary(strong: false);
        LayoutButtons();
    }

    /// <summary>
    /// Ends a run: hides progress, shows the result text, and leaves only a solid Close button,
    /// since there is nothing left to confirm.
    /// </summary>
    private void Finish(string message, bool error)
    {
        _progress.IsVisible = _progressText.IsVisible = false;
        ShowMessage(message, error);
        _secondary.IsVisible = false;
        _primary.Text = Strings.Get("Common_Close");
        _primary.IsVisible = true;
        StylePrimary(strong: true);
        LayoutButtons();
    }

    /// <summary>Solid gold when it is the main action, outline-only when it is the way out.</summary>
    private void StylePrimary(bool strong)
    {
        // The strong style is used for Start and for the final Close; the outline style is used
        // for Close while work is still running.
        _primary.BackgroundColor = strong ? Gold : Colors.Transparent;
        _primary.BorderColor = strong ? Colors.Transparent : Faint;
        _primary.BorderWidth = strong ? 0 : 1;
        _primary.TextColor = strong ? Colors.White : Muted;
    }

    /// <summary>Tinted message box - green for a result, red for an error (mockup .verdict / .abort-msg).</summary>
    private void ShowMessage(string message, bool error)
    {
        _message.Text = message;
        _message.TextColor = error ? Red : Text;
        // Background and border both follow error and the current theme, so a result and an error
        // box differ by color only.
        _messageBox.BackgroundColor = error
            ? (Dark ? Color.FromArgb("#2A1418") : Color.FromArgb("#FDECEE"))
            : (Dark ? Color.FromArgb("#122218") : Color.FromArgb("#EAF6EE"));
        _messageBox.Stroke = error
            ? (Dark ? Color.FromArgb("#8E3A44") : Color.FromArgb("#E0808C"))
            : (Dark ? Color.FromArgb("#2E5A3C") : Color.FromArgb("#9CCFAE"));
        _messageBox.IsVisible = true;
    }

    private void OnSecondary()
    {
        // Only acts while a start decision is pending; the choice is cleared before completing so
        // a second click cannot resolve it twice.
        var choice = _startChoice;
        if (choice != null)
        {
            _startChoice = null;
            choice.TrySetResult(false);
            Close();
        }
    }

    private void OnPrimary()
    {
        // With a pending choice, the click means "start": both buttons disappear until the flow
        // calls AllowClose or Finish. Without one, the click closes.
        var choice = _startChoice;
        if (choice != null)
        {
            _startChoice = null;
            _secondary.IsVisible = false;
            _primary.IsVisible = false;
            choice.TrySetResult(true);
            return;
        }
        Close();
    }

    /// <summary>
    /// Cancels the run first so any polling stops. Then it fades out, and the continuation, which
    /// may run off the UI thread, hops back to the main thread to hide the view and raise Closed
    /// with _changed.
    /// </summary>
    private void Close()
    {
        _cts?.Cancel();
        _ = this.FadeToAsync(0, 160).ContinueWith(_ =>
            MainThread.BeginInvokeOnMainThread(() =>
            {
                IsVisible = false;
                Closed?.Invoke(this, _changed);
            }));
    }

    private string Reason()
    {
        string? error = _api.LastError;
        // Example: LastError "timeout" yields " (timeout)", appended to the message; null or empty
        // yields nothing.
        return error is { Length: > 0 } ? " (" + error + ")" : "";
    }

    private static string Elapsed(DateTime since)
    {
        var t = DateTime.UtcNow - since;
        // Minutes are not capped at 60; e.g. 125 s gives "2:05".
        return $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    }

    private static async Task Delay(TimeSpan delay, CancellationToken ct)
    {
        // Cancellation is swallowed so callers do not need try/catch; they check the token after
        // the delay instead.
        try { await Task.Delay(delay, ct); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Adds the step's row to the visible checklist straight away, in call order, so steps appear
    /// top to bottom as each flow creates them.
    /// </summary>
    private Step AddStep(string text)
    {
        var step = new Step(text);
        _steps.Children.Add(step.View);
        return step;
    }

    /// <summary>One line of the checklist: waiting, running, done or failed.</summary>
    private sealed class Step
    {
        /// <summary>
        /// Each Step owns its row; state methods swap the single child of _marker and restyle
        /// _text, and never touch the overlay's other controls.
        /// </summary>
        private readonly Label _text;
        private readonly Label _detail;
        private readonly Grid _marker;

        public View View { get; }

        public Step(string text)
        {
            _text = new Label
            {
                Text = text,
                FontFamily = "Outfit",
                FontSize = 15,
                TextColor = Muted,
                VerticalOptions = LayoutOptions.Center
            };
            _detail = new Label
            {
                FontFamily = "Outfit",
                FontSize = 12,
                TextColor = Muted,
                IsVisible = false,
                LineBreakMode = LineBreakMode.WordWrap
            };
            _marker = new Grid
            {
                WidthRequest = 22,
                HeightRequest = 22,
                VerticalOptions = LayoutOptions.Start
            };
            // A new step starts in the waiting look, with a small muted dot and muted text.
            Pending();

            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(22)),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 14
            };
            row.Add(_marker, 0, 0);
            row.Add(new VerticalStackLayout
            {
                Spacing = 2,
                Children = { _text, _detail }
            }, 1, 0);
            View = row;
        }

        public void Text(string text) => _text.Text = text;

        /// <summary>
        /// Null or whitespace hides the detail line, which is how the flows clear a temporary note
        /// once a step completes.
        /// </summary>
        public void Detail(string? detail)
        {
            _detail.Text = detail ?? "";
            _detail.IsVisible = !string.IsNullOrWhiteSpace(detail);
        }

        private void Pending()
        {
            // Every state change clears the marker first, so it only ever holds one indicator.
            _marker.Children.Clear();
            _marker.Add(new Microsoft.Maui.Controls.Shapes.Ellipse
            {
                Fill = Faint,
                WidthRequest = 8,
                HeightRequest = 8,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            });
        }

        public void Active()
        {
            _marker.Children.Clear();
            // The running state shows a spinner and bold, full-strength text; Mark resets the font
            // weight once the step ends.
            _marker.Add(new ActivityIndicator
            {
                IsRunning = true,
                Color = Gold,
                WidthRequest = 20,
                HeightRequest = 20
            });
            _text.TextColor = UpdateFlowOverlay.Text;
            _text.FontAttributes = FontAttributes.Bold;
        }

        /// <summary>
        /// Done uses a gold ring and normal text color; Failed colors both the ring and the step
        /// text red.
        /// </summary>
        public void Done() => Mark("✓", Gold, UpdateFlowOverlay.Text);

        public void Failed() => Mark("✕", Red, Red);

        /// <summary>Outlined circle with a glyph - the mockup's .d-badge (green / red ring).</summary>
        private void Mark(string symbol, Color color, Color textColor)
        {
            // The colors are passed in and read at call time, so a step marked after a theme
            // change uses the new palette while older markers keep theirs.
            _marker.Children.Clear();
            _marker.Add(new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.Ellipse(),
                Stroke = color,
                StrokeThickness = 1.5,
                WidthRequest = 22,
                HeightRequest = 22,
                Content = new Label
                {
                    Text = symbol,
                    FontSize = 12,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = color,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            });
            _text.TextColor = textColor;
            _text.FontAttributes = FontAttributes.None;
        }
    }
}
