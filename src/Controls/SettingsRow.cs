/*
 * Builds a tappable settings row in code as a four-column grid: status mark with title and
 * subtitle, value text, a caller-supplied accessory view, and a trailing checkmark or chevron.
 * Each bindable property has a change callback that updates only the child views it affects, so
 * property changes drive all visual updates after construction. A tap either flashes the row and
 * raises Tapped and Command, or, when neither has a listener, is passed on to a Switch, CheckBox,
 * Picker or Entry accessory. Light and dark colours are set per theme with SetAppThemeColor.
 */
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// A table cell that behaves like a native settings row: title + optional subtitle
/// on the left, a value / checkmark / chevron / custom accessory on the right,
/// animated tap feedback, and native press events (Tapped + Command).
///
/// Implemented in code (no XAML style/visual-state). On iOS a chevron is shown
/// when ShowChevron is set; IsChecked replaces the chevron with a checkmark.
/// </summary>
[ContentProperty(nameof(Accessory))]
public class SettingsRow : ContentView
{
    /// <summary>
    /// Root layout and the only child assigned to Content; the accessory is added to and removed
    /// from it directly at column 2.
    /// </summary>
    readonly Grid _grid;

    readonly Label _title = new()
    {
        FontSize            = 16,
        VerticalOptions     = LayoutOptions.Center,
        LineBreakMode       = LineBreakMode.WordWrap,
    };

    readonly Label _subtitle = new()
    {
        FontSize            = 13,
        IsVisible           = false,
        LineBreakMode       = LineBreakMode.WordWrap,
    };

    readonly Label _value = new()
    {
        FontSize              = 15,
        VerticalOptions       = LayoutOptions.Center,
        HorizontalTextAlignment = TextAlignment.End,
        IsVisible             = false,
        MaxLines              = 2,
        LineBreakMode         = LineBreakMode.TailTruncation,
    };

    /// <summary>
    /// Shared by the checkmark and chevron states; UpdateTrailing rewrites its text, size, weight
    /// and colour each time, so no earlier state carries over.
    /// </summary>
    readonly Label _trailing = new()     // chevron / checkmark / nothing
    {
        VerticalOptions = LayoutOptions.Center,
        IsVisible       = false,
    };

    /// <summary>
    /// A 22×22 border with corner radius 11, which draws as a circle; UpdateStatus sets its stroke,
    /// fill and visibility.
    /// </summary>
    readonly Border _statusMark = new()  // Spotify-style status icon (circle + check)
    {
        WidthRequest    = 22,
        HeightRequest   = 22,
        StrokeThickness = 1.5,
        IsVisible       = false,
        VerticalOptions = LayoutOptions.Center,
        StrokeShape     = new Microsoft.Maui.Controls.Shapes.RoundRectangle
        {
            CornerRadius = 11,
        },
    };

    /// <summary>
    /// Glyph inside the status circle; UpdateStatus swaps its text between the check and the cross,
    /// while its white colour stays fixed.
    /// </summary>
    readonly Label _statusCheck = new()
    {
        Text            = "✓",
        FontSize        = 13,
        FontAttributes  = FontAttributes.Bold,
        TextColor       = Colors.White,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions   = LayoutOptions.Center,
    };

    /// <summary>
    /// The title label's text is written only by this callback, so it stays null until Title is
    /// first set to something other than the empty default.
    /// </summary>
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(nameof(Title), typeof(string), typeof(SettingsRow), string.Empty,
            BindingMode.OneWay, propertyChanged: (b, _, n) => ((SettingsRow)b)._title.Text = n as string);

