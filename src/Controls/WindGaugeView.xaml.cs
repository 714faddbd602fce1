/*
 * Wraps a WindGaugeDrawable and feeds it the bindable speed and angle plus the current theme, then
 * invalidates the canvas. Property changes, loading and theme changes all go through
 * UpdateDrawable. The theme handler is attached on Loaded and removed on Unloaded, so the
 * application event holds no handler for an unloaded view.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;

namespace Seltabex.Display.Controls;

public partial class WindGaugeView : ContentView
{
    public static readonly BindableProperty SpeedKnotsProperty =
        BindableProperty.Create(nameof(SpeedKnots), typeof(double?), typeof(WindGaugeView), null,
            propertyChanged: OnPropertyChanged);

    public static readonly BindableProperty AngleDegreesProperty =
        BindableProperty.Create(nameof(AngleDegrees), typeof(double?), typeof(WindGaugeView), null,
            propertyChanged: OnPropertyChanged);

    public double? SpeedKnots { get => (double?)GetValue(SpeedKnotsProperty); set => SetValue(SpeedKnotsProperty, value); }
    public double? AngleDegrees { get => (double?)GetValue(AngleDegreesProperty); set => SetValue(AngleDegreesProperty, value); }

    public WindGaugeDrawable Drawable { get; } = new WindGaugeDrawable();

    public WindGaugeView()
    {
        InitializeComponent();
        // Makes the XAML content bind against this view, so its bindings resolve against this
        // view's properties.
        if (Content != null) Content.BindingContext = this;

        UpdateDrawable();

        Loaded += (_, _) => {
            if (Application.Current != null)
            {
                Application.Current.RequestedThemeChanged += OnThemeChanged;
            }
            // Copies the values again on load, so a theme switch that happened while the view was
            // unloaded and unsubscribed is picked up.
            UpdateDrawable();
        };
        Unloaded += (_, _) => {
            if (Application.Current != null)
            {
                Application.Current.RequestedThemeChanged -= OnThemeChanged;
            }
        };
    }
    
    private void OnThemeChanged(object? sender, AppThemeChangedEventArgs e)
    {
        // Ensure drawable updates happen on UI thread
        MainThread.BeginInvokeOnMainThread(() => UpdateDrawable());
    }

    /// <summary>
    /// Both bindable properties share this callback, so a change to either speed or angle copies
    /// all values and redraws.
    /// </summary>
    static void OnPropertyChanged(BindableObject b, object oldVal, object newVal) =>
        ((WindGaugeView)b).UpdateDrawable();

    void UpdateDrawable()
    {
        // A null speed or angle, which is the default, is passed on unchanged, and the drawable
        // decides how a missing value is shown.
        Drawable.SpeedKnots = SpeedKnots;
        Drawable.AngleDegrees = AngleDegrees;
        Drawable.IsDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        // Canvas is null-checked, so the values are still copied into Drawable when there is no
        // canvas to redraw.
        Canvas?.Invalidate();
    }
}
