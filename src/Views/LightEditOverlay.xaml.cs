/*
 * Drives the modal editor for one light card: the constructor builds tap tiles for icon, function,
 * shore power-up state and auto-off hours, and Show loads an item into them and fades the overlay
 * in. Each tile group is a single-choice selector. Its Select method stores the value in a field
 * and repaints every tile in the group, so exactly one is highlighted. Save copies the name, icon,
 * function and width back into the same LightCardItem and raises Saved. Auto-off and shore state
 * are not written to the item. Instead they are exposed through SelectedAutoOffHours and
 * SelectedShoreInitialState, which the Saved handler can read while the overlay fades out.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Views;

public partial class LightEditOverlay : ContentView
{
    /// <summary>
    /// Raised with the edited item itself, already changed in place, rather than a copy.
    /// </summary>
    public event EventHandler<LightCardItem> ?Saved;

    /// <summary>
    /// Non-null only between Show and Save or Cancel. Save treats null as nothing to apply and just
    /// hides.
    /// </summary>
    private LightCardItem ?_editing;
    private Seltabex.Display.Controls.LightIconType _selectedIcon;
    private LightFunction _selectedFunction;

    /// <summary>
    /// Pairs each value with its tile so a Select method can find and repaint the whole group in
    /// one pass.
    /// </summary>
    private readonly List<(Seltabex.Display.Controls.LightIconType, Microsoft.Maui.Controls.Border)> _iconTiles = new();
    private readonly List<(LightFunction, Microsoft.Maui.Controls.Border)> _functionTiles = new();
    private readonly List<(string, Microsoft.Maui.Controls.Border)> _shoreTiles = new();
    private readonly List<(int, Microsoft.Maui.Controls.Border)> _hourTiles = new();

    // Available auto-off durations offered to the user (in hours).
    private static readonly int[] AutoOffHourChoices = [1, 2, 3, 4, 6, 8, 12, 24];
    // When opening the auto-off field for a light without a stored duration,
    // default the detail selection to 3 hours.
    private const int DefaultAutoOffHours = 3;

    // Power-up state options for a shore relay, with their label keys.
    // Default is "on".
    private static readonly (string Value, string LocKey)[] ShoreInitialOptions =
    [
        ("on", "ShoreRelay_InitialOn"),
        ("off", "ShoreRelay_InitialOff"),
        ("restore_last", "ShoreRelay_InitialRestore"),
    ];
    /// <summary>
    /// Only assigned through SelectShoreInitial, which receives either a value from
    /// ShoreInitialOptions or Show's normalized input. So this is always "on", "off" or
    /// "restore_last".
    /// </summary>
    private string _shoreInitial = "on";
    public string SelectedShoreInitialState => _shoreInitial;

    public LightEditOverlay()
    {
        InitializeComponent();
        BuildIconPicker();
        BuildFunctionPicker();
        BuildShoreInitialChoices();
        BuildAutoOffHours();
        // Subscribed to HandlerChanged rather than called once, so RemoveUnderline runs again each
        // time the entry gets a new handler.
        NameEntry.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(NameEntry);
    }

    /// <summary>
    /// Tiles start with no background or stroke set. Highlighting first appears when Show calls
    /// SelectIcon.
    /// </summary>
    private void BuildIconPicker()
    {
        IconPicker.Children.Clear();
        _iconTiles.Clear();
        // The theme is read once here, so the icon drawables keep the theme active at
        // construction. The Select methods re-read it on every tap for their colours.
        bool isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;
        foreach (Seltabex.Display.Controls.LightIconType type in Enum.GetValues<Seltabex.Display.Controls.LightIconType>())
        {
            var drawable = new Seltabex.Display.Controls.LightIconDrawable { IconType = type, IsOn = true, IsDark = isDark };
            var gv = new Microsoft.Maui.Controls.GraphicsView
            {
                Drawable = drawable,
                WidthRequest = 36,
                HeightRequest = 36,
                InputTransparent = true,
            };
            var tile = new Microsoft.Maui.Controls.Border
            {
                WidthRequest = 56,
                HeightRequest = 56,
                Margin = new Microsoft.Maui.Thickness(4),
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new Microsoft.Maui.CornerRadius(12) },
                Content = gv,
            };
            // Each tap command closes over the value of its own tile.
            var type2 = type;
            tile.GestureRecognizers.Add(new Microsoft.Maui.Controls.TapGestureRecognizer
            {
                Command = new Microsoft.Maui.Controls.Command(() => SelectIcon(type2)),
            });
            IconPicker.Children.Add(tile);
            _iconTiles.Add((type, tile));
        }
    }

    /// <summary>
    /// Repaints every icon tile: the matching one gets the selected fill and stroke, all others a
    /// transparent fill and the neutral stroke. The same palette logic is repeated in the other
    /// Select methods.
    /// </summary>
    private void SelectIcon(Seltabex.Display.Controls.LightIconType type)
    {
        _selectedIcon = type;
        bool isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;
        foreach (var (iconType, tile) in _iconTiles)
        {
            bool isSelected = iconType == type;
            tile.BackgroundColor = isSelected ? Microsoft.Maui.Graphics.Color.FromArgb(isDark ? "#1F1810" : "#F5EDD8") : Microsoft.Maui.Graphics.Colors.Transparent;
            tile.Stroke = Microsoft.Maui.Graphics.Color.FromArgb(
                isSelected ? (isDark ? "#C8A96E" : "#D97706") : (isDark ? "#1A2240" : "#D0D8E8"));
        }
    }

    /// <summary>
    /// Label text is looked up by the key "LightFunction_" plus the enum member name, so each
    /// LightFunction member needs a matching string key.
    /// </summary>
    private void BuildFunctionPicker()
    {
        foreach (LightFunction function in Enum.GetValues<LightFunction>())
        {
            var tile = new Microsoft.Maui.Controls.Border
            {
                Margin = new Microsoft.Maui.Thickness(0, 0, 8, 8),
                Padding = new Microsoft.Maui.Thickness(12, 8),
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new Microsoft.Maui.CornerRadius(8) },
                Content = new Microsoft.Maui.Controls.Label
                {
                    Text = Strings.Get($"LightFunction_{function}"),
                    Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current!.Resources["BadgeLabel"],
                },
            };
            var function2 = function;
            tile.GestureRecognizers.Add(new Microsoft.Maui.Controls.TapGestureRecognizer
            {
                Command = new Microsoft.Maui.Controls.Command(() => SelectFunction(function2)),
            });
            FunctionPicker.Children.Add(tile);
            _functionTiles.Add((function, tile));
        }
    }

    /// <summary>
    /// One tile per ShoreInitialOptions entry, in array order. The stored value is the machine
    /// string, while the label comes from the paired localization key.
    /// </summary>
    private void BuildShoreInitialChoices()
    {
        foreach (var (value, key) in ShoreInitialOptions)
        {
            var tile = new Microsoft.Maui.Controls.Border
            {
                Margin = new Microsoft.Maui.Thickness(0, 0, 8, 8),
                Padding = new Microsoft.Maui.Thickness(12, 6),
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new Microsoft.Maui.CornerRadius(8) },
                Content = new Microsoft.Maui.Controls.Label
                {
                    Text = Strings.Get(key),
                    Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current!.Resources["BadgeLabel"],
                },
            };
            string captured = value;
            tile.GestureRecognizers.Add(new Microsoft.Maui.Controls.TapGestureRecognizer
            {
                Command = new Microsoft.Maui.Controls.Command(() => SelectShoreInitial(captured)),
            });
            ShoreInitialChoices.Children.Add(tile);
            _shoreTiles.Add((value, tile));
        }
    }

    /// <summary>
    /// The comparison is an exact string match, so only values from ShoreInitialOptions can
    /// highlight a tile.
    /// </summary>
    private void SelectShoreInitial(string value)
    {
        _shoreInitial = value;
        bool isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;
        foreach (var (v, tile) in _shoreTiles)
        {
            bool isSelected = v == value;
            tile.BackgroundColor = isSelected ? Microsoft.Maui.Graphics.Color.FromArgb(isDark ? "#1F1810" : "#F5EDD8") : Microsoft.Maui.Graphics.Colors.Transparent;
            tile.Stroke = Microsoft.Maui.Graphics.Color.FromArgb(
                isSelected ? (isDark ? "#C8A96E" : "#D97706") : (isDark ? "#1A2240" : "#D0D8E8"));
        }
    }

    /// <summary>
    /// Selecting a function also toggles the shore section. It appears only for ShorePower, so
    /// picking any other function hides it, while its stored choice stays in _shoreInitial.
    /// </summary>
    private void SelectFunction(LightFunction function)
    {
        _selectedFunction = function;
        ShoreSection.IsVisible = function == LightFunction.ShorePower;
        bool isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;
        foreach (var (fn, tile) in _functionTiles)
        {
            bool isSelected = fn == function;
            tile.BackgroundColor = isSelected ? Microsoft.Maui.Graphics.Color.FromArgb(isDark ? "#1F1810" : "#F5EDD8") : Microsoft.Maui.Graphics.Colors.Transparent;
            tile.Stroke = Microsoft.Maui.Graphics.Color.FromArgb(
                isSelected ? (isDark ? "#C8A96E" : "#D97706") : (isDark ? "#1A2240" : "#D0D8E8"));
        }
    }

    /// <summary>
    /// Kept even while the checkbox is unchecked, so re-checking restores the last highlighted
    /// duration.
    /// </summary>
    private int _autoOffHours = DefaultAutoOffHours;

    // Returns the currently selected auto-off duration: null means the
    // checkbox is unchecked (auto-off disabled). A non-null value is the
    // duration chosen from the picker.
    public int? SelectedAutoOffHours =>
        AutoOffCheck.IsChecked ? (int?)_autoOffHours : null;

    private void BuildAutoOffHours()
    {
        foreach (int hours in AutoOffHourChoices)
        {
            // One hour uses a separate singular string. Every other value goes through the
            // formatted plural key, for example 6 produces Strings.Format("AutoOff_Hours", 6).
            var tile = new Microsoft.Maui.Controls.Border
            {
                Margin = new Microsoft.Maui.Thickness(0, 0, 8, 8),
                Padding = new Microsoft.Maui.Thickness(12, 6),
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new Microsoft.Maui.CornerRadius(8) },
                Content = new Microsoft.Maui.Controls.Label
                {
                    Text = hours == 1
                        ? Strings.Get("AutoOff_OneHour")
                        : Strings.Format("AutoOff_Hours", hours),
                    Style = (Microsoft.Maui.Controls.Style)Microsoft.Maui.Controls.Application.Current!.Resources["BadgeLabel"],
                },
            };
            int captured = hours;
            tile.GestureRecognizers.Add(new Microsoft.Maui.Controls.TapGestureRecognizer
            {
                Command = new Microsoft.Maui.Controls.Command(() => SelectHours(captured)),
            });
            AutoOffHoursChoices.Children.Add(tile);
            _hourTiles.Add((hours, tile));
        }
    }

    /// <summary>
    /// If hours is not among AutoOffHourChoices, for example 5, it is still stored and reported by
    /// SelectedAutoOffHours, but no tile is highlighted.
    /// </summary>
    private void SelectHours(int hours)
    {
        _autoOffHours = hours;
        bool isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;
        foreach (var (candidate, tile) in _hourTiles)
        {
            bool isSelected = candidate == hours;
            tile.BackgroundColor = isSelected ? Microsoft.Maui.Graphics.Color.FromArgb(isDark ? "#1F1810" : "#F5EDD8") : Microsoft.Maui.Graphics.Colors.Transparent;
            tile.Stroke = Microsoft.Maui.Graphics.Color.FromArgb(
                isSelected ? (isDark ? "#C8A96E" : "#D97706") : (isDark ? "#1A2240" : "#D0D8E8"));
        }
    }

    /// <summary>
    /// Shows the hour label and tiles only while the checkbox is checked.
    /// </summary>
    private void OnAutoOffChecked(object? sender, CheckedChangedEventArgs e)
    {
        AutoOffHoursLabel.IsVisible = e.Value;
        AutoOffHoursChoices.IsVisible = e.Value;
    }

    /// <summary>
    /// Lets the caption text toggle the checkbox as well.
    /// </summary>
    private void OnAutoOffTextTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        // Without this check, tapping the caption would change a checkbox that Show disabled
        // through canEditAutoOff.
        if (!AutoOffCheck.IsEnabled)
            return;

        AutoOffCheck.IsChecked = !AutoOffCheck.IsChecked;
    }

    // autoOffHours: current auto-off timeout in hours (null if disabled).
    // canEditAutoOff: false disables the auto-off toggle and shows a note.
    public void Show(LightCardItem item, int? autoOffHours = null, bool canEditAutoOff = true,
        string ?shoreInitialState = null, bool canEditShore = true)
    {
        _editing = item;
        NameEntry.Text = item.Name;
        SelectIcon(item.Icon);
        // The ShorePower tile stays visible for an item already flagged IsShorePower even when
        // canEditShore is false, so its current function is still shown as selected.
        bool showShoreCheckbox = canEditShore && !item.IsLightComponent;
        foreach (var (fn, tile) in _functionTiles)
        {
            if (fn == LightFunction.ShorePower)
                tile.IsVisible = showShoreCheckbox || item.IsShorePower;
        }

        // Null and any unknown string fall back to "on". For example, null or "toggle" becomes
        // "on", while "restore_last" passes through.
        string normalizedInitialState = shoreInitialState is "off" or "restore_last"
            ? shoreInitialState
            : "on";
        SelectShoreInitial(normalizedInitialState);
        // Function is chosen by the IsShorePower flag. An item whose Function is ShorePower
        // without that flag is shown with the enum's default value instead.
        SelectFunction(item.IsShorePower
            ? LightFunction.ShorePower
            : item.Function == LightFunction.ShorePower ? default : item.Function);
        // Auto-off is not offered for light components.
        AutoOffSection.IsVisible = !item.IsLightComponent;
        // This may raise CheckedChanged, but only when the value actually changes. That is why the
        // next lines also set the hour visibility directly.
        AutoOffCheck.IsChecked = autoOffHours is not null;
        AutoOffCheck.IsEnabled = canEditAutoOff;
        AutoOffNote.IsVisible = !canEditAutoOff;
        AutoOffHoursLabel.IsVisible =
            AutoOffHoursChoices.IsVisible = autoOffHours is not null;
        // With auto-off disabled, 3 hours is pre-highlighted, so checking the box later starts
        // from the default rather than from a previous item's choice.
        SelectHours(autoOffHours ?? DefaultAutoOffHours);

        // An explicit stored preference wins. If WidePreference is null, the item's current IsWide
        // value is used.
        SelectWidth(item.WidePreference ?? item.IsWide);

        // The overlay must be visible before the fade, otherwise the 200 ms fade to full opacity
        // would not be seen.
        IsVisible = true;
        this.FadeTo(1, 200);
    }

    private void OnNarrowTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e) => SelectWidth(false);
    private void OnWideTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e) => SelectWidth(true);

    /// <summary>
    /// Written to WidePreference on save, so even an unchanged width becomes an explicit
    /// preference.
    /// </summary>
    private bool _selectedWide;

    private void SelectWidth(bool wide)
    {
        _selectedWide = wide;
        bool isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;
        // The two fixed tiles from the markup are paired with their width values and share the
        // same highlight rule as the generated groups.
        foreach (var (tile, isWide) in new[] { (NarrowTile, false), (WideTile, true) })
        {
            bool selected = isWide == wide;
            tile.BackgroundColor = selected ? Microsoft.Maui.Graphics.Color.FromArgb(isDark ? "#1F1810" : "#F5EDD8") : Microsoft.Maui.Graphics.Colors.Transparent;
            tile.Stroke = Microsoft.Maui.Graphics.Color.FromArgb(selected ? (isDark ? "#C8A96E" : "#D97706") : (isDark ? "#1A2240" : "#D0D8E8"));
        }
    }

    private void Hide()
    {
        // The continuation of the 150 ms fade may run off the UI thread, so hiding is posted back
        // to the main thread. The overlay stays hit-testable until the fade completes.
        this.FadeTo(0, 150).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() => IsVisible = false));
    }

    private void OnCancelTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        _editing = null;
        Hide();
    }

    private void OnSaveTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        // Save pressed with no item loaded, for example after a cancel, only hides the overlay.
        if (_editing is not { } item)
        {
            Hide();
            return;
        }

        // A null, empty or whitespace-only name keeps the existing name. Otherwise the trimmed
        // text is stored, so "  Salon " becomes "Salon".
        string typed = NameEntry.Text?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(typed))
            item.Name = typed;
        // Icon, function and width are always overwritten from the current selections, even when
        // the user did not touch them.
        item.Icon = _selectedIcon;
        item.Function = _selectedFunction;
        item.WidePreference = _selectedWide;

        // The editing reference is cleared before Saved fires, so a second Save tap during the
        // fade cannot apply the changes twice.
        _editing = null;
        Hide();
        Saved?.Invoke(this, item);
    }
}
