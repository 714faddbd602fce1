/*
 * Shows a tank's name, whole-number percentage and liters against capacity. All four bindable
 * properties share one change handler, which rebuilds every label. The percentage colour follows
 * the same thresholds as TankDrawable.FuelColorFor, but the theme is read from the running
 * application instead of being passed in.
 */
namespace Seltabex.Display.Controls;

/// <summary>
/// Tank readout: the tank name, its fill percentage coloured by level and
/// the liters against capacity, theme adaptive.
/// </summary>
public partial class TankView : ContentView
{
    public static readonly BindableProperty TankNameProperty =
        BindableProperty.Create(nameof(TankName), typeof(string), typeof(TankView), "Tank", propertyChanged: OnChanged);

    public static readonly BindableProperty PercentProperty =
        BindableProperty.Create(nameof(Percent), typeof(double), typeof(TankView), 100d, propertyChanged: OnChanged);

    public static readonly BindableProperty LitersProperty =
        BindableProperty.Create(nameof(Liters), typeof(int), typeof(TankView), 0, propertyChanged: OnChanged);

    public static readonly BindableProperty CapacityProperty =
        BindableProperty.Create(nameof(Capacity), typeof(int), typeof(TankView), 200, propertyChanged: OnChanged);

    public string TankName
    {
        get => (string)GetValue(TankNameProperty);
        set => SetValue(TankNameProperty, value);
    }

    public double Percent
    {
        get => (double)GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public int Liters
    {
        get => (int)GetValue(LitersProperty);
        set => SetValue(LitersProperty, value);
    }

    public int Capacity
    {
        get => (int)GetValue(CapacityProperty);
        set => SetValue(CapacityProperty, value);
    }

    public TankView()
    {
        InitializeComponent();
        // Runs only after InitializeComponent has created the labels, so the defaults are shown
        // before any binding.
        Refresh();
    }

    /// <summary>
    /// Any property change refreshes the whole readout, not just the matching label.
    /// </summary>
    private static void OnChanged(BindableObject b, object o, object n) => ((TankView)b).Refresh();

    private void Refresh()
    {
        // With no current application the light-theme colour is used.
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        var fuel = Percent > 50 ? Color.FromArgb(dark ? "#C8A96E" : "#D97706")
                 : Percent > 25 ? Color.FromArgb("#E8A040")
                                : Color.FromArgb("#E85050");
        TankNameLabel.Text = TankName;
        // The cast truncates, so 99.9 shows as 99.
        PercentLabel.Text = ((int)Percent).ToString();
        PercentLabel.TextColor = fuel;
        // For example, "120 / 200 L"; liters and capacity are shown as given, without a clamp.
        LitersLabel.Text = $"{Liters} / {Capacity} L";
    }
}
