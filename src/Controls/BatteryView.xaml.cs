/*
 * Shows a battery drawn by a BatteryDrawable on a canvas, plus percent and voltage labels. A
 * change to either bindable property runs Refresh, which picks a colour, hands the values to the
 * drawable and invalidates the canvas.
 */
namespace Seltabex.Display.Controls;

public partial class BatteryView : ContentView
{
    private readonly BatteryDrawable _drawable = new();

    public static readonly BindableProperty PercentProperty =
        BindableProperty.Create(nameof(Percent), typeof(double), typeof(BatteryView), 100.0, propertyChanged: OnChanged);

    public static readonly BindableProperty VoltageProperty =
        BindableProperty.Create(nameof(Voltage), typeof(double), typeof(BatteryView), 12.0, propertyChanged: OnChanged);
    
    public double Percent
    {
        get => (double)GetValue(PercentProperty);
        set => SetValue(PercentProperty, value);
    }

    public double Voltage
    {
        get => (double)GetValue(VoltageProperty);
        set => SetValue(VoltageProperty, value);
    }

    public BatteryView()
    {
        // The XAML must load first so BatteryCanvas and the labels exist before the drawable is
        // assigned and Refresh uses them.
        InitializeComponent();
        BatteryCanvas.Drawable = _drawable;
        Refresh();
    }

    private static void OnChanged(BindableObject b, object o, object n) => ((BatteryView)b).Refresh();

    private void Refresh()
    {
        bool isDark = Application.Current?.RequestedTheme == AppTheme.Dark;

        // Above 60 gives a theme-dependent colour, above 30 up to 60 the middle colour, and 30 or
        // below the last one; for example, exactly 60 falls in the middle band.
        Color centerColor = Percent > 60
            ? Color.FromArgb(isDark ? "#6BC97A" : "#16A34A")
            : Percent > 30
                ? Color.FromArgb("#E8A040")
                : Color.FromArgb("#E85050");

        _drawable.Percent      = Percent;
        _drawable.BatteryColor = centerColor;
        _drawable.IsDark       = isDark;

        BatteryCanvas.Invalidate();

        // The cast truncates, so 59.9 shows as 59.
        PercentLabel.Text      = ((int)Percent).ToString();
        PercentLabel.TextColor = centerColor;
        // The "0.0" format rounds to one decimal, so 12.34 shows as "12.3 V".
        VoltageLabel.Text      = $"{Voltage:0.0} V";
    }
}
