/*
 * Builds a full-screen autopilot panel: a compass dial with an optional rudder gauge, plus a
 * column of mode, heading-step and route-following buttons. Refresh copies a LiveDataStore
 * snapshot into labels, button highlights and the dial. Button clicks go to IApiClient through
 * RunAsync or ToggleRouteAsync, which share a _busy flag that drops clicks arriving while a
 * command is awaited. ApplyOrientation moves the same _dial and _controls views between a
 * two-column grid and a two-row grid when size allocation crosses landscape and portrait, and
 * FitDial then sizes the compass to the space left.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

/// <summary>Full-screen autopilot controls.
/// Portrait stacks the dial above the controls.  Landscape arranges the
/// dial on the left and the controls on the right.</summary>
public sealed class AutopilotFullscreenView : ContentView, IInstrumentCard
{
    private static readonly Color Gold = Color.FromArgb("#C8A96E");
    private static readonly Color Green = Color.FromArgb("#6BC97A");
    private static readonly Color Port = Color.FromArgb("#E06B6B");

    /// <summary>
    /// MaxDial caps the compass side in FitDial. MaxContentWidth caps the root grid and the width
    /// FitDial splits in landscape.
    /// </summary>
    private const double MaxDial = 520;
    private const double MaxContentWidth = 1240;

    private readonly CompassView _compass = new() { InputTransparent = true };
    /// <summary>
    /// The gauge stays hidden until Refresh sees a rudder angle. Its 110 height is reserved by
    /// FitDial only while it is visible.
    /// </summary>
    private readonly GraphicsView _rudder = new()
    {
        HeightRequest = 110,
        InputTransparent = true,
        IsVisible = false
    };
    private readonly RudderGaugeDrawable _rudderDrawable = new();
    private readonly Grid _root = new();
    private readonly IApiClient _api;
    private readonly Label _status;
    private readonly Border _statusPill;
    private readonly Label _heading;
    private readonly Label _feedback;
    private readonly View _dial;
    private readonly View _controls;
    /// <summary>
    /// This is null until the first ApplyOrientation, so that first call always builds the grid.
    /// </summary>
    private bool? _landscape;

    private readonly Button _standby;
    private readonly Button _auto;
    private readonly Button[] _adjust;
    private readonly View _routeBlock;
    private readonly Label _routeText;
    private readonly Label _routeState;
    private readonly Button _routeButton;
    private bool _engaged;
    private bool _routeEnabled;
    /// <summary>
    /// This is shared by both command paths, so a click is ignored while another command is still
    /// being awaited.
    /// </summary>
    private bool _busy;

    public AutopilotFullscreenView(IApiClient api)
    {
        _api = api;
        _status = new Label
        {
            FontFamily = "DMMonoLight",
            FontSize = 40,
            HorizontalOptions = LayoutOptions.Center,
            Text = "--"
        };
        _statusPill = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 32 },
            StrokeThickness = 2,
            Padding = new Thickness(28, 6),
            HorizontalOptions = LayoutOptions.Center,
            Content = _status
        };
        _heading = new Label
        {
            FontFamily = "DMMonoLight",
            FontSize = 22,
            HorizontalOptions = LayoutOptions.Center,
            TextColor = Gold
        };
        _rudder.Drawable = _rudderDrawable;
        _feedback = new Label
        {
            FontFamily = "Outfit",
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Center,
            IsVisible = false,
            TextColor = Color.FromArgb("#E08A8A")
        };

        _standby = BigButton(Strings.Get("Autopilot_Mode_standby"));
        _standby.Clicked += async (_, _) => await RunAsync(() =>
            _api.SetAutopilotEngagedAsync(false));
        _auto = BigButton(Strings.Get("Autopilot_Mode_auto"));
        _auto.Clicked += async (_, _) => await RunAsync(() =>
            _api.SetAutopilotEngagedAsync(true));

        var modes = new Grid { ColumnSpacing = 12 };
        modes.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        modes.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        modes.Add(_standby, 0, 0);
        modes.Add(_auto, 1, 0);

        // Each button captures its own step d and sends it unchanged to AdjustAutopilotAsync.
        // Negative steps get the Port colour and positive steps get Green.
        int[] steps = [-10, -1, 1, 10];
        _adjust = steps.Select(d =>
        {
            // The discard arm is what labels the +10 step.
            var label = d switch { -10 => "◀◀ 10", -1 => "◀ 1", 1 => "1 ▶", _ => "10 ▶▶" };
            var button = BigButton(label);
            button.FontFamily = "DMMonoLight";
            button.TextColor = d < 0 ? Port : Green;
            button.Clicked += async (_, _) =>
                await RunAsync(() => _api.AdjustAutopilotAsync(d));
            return button;
        }).ToArray();

        var adjust = new Grid { ColumnSpacing = 12 };
        // Adding one star column per button gives the four step buttons equal widths.
        for (var i = 0; i < _adjust.Length; i++)
        {
            adjust.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            adjust.Add(_adjust[i], i, 0);
        }

        _routeText = new Label
        {
            FontFamily = "Outfit",
            FontSize = 15,
            LineBreakMode = LineBreakMode.WordWrap
        };
        _routeState = new Label
        {
            FontFamily = "Outfit",
            FontSize = 13,
            TextColor = Color.FromArgb("#8A9AB8"),
            LineBreakMode = LineBreakMode.WordWrap
        };
        _routeButton = BigButton(Strings.Get("RouteAutopilot_Start"));
        _routeButton.Clicked += async (_, _) => await ToggleRouteAsync();
        _routeBlock = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            Stroke = Color.FromArgb("#2A3558"),
            StrokeThickness = 1,
            Padding = new Thickness(16, 14),
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children = { _routeText, _routeState, _routeButton }
            }
        };

        _compass.HorizontalOptions = LayoutOptions.Center;
        _rudder.HorizontalOptions = LayoutOptions.Center;
        _dial = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Children = { _compass, _rudder }
        };

        // The ScrollView lets the control column scroll when it is given less height than its
        // content.
        _controls = new ScrollView
        {
            VerticalOptions = LayoutOptions.Center,
            Content = new VerticalStackLayout
            {
                Spacing = 18,
                MaximumWidthRequest = 620,
                Padding = new Thickness(8, 0),
                Children =
                {
                    new Label
                    {
                        // Construction requires a "SectionLabel" style in the application
                        // resources, because the cast and lookup run here.
                        Text = Strings.Get("AutopilotInstrumentCard_AUTOPILOT"),
                        Style = (Style)Application.Current!.Resources["SectionLabel"],
                        FontSize = 18,
                        HorizontalOptions = LayoutOptions.Center
                    },
                    _statusPill,
                    _heading,
                    modes,
                    adjust,
                    _feedback,
                    _routeBlock
                }
            }
        };

        _root.MaximumWidthRequest = MaxContentWidth;
        _root.HorizontalOptions = LayoutOptions.Center;
        Content = _root;
        // The landscape layout is built up front so the view has content before its first size
        // allocation. OnSizeAllocated later switches to portrait if the shape calls for it.
        ApplyOrientation(landscape: true);
    }

    public void Refresh(LiveDataStore store)
    {
        var autopilot = store.Autopilot;
        // Engaged is nullable. Only true counts as engaged. Null, including a missing autopilot
        // record, also shows "--" as the status.
        _engaged = autopilot?.Engaged == true;
        _status.Text = autopilot?.Engaged is null ? "--" : AutopilotInstrumentCard.StatusText(autopilot);
        _status.TextColor = _engaged ? Green : Gold;
        _statusPill.Stroke = _engaged ? Green : Gold;
        // The locked heading is rounded to whole degrees, so 123.6 shows as "124". The line is
        // blank unless the autopilot is engaged and reports a heading.
        _heading.Text = _engaged && autopilot?.LockedHeadingDegrees is { } locked
            ? Strings.Format("Autopilot_LockedHeading", Math.Round(locked).ToString("0"))
            : "";
        // Standby lights up only for an explicit false, so with an unknown state neither mode
        // button is highlighted.
        StyleButton(_standby, autopilot?.Engaged == false);
        StyleButton(_auto, _engaged);

        _compass.HeadingDegrees = store.Course?.HeadingDegrees;
        _compass.TargetHeadingDegrees = _engaged ? autopilot?.LockedHeadingDegrees : null;
        _rudderDrawable.AngleDegrees = store.Rudder?.AngleDegrees;
        _rudderDrawable.OrderedAngleDegrees = store.Rudder?.OrderedAngleDegrees;
        // Invalidate is needed so the drawable repaints with the new angles. The gauge is shown
        // only when an actual angle is present.
        _rudder.IsVisible = store.Rudder?.AngleDegrees is not null;
        _rudder.Invalidate();

        // Rutestyring kun mens en rute følges.
        _routeEnabled = store.RouteAutopilot?.Enabled == true;
        // A null Navigation also hides the block. The labels then fall back to empty text.
        _routeBlock.IsVisible = store.Navigation is { Arrived: false };
        _routeText.Text = store.Navigation?.RouteName ?? "";
        _routeState.Text = store.Navigation?.NextWaypointName ?? "";
        _routeButton.Text = Strings.Get(_routeEnabled ? "RouteAutopilot_Stop" : "RouteAutopilot_Start");
        StyleButton(_routeButton, _routeEnabled);
        // The dial is re-fitted because rudder visibility changes the height FitDial reserves.
        // This is skipped until the view has a positive size.
        if (Width > 0 && Height > 0) FitDial(Width, Height);
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        if (width <= 0 || height <= 0) return;

        // A square area counts as landscape.
        ApplyOrientation(width >= height);
        FitDial(width, height);
    }

    private void FitDial(double width, double height)
    {
        // The reserved height is the gauge's 110 plus the stack's 4 spacing, or nothing when the
        // gauge is hidden.
        var skew = _rudder.IsVisible ? _rudder.HeightRequest + 4 : 0;
        // Landscape example: 1400×800 with the gauge visible gives (1240−32)/2=604 against
        // 800−114=686, so 604, which is then clamped to 520. Portrait example: 400×900 without the
        // gauge gives min(400, 450)=400.
        var size = _landscape == true
            ? Math.Min((Math.Min(width, MaxContentWidth) - _root.ColumnSpacing) / 2,
                height - skew)
            : Math.Min(width, height * 0.5 - skew);
        // The 160 floor means the dial can exceed very small areas.
        size = Math.Clamp(size, 160, MaxDial);
        // Changes under one unit are skipped, so repeated Refresh calls don't keep re-requesting
        // the same size.
        if (Math.Abs(_compass.WidthRequest - size) < 1) return;
        _compass.WidthRequest = _compass.HeightRequest = size;
        _rudder.WidthRequest = size;
    }

    private void ApplyOrientation(bool landscape)
    {
        // When the orientation is unchanged, the children are not torn down on every size change.
        if (_landscape == landscape) return;
        _landscape = landscape;

        // The old rows, columns and children are all cleared so none of the previous arrangement
        // lingers next to the new one.
        _root.Children.Clear();
        _root.RowDefinitions.Clear();
        _root.ColumnDefinitions.Clear();
        if (landscape)
        {
            // FitDial subtracts this 32 column spacing when halving the width for the dial.
            _root.ColumnSpacing = 32;
            _root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _root.Add(_dial, 0, 0);
            _root.Add(_controls, 1, 0);
        }
        else
        {
            _root.RowSpacing = 16;
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            // In portrait, the dial row takes the remaining height and the controls row is sized
            // to its content.
            _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _root.Add(_dial, 0, 0);
            _root.Add(_controls, 0, 1);
        }
    }

    /// <summary>
    /// These shared button styles start inactive. Callers attach their Clicked handlers to the
    /// button that FullscreenTapGuard.Guard returns.
    /// </summary>
    private static Button BigButton(string text)
    {
        var button = new Button
        {
            Text = text,
            FontFamily = "Outfit",
            FontAttributes = FontAttributes.Bold,
            FontSize = 18,
            HeightRequest = 64,
            CornerRadius = 10,
            BorderWidth = 1
        };
        StyleButton(button, active: false);
        return FullscreenTapGuard.Guard(button);
    }

    private static void StyleButton(Button b, bool active)
    {
        // The theme is read on each call, so the colours follow the theme only when the button is
        // restyled, such as on the next Refresh.
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        b.BackgroundColor = active
            ? Color.FromArgb(dark ? "#16301C" : "#E3F4E6")
            : Color.FromArgb(dark ? "#1F1810" : "#FBF3E6");
        b.BorderColor = active ? Green : Color.FromArgb(dark ? "#3D3018" : "#E6CFA6");
        b.BorderWidth = active ? 2 : 1;
    }

    /// <summary>Switches route following; turning it on asks for
    /// confirmation first when a page is available.</summary>
    private async Task ToggleRouteAsync()
    {
        // The busy check comes before the confirmation dialog. _busy is set only after the user
        // confirms.
        if (_busy) return;
        // The direction comes from the last refreshed state, not from a fresh server query.
        var turningOn = !_routeEnabled;
        if (turningOn)
        {
            // Confirmation is asked only when a window page exists. Without one, the start goes
            // ahead unconfirmed.
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is not null
                && !await page.DisplayAlert(
                    Strings.Get("RouteAutopilot_ConfirmTitle"),
                    Strings.Get("RouteAutopilot_ConfirmText"),
                    Strings.Get("RouteAutopilot_Start"),
                    Strings.Get("Common_Cancel")))
                return;
        }

        _busy = true;
        try
        {
            var status = await _api.SetRouteAutopilotAsync(turningOn);
            // A null status counts as a send failure. A refused start that carries a reason shows
            // the text for the key "RouteAutopilot_Reason_" followed by that reason. Other
            // outcomes show nothing.
            if (status is null)
            {
                ShowFeedback(Strings.Get("Autopilot_SendFailed"));
            }
            else if (turningOn && !status.Enabled
                && status.Reason is { } reason)
            {
                ShowFeedback(Strings.Get("RouteAutopilot_Reason_" + reason));
            }
        }
        finally { _busy = false; }
    }

    /// <summary>Runs one command and, when it is not accepted, shows the
    /// outcome of the last autopilot command.</summary>
    private async Task RunAsync(Func<Task<bool>> command)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // False means the command was not accepted, and the message then comes from the
            // client's last recorded autopilot outcome.
            if (!await command())
                ShowFeedback(AutopilotOutcomeText.For(_api.LastAutopilotOutcome));
        }
        finally { _busy = false; }
    }

    private void ShowFeedback(string text)
    {
        _feedback.Text = text;
        _feedback.IsVisible = true;
        // Each call schedules its own hide. A message shown 3 s after an earlier one is therefore
        // hidden by the earlier timer about 1 s later.
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(4), () =>
            _feedback.IsVisible = false);
    }
}