    public static readonly BindableProperty SubtitleProperty =
        BindableProperty.Create(nameof(Subtitle), typeof(string), typeof(SettingsRow), null,
            BindingMode.OneWay, propertyChanged: (b, _, _) => ((SettingsRow)b).UpdateSubtitle());

    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(string), typeof(SettingsRow), null,
            BindingMode.OneWay, propertyChanged: (b, _, _) => ((SettingsRow)b).UpdateValue());

    /// <summary>
    /// The callback receives both old and new views so the previous accessory can be taken out of
    /// the grid before the new one goes in.
    /// </summary>
    public static readonly BindableProperty AccessoryProperty =
        BindableProperty.Create(nameof(Accessory), typeof(View), typeof(SettingsRow), null, BindingMode.OneWay,
            propertyChanged: (b, o, n) => ((SettingsRow)b).SetAccessory(o as View, n as View));

    /// <summary>
    /// ShowChevron and IsChecked share one callback, because UpdateTrailing always redraws from
    /// both values together.
    /// </summary>
    public static readonly BindableProperty ShowChevronProperty =
        BindableProperty.Create(nameof(ShowChevron), typeof(bool), typeof(SettingsRow), false, BindingMode.OneWay,
            propertyChanged: (b, _, _) => ((SettingsRow)b).UpdateTrailing());

    public static readonly BindableProperty IsCheckedProperty =
        BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(SettingsRow), false, BindingMode.OneWay,
            propertyChanged: (b, _, _) => ((SettingsRow)b).UpdateTrailing());

    /// <summary>When set, shows a status mark:
    /// <c>true</c> = green check (on), <c>false</c> = red cross (off),
    /// <c>null</c> = hidden. The default chevron is suppressed while this is set.</summary>
    public static readonly BindableProperty StatusOnProperty =
        BindableProperty.Create(nameof(StatusOn), typeof(bool?), typeof(SettingsRow), null, BindingMode.OneWay,
            propertyChanged: (b, _, _) => ((SettingsRow)b).UpdateStatus());

    /// <summary>
    /// IsAction and IsDestructive share UpdateTitleColor, where IsDestructive is checked first; a
    /// row with both set gets the destructive colours.
    /// </summary>
    public static readonly BindableProperty IsActionProperty =
        BindableProperty.Create(nameof(IsAction), typeof(bool), typeof(SettingsRow), false, BindingMode.OneWay,
            propertyChanged: (b, _, _) => ((SettingsRow)b).UpdateTitleColor());

    public static readonly BindableProperty IsDestructiveProperty =
        BindableProperty.Create(nameof(IsDestructive), typeof(bool), typeof(SettingsRow), false, BindingMode.OneWay,
            propertyChanged: (b, _, _) => ((SettingsRow)b).UpdateTitleColor());

    public static readonly BindableProperty IsValueWarningProperty =
        BindableProperty.Create(nameof(IsValueWarning), typeof(bool), typeof(SettingsRow), false, BindingMode.OneWay,
            propertyChanged: (b, _, _) => ((SettingsRow)b).UpdateValue());

    /// <summary>
    /// Only switches the widths of the title and accessory columns; see UpdateColumns.
    /// </summary>
    public static readonly BindableProperty AccessoryFillProperty =
        BindableProperty.Create(nameof(AccessoryFill), typeof(bool), typeof(SettingsRow), false, BindingMode.OneWay,
            propertyChanged: (b, _, _) => ((SettingsRow)b).UpdateColumns());

    /// <summary>
    /// No change callback: Command and CommandParameter are read only when the row is tapped.
    /// </summary>
    public static readonly BindableProperty CommandProperty =
        BindableProperty.Create(nameof(Command), typeof(System.Windows.Input.ICommand), typeof(SettingsRow), null);

    public static readonly BindableProperty CommandParameterProperty =
        BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(SettingsRow), null);

    public string? Title              { get => (string?)GetValue(TitleProperty);              set => SetValue(TitleProperty, value); }
    public string? Subtitle            { get => (string?)GetValue(SubtitleProperty);            set => SetValue(SubtitleProperty, value); }
    public string? Value               { get => (string?)GetValue(ValueProperty);               set => SetValue(ValueProperty, value); }
    public View?    Accessory          { get => (View?)GetValue(AccessoryProperty);             set => SetValue(AccessoryProperty, value); }
    public bool      ShowChevron       { get => (bool)GetValue(ShowChevronProperty);            set => SetValue(ShowChevronProperty, value); }
    public bool      IsChecked         { get => (bool)GetValue(IsCheckedProperty);              set => SetValue(IsCheckedProperty, value); }
    public bool?      StatusOn         { get => (bool?)GetValue(StatusOnProperty);             set => SetValue(StatusOnProperty, value); }
    public bool      IsAction          { get => (bool)GetValue(IsActionProperty);              set => SetValue(IsActionProperty, value); }
    public bool      IsDestructive     { get => (bool)GetValue(IsDestructiveProperty);          set => SetValue(IsDestructiveProperty, value); }
    public bool      IsValueWarning    { get => (bool)GetValue(IsValueWarningProperty);         set => SetValue(IsValueWarningProperty, value); }
    public bool      AccessoryFill     { get => (bool)GetValue(AccessoryFillProperty);          set => SetValue(AccessoryFillProperty, value); }
    public System.Windows.Input.ICommand? Command { get => (System.Windows.Input.ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public object?    CommandParameter  { get => GetValue(CommandParameterProperty);            set => SetValue(CommandParameterProperty, value); }

    /// <summary>
    /// Having any subscriber makes the whole row the tap target and disables passing the tap on to
    /// the accessory.
    /// </summary>
    public event EventHandler? Tapped;

    /// <summary>
    /// Mac Catalyst counts as iOS here, so the chevron also appears there.
    /// </summary>
    internal static bool IsIos =>
        DeviceInfo.Current.Platform == DevicePlatform.iOS ||
        DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst;

    public SettingsRow()
    {
        // Column order is fixed: 0 status and labels, 1 value, 2 accessory, 3 trailing.
        // SetAccessory and UpdateColumns index these columns by position.
        _grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),   // title column
                new ColumnDefinition(GridLength.Auto),   // value column
                new ColumnDefinition(GridLength.Auto),   // accessory column
                new ColumnDefinition(GridLength.Auto),   // trailing (chevron) column
            },
            ColumnSpacing     = 10,
            Padding           = new Thickness(16, 10),
            MinimumHeightRequest = 50,
            BackgroundColor   = Colors.Transparent,
        };

        var labels = new VerticalStackLayout
        {
            Spacing           = 2,
            VerticalOptions   = LayoutOptions.Center,
            Children          = { _title, _subtitle },
        };

        // Inner grid: the status mark sits in an auto column, so a hidden mark takes no width and
        // the labels fill the rest.
        var statusSlot = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 12,
        };
        // The check label becomes the border's content once, here; afterwards only its text
        // changes.
        _statusMark.Content = _statusCheck;
        statusSlot.Add(_statusMark, 0, 0);
        statusSlot.Add(labels, 1, 0);

        // Column 2 is left empty here; SetAccessory fills it when Accessory is set.
        _grid.Add(statusSlot,   0, 0);
        _grid.Add(_value,         1, 0);
        _grid.Add(_trailing,       3, 0);

        // Subtitle and value start in the same muted theme colours; UpdateValue later switches the
        // value between these and the warning colours.
        _subtitle.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#6B7385"), Color.FromArgb("#8A93AB"));
        _value.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#6B7385"), Color.FromArgb("#8A93AB"));

        // Sets the default title colour up front, since the callback only runs when IsAction or
        // IsDestructive changes.
        UpdateTitleColor();

        // The recognizer is on the grid, so it picks up taps anywhere in the row's layout.
        var tap = new TapGestureRecognizer();
        tap.Tapped += OnRowTapped;
        _grid.GestureRecognizers.Add(tap);

        Content = _grid;
    }

    /// <summary>
    /// Swaps the accessory in grid column 2. A null new value only removes the old view, and column
    /// widths are left unchanged.
    /// </summary>
    void SetAccessory(View? old, View? accessory)
    {
        if (old is not null) _grid.Remove(old);
        if (accessory is null) return;
        accessory.VerticalOptions = LayoutOptions.Center;
        // Entry and Picker are stretched so they take the full column width, which matters when
        // AccessoryFill makes that column Star.
        if (accessory is Entry or Picker) accessory.HorizontalOptions = LayoutOptions.Fill;
        _grid.Add(accessory, 2, 0);
        UpdateColumns();
    }

    void UpdateColumns()
    {
        // Example: with AccessoryFill true, column 0 becomes Auto and column 2 Star, so the labels
        // take only their needed width and the accessory takes what remains; with false it is the
        // other way round.
        _grid.ColumnDefinitions[0].Width = AccessoryFill ? GridLength.Auto : GridLength.Star;
        _grid.ColumnDefinitions[2].Width = AccessoryFill ? GridLength.Star : GridLength.Auto;
    }

    /// <summary>
    /// Text is always copied, but the label is shown only when the subtitle has non-whitespace
    /// characters; null, "" or "  " hide it.
    /// </summary>
    void UpdateSubtitle()
    {
        _subtitle.Text      = Subtitle;
        _subtitle.IsVisible = !string.IsNullOrWhiteSpace(Subtitle);
    }

    /// <summary>
    /// Called when Value or IsValueWarning changes. Visibility follows the same whitespace rule as
    /// the subtitle, and the colour is reapplied each time so clearing the warning brings back the
    /// muted colour.
    /// </summary>
    void UpdateValue()
    {
        _value.Text      = Value;
        _value.IsVisible = !string.IsNullOrWhiteSpace(Value);
        if (IsValueWarning)
            _value.SetAppThemeColor(Label.TextColorProperty,
                Color.FromArgb("#C62828"), Color.FromArgb("#E5484D"));
        else
            _value.SetAppThemeColor(Label.TextColorProperty,
                Color.FromArgb("#6B7385"), Color.FromArgb("#8A93AB"));
    }

    /// <summary>
    /// Precedence is destructive, then action, then the normal title colour.
    /// </summary>
    void UpdateTitleColor()
    {
        if (IsDestructive)
            _title.SetAppThemeColor(Label.TextColorProperty,
                Color.FromArgb("#C62828"), Color.FromArgb("#F0707A"));
        else if (IsAction)
            _title.SetAppThemeColor(Label.TextColorProperty,
                Color.FromArgb("#D97706"), Color.FromArgb("#E0B36A"));
        else
            _title.SetAppThemeColor(Label.TextColorProperty,
                Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
    }

    /// <summary>
    /// The checkmark wins over the chevron; a chevron shows only on iOS or Mac Catalyst with
    /// ShowChevron set. StatusOn is not consulted here, so a later ShowChevron or IsChecked change
    /// can show the trailing label again after UpdateStatus hid it.
    /// </summary>
    void UpdateTrailing()
    {
        if (IsChecked)
        {
            _trailing.Text      = "✓";
            _trailing.FontSize  = 18;
            _trailing.FontAttributes = FontAttributes.Bold;
            _trailing.SetAppThemeColor(Label.TextColorProperty,
                Color.FromArgb("#D97706"), Color.FromArgb("#E0B36A"));
            _trailing.IsVisible = true;
        }
        else if (ShowChevron && IsIos)
        {
            _trailing.Text      = "›";
            _trailing.FontSize  = 22;
            _trailing.FontAttributes = FontAttributes.None;
            _trailing.SetAppThemeColor(Label.TextColorProperty,
                Color.FromArgb("#A0A7B4"), Color.FromArgb("#5A6480"));
            _trailing.IsVisible = true;
        }
        else
        {
            // Only visibility is changed; the last glyph stays in the label until the next visible
            // state overwrites it.
            _trailing.IsVisible = false;
        }
    }

    /// <summary>Spotify-style status: a green circle with a check when
    /// <see cref="StatusOn"/> is true (on), a red circle with a cross when false
    /// (off), hidden when null. The default chevron is suppressed while set.</summary>
    void UpdateStatus()
    {
        // A true value draws a filled green circle with the check glyph.
        if (StatusOn is true)
        {
            _statusCheck.Text = "✓";
            _statusMark.Stroke    = Color.FromArgb("#1DB954");
            _statusMark.BackgroundColor = Color.FromArgb("#1DB954");
            _statusMark.IsVisible = true;
        }
        else if (StatusOn is false)
        {
            // A false value draws an outline-only circle with a cross glyph.
            _statusCheck.Text = "✕";
            _statusMark.Stroke    = Color.FromArgb("#E5484D");
            _statusMark.BackgroundColor = Colors.Transparent;
            _statusMark.IsVisible = true;
        }
        else
        {
            // The early return for null leaves the trailing label as it was, so a chevron hidden
            // earlier by a status is not shown again here.
            _statusMark.IsVisible = false;
            return;
        }
        // A status slot replaces the default iOS chevron.
        if (_trailing.IsVisible && ShowChevron && IsIos
            && !IsChecked && Accessory is null && Value is null)
            _trailing.IsVisible = false;
    }

    /// <summary>
    /// IsEnabled has no callback of its own, so the fade is applied here: 1 when enabled, 0.45 when
    /// disabled.
    /// </summary>
    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        if (propertyName == nameof(IsEnabled))
            _grid.Opacity = IsEnabled ? 1 : 0.45;
    }

    /// <summary>
    /// async void because it is an event handler; the flash's delay runs before any listener is
    /// notified.
    /// </summary>
    async void OnRowTapped(object? sender, TappedEventArgs e)
    {
        // Disabled rows ignore taps entirely, with no flash and no accessory routing.
        if (!IsEnabled) return;

        // This row owns its tap. Rows that bind Command (or listen to Tapped)
        // expect the whole row to be the action target. When no Command/Tapped
        // consumer is attached, fall through to the interactive-accessory
        // behaviour for generic settings rows.
        if (Tapped is not null || Command is not null)
        {
            // The 120 ms highlight completes before Tapped and Command run, so listeners see the
            // tap about that much later.
            await Flash();

            Tapped?.Invoke(this, EventArgs.Empty);
            // Execute is called only when CanExecute returns true; a null Command skips both
            // calls.
            if (Command?.CanExecute(CommandParameter) == true)
                Command.Execute(CommandParameter);

            return;
        }

        // Route tap to interactive accessory (Switch, CheckBox, Picker, Entry)
        switch (Accessory)
        {
            // Each accessory case fires only when the accessory itself is enabled; any other
            // accessory type, or none, leaves the tap unused.
            case Switch s when s.IsEnabled:      s.IsToggled = !s.IsToggled;    break;
            case CheckBox c when c.IsEnabled:    c.IsChecked = !c.IsChecked;    break;
            case Picker p when p.IsEnabled:      p.Focus();                     break;
            // Read-only entries are not focused, so tapping the row leaves them alone.
            case Entry { IsReadOnly: false } ie when ie.IsEnabled: ie.Focus(); break;
        }
    }

    async Task Flash()
    {
        // Picks the light highlight for any theme other than Dark, including when
        // Application.Current is null.
        var light = Application.Current?.RequestedTheme != AppTheme.Dark;
        _grid.BackgroundColor = Color.FromArgb(light ? "#E6EAF1" : "#1A2440");
        // The background returns to transparent after the delay whatever it was set to during the
        // highlight.
        await Task.Delay(120);
        _grid.BackgroundColor = Colors.Transparent;
    }
}
