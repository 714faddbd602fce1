/*
 * Code-behind for a compass view with two nullable heading properties. Any change to either
 * property, and any app theme change while the view is loaded, copies both headings and a
 * dark-theme flag into the shared CompassDrawable and asks Canvas to redraw.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

public partial class CompassView : ContentView
{
    /// <summary>
    /// The default is null, meaning no heading has been set.
    /// </summary>
    public static readonly BindableProperty HeadingDegreesProperty =
        BindableProperty.Create(nameof(HeadingDegrees), typeof(double?), typeof(CompassView), null,
            propertyChanged: OnPropertyChanged);

    public static readonly BindableProperty TargetHeadingDegreesProperty =
        BindableProperty.Create(nameof(TargetHeadingDegrees), typeof(double?), typeof(CompassView), null,
            propertyChanged: OnPropertyChanged);

    public double? HeadingDegrees
    {
        get => (double?)GetValue(HeadingDegreesProperty);
        set => SetValue(HeadingDegreesProperty, value);
    }

    public double? TargetHeadingDegrees
    {
        get => (double?)GetValue(TargetHeadingDegreesProperty);
        set => SetValue(TargetHeadingDegreesProperty, value);
    }

    public CompassDrawable Drawable { get; } = new();

    public CompassView()
    {
        InitializeComponent();
        // Bindings inside the content resolve against this view's properties.
        if (Content != null) Content.BindingContext = this;
        
        UpdateDrawable();

        // Subscribing only while loaded stops the Application event from calling a view that has
        // been unloaded; the extra UpdateDrawable picks up any theme change missed in the
        // meantime.
        Loaded += (_, _) => 
        {
            if (Application.Current != null)
                Application.Current.RequestedThemeChanged += OnThemeChanged;
            UpdateDrawable();
        };
        Unloaded += (_, _) => 
        {
            if (Application.Current != null)
                Application.Current.RequestedThemeChanged -= OnThemeChanged;
        };
    }

    private void OnThemeChanged(object? sender, AppThemeChangedEventArgs e)
    {
        // The drawable and the canvas are updated only on the main thread.
        MainThread.BeginInvokeOnMainThread(UpdateDrawable);
    }

    /// <summary>
    /// One static callback serves both properties and casts the bindable object back to the view.
    /// </summary>
    private static void OnPropertyChanged(BindableObject b, object oldVal, object newVal)
    {
        ((CompassView)b).UpdateDrawable();
    }

    private void UpdateDrawable()
    {
        Drawable.HeadingDegrees = HeadingDegrees;
        Drawable.TargetHeadingDegrees = TargetHeadingDegrees;
        Drawable.IsDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        // Redraws with the values just copied.
        Canvas?.Invalidate();
    }
}
