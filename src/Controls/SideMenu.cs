/*
 * Builds a right-edge navigation drawer in code and drives it as a stack of menu levels. OpenAsync
 * resets the stack to a root level and slides the panel in. Tapping a row does one of three
 * things: it pushes the row's children as a new level, it toggles or selects in place, or it runs
 * the row's action and then closes or suspends the drawer. Render rebuilds the header and rows
 * from the top level's item factory, and Back pops a level. IsOpen, IsSuspended and the level
 * stack are shared by the open, close, suspend and resume paths, and theme changes re-render
 * through Refresh.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Controls;

/// <summary>
/// Sliding navigation drawer: slides in from the right, tap the backdrop to
/// close. Submenus slide in from the right with a back arrow.
/// </summary>
public sealed class SideMenu : ContentView
{
    /// <summary>
    /// Upper bound on the drawer width. The SizeChanged handler narrows it on small screens, and
    /// the slide animations fall back to it before a width request is set.
    /// </summary>
    private const double PanelWidth = 320;

    private readonly BoxView _backdrop;
    private readonly Border _panel;
    private readonly Label _title;
    private readonly Border _back;
    private readonly VerticalStackLayout _rows;
    private readonly ScrollView _scroll;
    private readonly BoxView _divider;
    private Border _close;
    /// <summary>
    /// Navigation history: each entry pairs a header title with a factory for that level's items,
    /// and the factory is invoked afresh on every Render. The top entry is the level on screen.
    /// OpenAsync resets the stack to one root entry, and CloseAsync leaves it intact so ResumeAsync
    /// can reopen at the same level.
    /// </summary>
    private readonly Stack<(string Title, Func<IReadOnlyList<SideMenuItem>> Items)> _levels = new();

    public bool IsOpen { get; private set; }
    public event EventHandler<bool>? OpenChanged;

    /// <summary>
    /// Treated as dark when there is no running application or the requested theme is anything
    /// other than Light, so an unspecified theme uses the dark palette. The colour properties below
    /// re-read this on every access.
    /// </summary>
    private static bool Dark =>
        Application.Current is not { } a || a.RequestedTheme != AppTheme.Light;
    private static Color Gold => Dark ? Color.FromArgb("#C8A96E") : Color.FromArgb("#D97706");
    private static Color Text => Dark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#0F1A2E");
    private static Color Muted => Dark ? Color.FromArgb("#8A94A6") : Color.FromArgb("#5A6373");
    private static Color Faint => Dark ? Color.FromArgb("#24304F") : Color.FromArgb("#D8DFEA");
    private static Color Divider => Dark ? Color.FromArgb("#C8A96E") : Color.FromArgb("#E4E8F0");
    private static Color PanelBg => Dark ? Color.FromArgb("#11162C") : Colors.White;
    private static Color ButtonBg => Dark ? Color.FromArgb("#1B2140") : Color.FromArgb("#F0F2F7");
    private static Color RowPressed => Dark ? Color.FromArgb("#1B2140") : Color.FromArgb("#F1F3F8");

    public SideMenu()
    {
        // Starts hidden. OpenAsync and ResumeAsync show it, and CloseAsync hides it once the
        // slide-out finishes.
        IsVisible = false;
        InputTransparent = false;

        _backdrop = new BoxView { Color = Colors.Black, Opacity = 0 };
        // The backdrop fills the whole control behind the panel, so a tap anywhere outside the
        // panel starts closing the drawer.
        _backdrop.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => _ = CloseAsync()) });

        _title = new Label { VerticalOptions = LayoutOptions.Center };
        // Applies the app-wide SectionLabel resource only when it exists and is a Style; otherwise
        // the title keeps default label styling.
        if ((Application.Current?.Resources.TryGetValue("SectionLabel", out var style) ?? false) && style is Style labelStyle)
            _title.Style = labelStyle;

        // Back does nothing at the root level, and Render also hides this button whenever only one
        // level is on the stack.
        _back = RoundButton("M15 5 L8 12 L15 19", () => Back());
        var close = _close = RoundButton("M6 6 L18 18 M18 6 L6 18", () => _ = CloseAsync());
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            Padding = new Thickness(20, 20, 12, 16)
        };
        header.Add(_back, 0, 0);
        header.Add(_title, 1, 0);
        header.Add(close, 2, 0);

        _rows = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(10, 10, 10, 20) };
        _scroll = new ScrollView { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Never };

        var stack = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        stack.Add(header, 0, 0);
        _divider = new BoxView { HeightRequest = 1, Color = Divider };
        stack.Add(_divider, 0, 1);
        stack.Add(_scroll, 0, 2);

        _panel = new Border
        {
            WidthRequest = PanelWidth,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Fill,
            BackgroundColor = PanelBg,
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle(),
            Padding = 0,
            Content = stack
        };

        // The backdrop is added first so the panel draws above it; both fill the grid, and the
        // panel's End alignment pins it to the right edge.
        Content = new Grid { Children = { _backdrop, _panel } };
        // Caps the panel at 85% of the control width, up to PanelWidth. A 360-wide control gives
        // 306, while a 500-wide control gives 320 (425 capped).
        SizeChanged += (_, _) => { if (Width > 0) _panel.WidthRequest = Math.Min(PanelWidth, Width * 0.85); };

        // Theme changes recolour the chrome and rows through Refresh on the main thread. Nothing
        // is re-rendered while the drawer is closed, and the next Render picks up the new palette.
        Application.Current?.RequestedThemeChanged += (_, _) =>
            MainThread.BeginInvokeOnMainThread(Refresh);
    }

    /// <summary>
    /// Colour properties are read only when views are created, so the panel, divider and both
    /// header buttons are reassigned here on each Render to follow theme changes.
    /// </summary>
    private void ApplyChromeColors()
    {
        _panel.BackgroundColor = PanelBg;
        _divider.Color = Divider;
        foreach (var b in new[] { _back, _close })
        {
            b.BackgroundColor = ButtonBg;
            if (b.Content is Microsoft.Maui.Controls.Shapes.Path arrow) arrow.Stroke = Gold;
        }
    }

    /// <summary>
    /// Replaces any history with a single root level and renders it. If the drawer is already open,
    /// the new content swaps in without animation. Otherwise the panel starts offset by its own
    /// width and slides in while the backdrop fades to 0.7 opacity over 220 ms.
    /// </summary>
    public async Task OpenAsync(string title, Func<IReadOnlyList<SideMenuItem>> items)
    {
        // Opening explicitly cancels any pending suspension, so a later ResumeAsync returns
        // without doing anything.
        IsSuspended = false;
        _levels.Clear();
        _levels.Push((title, items));
        Render();
        if (IsOpen) return;
        IsOpen = true;
        IsVisible = true;
        OpenChanged?.Invoke(this, true);
        double w = _panel.WidthRequest > 0 ? _panel.WidthRequest : PanelWidth;
        _panel.TranslationX = w;
        await Task.WhenAll(
            _panel.TranslateToAsync(0, 0, 220, Easing.CubicOut),
            _backdrop.FadeToAsync(0.7, 220));
    }

    // Hide while a page covers the screen, restore on return.
    public bool IsSuspended { get; private set; }

    /// <summary>
    /// CloseAsync clears IsSuspended on entry, so the flag must be set only after it returns;
    /// setting it first would be undone.
    /// </summary>
    private async Task SuspendAsync()
    {
        await CloseAsync();
        IsSuspended = true;
    }

    /// <summary>
    /// Reopens at whichever level was on top at suspension, because closing leaves the stack
    /// untouched. It returns immediately unless a suspension is pending and there is a level to
    /// show.
    /// </summary>
    public async Task ResumeAsync()
    {
        if (!IsSuspended || _levels.Count == 0) return;
        IsSuspended = false;
        Render();
        IsOpen = true;
        IsVisible = true;
        OpenChanged?.Invoke(this, true);
        double w = _panel.WidthRequest > 0 ? _panel.WidthRequest : PanelWidth;
        _panel.TranslationX = w;
        await Task.WhenAll(
            _panel.TranslateToAsync(0, 0, 220, Easing.CubicOut),
            _backdrop.FadeToAsync(0.7, 220));
    }

    /// <summary>
    /// Raises OpenChanged(false) at once, before the 180 ms slide-out. Calls made while already
    /// closed only clear IsSuspended and return.
    /// </summary>
    public async Task CloseAsync()
    {
        IsSuspended = false;
        if (!IsOpen) return;
        IsOpen = false;
        OpenChanged?.Invoke(this, false);
        double w = _panel.WidthRequest > 0 ? _panel.WidthRequest : PanelWidth;
        await Task.WhenAll(
            _panel.TranslateToAsync(w, 0, 180, Easing.CubicIn),
            _backdrop.FadeToAsync(0, 180));
        // If the drawer was reopened during the animation, IsOpen is true again and the control
        // must stay visible.
        if (!IsOpen) IsVisible = false;
    }

    /// <summary>Re-render the current level (call after a setting changes).</summary>
    public void Refresh()
    {
        if (IsOpen) Render();
    }

    private void Back()
    {
        // The root level cannot be popped.
        if (_levels.Count <= 1) return;
        _levels.Pop();
        _ = SlideAsync(false);
    }

    private void Push(SideMenuItem item)
    {
        // Only reached from ActivateAsync after Children was checked non-null, so the
        // null-forgiving access holds.
        _levels.Push((item.Title, item.Children!));
        _ = SlideAsync(true);
    }

    /// <summary>
    /// Renders the new top level, then slides the rows 40 units in from the right for a push or
    /// from the left for a back step, fading them in over 160 ms.
    /// </summary>
    private async Task SlideAsync(bool fromRight)
    {
        Render();
        _rows.TranslationX = fromRight ? 40 : -40;
        _rows.Opacity = 0;
        await Task.WhenAll(
            _rows.TranslateToAsync(0, 0, 160, Easing.CubicOut),
            _rows.FadeToAsync(1, 160));
    }

    private void Render()
    {
        // Nothing to draw before the first OpenAsync.
        if (_levels.Count == 0) return;
        var level = _levels.Peek();
        ApplyChromeColors();
        _title.Text = level.Title;
        _back.IsVisible = _levels.Count > 1;
        _rows.Children.Clear();
        // Items come from calling the level's factory, so toggles, selections and disabled states
        // show their current values on each render.
        foreach (var item in level.Items())
            _rows.Children.Add(Row(item));
        // Each render starts scrolled to the top; the scroll task is not awaited.
        _scroll.ScrollToAsync(0, 0, false);
    }

    private View Row(SideMenuItem item)
    {
        // Evaluated once when the row is built; this captured value is what ActivateAsync later
        // receives, until the next Render.
        bool disabled = item.Disabled?.Invoke() ?? false;
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(30)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 14,
            Padding = new Thickness(12, 13),
            MinimumHeightRequest = 52,
            Opacity = disabled ? 0.45 : 1
        };

        // A supplied Figure wins over the Icon path string. With neither, column 0 stays empty but
        // keeps its 30-unit width, so titles stay aligned.
        var geom = item.Figure ?? (item.Icon is null ? null
            : (Geometry)new PathGeometryConverter().ConvertFromInvariantString(item.Icon));
        if (geom is not null)
        {
            var icon = new Microsoft.Maui.Controls.Shapes.Path
            {
                Data = geom,
                Fill = item.Danger ? Colors.White : Text,
                Aspect = Stretch.Uniform,
                WidthRequest = item.Danger ? 16 : 20,
                HeightRequest = item.Danger ? 16 : 20,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            View iconView = icon;
            // Danger items get a smaller 16-unit icon filled white and wrapped in a filled 30-unit
            // circle.
            if (item.Danger)
                iconView = new Border
                {
                    StrokeThickness = 0,
                    StrokeShape = new Ellipse(),
                    BackgroundColor = Color.FromArgb("#D93A3A"),
                    WidthRequest = 30,
                    HeightRequest = 30,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Content = icon
                };
            grid.Add(iconView, 0, 0);
        }

        var text = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        text.Add(new Label { Text = item.Title, FontFamily = "Outfit", FontSize = 15, TextColor = Text });
        if (!string.IsNullOrWhiteSpace(item.Hint))
            text.Add(new Label { Text = item.Hint, FontFamily = "Outfit", FontSize = 12, TextColor = Muted, LineBreakMode = LineBreakMode.WordWrap });
        grid.Add(text, 1, 0);

        // Drill-in rows keep the chevron; settings rows swap it for their own control.
        View? trail = item switch
        {
            { Children: not null } => Chevron(),
            { IsOn: not null } i => Switch(i.IsOn()),
            { Selected: not null } i when i.Selected() => Check(),
            _ => null
        };
        // The cases above are tried in order. An item with Children shows the chevron even if it
        // also has IsOn, and a selectable item shows a check only while Selected returns true;
        // otherwise no trailing view is shown.
        if (trail is not null) grid.Add(trail, 2, 0);

        var row = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            BackgroundColor = Colors.Transparent,
            Content = grid
        };
        // On tap the row shows the pressed colour for 90 ms before activating, so feedback appears
        // even when activation closes the menu.
        row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () =>
        {
            row.BackgroundColor = RowPressed;
            await Task.Delay(90);
            row.BackgroundColor = Colors.Transparent;
            await ActivateAsync(item, disabled);
        }) });
        return row;
    }

    private async Task ActivateAsync(SideMenuItem item, bool disabled)
    {
        // Disabled only blocks drilling into a submenu; a disabled row without children falls
        // through to its Action.
        if (item.Children is not null && !disabled) { Push(item); return; }
        if (item.Action is null) return;

        // Toggle, selectable and KeepOpen rows leave the menu open and re-render after the action
        // so the new state shows. OpensPage is checked first and suspends instead of closing,
        // which lets ResumeAsync return to this level.
        bool stay = item.KeepOpen || item.IsOn is not null || item.Selected is not null;
        if (item.OpensPage) await SuspendAsync();
        else if (!stay) await CloseAsync();
        // Because the exception is discarded, the re-render below still runs for rows that stay
        // open.
        try { await item.Action(); } catch { /* keep menu responsive */ }
        if (stay) Render();
    }

    private static View Chevron() => new Microsoft.Maui.Controls.Shapes.Path
    {
        Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString("M9 5 L16 12 L9 19")!,
        Stroke = Muted,
        StrokeThickness = 2,
        StrokeLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        WidthRequest = 14,
        HeightRequest = 18,
        Aspect = Stretch.Uniform,
        VerticalOptions = LayoutOptions.Center
    };

    /// <summary>
    /// Draws a static switch. On fills the track with the accent and puts the knob at the end; off
    /// uses an outlined track with the knob at the start. Taps are handled by the enclosing row,
    /// not by this view.
    /// </summary>
    private static View Switch(bool on) => new Border
    {
        WidthRequest = 42,
        HeightRequest = 24,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
        StrokeThickness = on ? 0 : 1,
        Stroke = Faint,
        BackgroundColor = on ? Gold : (Dark ? Color.FromArgb("#1A2138") : Color.FromArgb("#D8DFEA")),
        VerticalOptions = LayoutOptions.Center,
        Content = new Grid
        {
            Children =
            {
                new Microsoft.Maui.Controls.Shapes.Ellipse
                {
                    WidthRequest = 18,
                    HeightRequest = 18,
                    Fill = on ? Colors.White : (Dark ? Color.FromArgb("#8A94A6") : Colors.White),
                    HorizontalOptions = on ? LayoutOptions.End : LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(3, 0)
                }
            }
        }
    };

    private static View Check() => new Microsoft.Maui.Controls.Shapes.Path
    {
        Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString("M5 12.5 L10 17 L19 7")!,
        Stroke = Gold,
        StrokeThickness = 2.4,
        StrokeLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        WidthRequest = 20,
        HeightRequest = 20,
        Aspect = Stretch.Uniform,
        VerticalOptions = LayoutOptions.Center
    };

    /// <summary>
    /// Builds a 36-unit circular header button whose glyph is a stroked path parsed from the given
    /// path data. ApplyChromeColors later recolours its background and stroke.
    /// </summary>
    private Border RoundButton(string glyph, Action tapped)
    {
        var button = new Border
        {
            WidthRequest = 36, HeightRequest = 36,
            StrokeShape = new Ellipse(),
            StrokeThickness = 0,
            BackgroundColor = ButtonBg,
            VerticalOptions = LayoutOptions.Center,
            Content = new Microsoft.Maui.Controls.Shapes.Path
            {
                Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(glyph)!,
                Stroke = Gold, StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                WidthRequest = 14, HeightRequest = 14, Aspect = Stretch.Uniform,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
        button.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(tapped) });
        return button;
    }
}
