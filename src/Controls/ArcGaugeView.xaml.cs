/*
 * Keeps an ArcGaugeDrawable in step with the view's bindable properties and asks the Canvas
 * element to repaint whenever they change. Every bindable property shares one change callback,
 * which copies all values into the drawable, not just the one that changed. Zones bypass binding
 * and are written straight into the drawable. While the view is loaded, it also follows app theme
 * changes and passes a dark-mode flag to the drawable.
 */
using System.Collections.Generic;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;

namespace Seltabex.Display.Controls;

/// <summary>
/// One colored band of the scale, from From to To; the view passes these to the drawable without
/// checking their order or range.
/// </summary>
public sealed record GaugeZone(double From, double To, Color Color);

public partial class ArcGaugeView : ContentView
{
    public bool HasValue
    {
        get => (bool)GetValue(HasValueProperty);
        set => SetValue(HasValueProperty, value);
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double MinValue
    {
        get => (double)GetValue(MinValueProperty);
        set => SetValue(MinValueProperty, value);
    }

    public double MaxValue
    {
        get => (double)GetValue(MaxValueProperty);
        set => SetValue(MaxValueProperty, value);
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public Color GaugeColor
    {
        get => (Color)GetValue(GaugeColorProperty);
        set => SetValue(GaugeColorProperty, value);
    }

    public double MajorStep
    {
        get => (double)GetValue(MajorStepProperty);
        set => SetValue(MajorStepProperty, value);
    }

    public double MinorStep
    {
        get => (double)GetValue(MinorStepProperty);
        set => SetValue(MinorStepProperty, value);
    }

    public bool ShowScaleLabels
    {
        get => (bool)GetValue(ShowScaleLabelsProperty);
        set => SetValue(ShowScaleLabelsProperty, value);
    }

    public double LabelDivisor
    {
        get => (double)GetValue(LabelDivisorProperty);
        set => SetValue(LabelDivisorProperty, value);
    }

    public bool ShowValueText
    {
        get => (bool)GetValue(ShowValueTextProperty);
        set => SetValue(ShowValueTextProperty, value);
    }

    public int Decimals
    {
        get => (int)GetValue(DecimalsProperty);
        set => SetValue(DecimalsProperty, value);
    }

    /// <summary>
    /// Has no backing bindable property: the drawable is the only store, so the getter reads back
    /// whatever the setter last wrote there.
    /// </summary>
    public IReadOnlyList<GaugeZone> Zones
    {
        get => Drawable.Zones;
        set
        {
            // A null assignment becomes an empty array, so the drawable never holds a null list.
            Drawable.Zones = value ?? System.Array.Empty<GaugeZone>();
            Canvas?.Invalidate();
        }
    }

    /// <summary>
    /// Created at field initialization, so it already exists when InitializeComponent runs and when
    /// the first property callback fires.
    /// </summary>
    public ArcGaugeDrawable Drawable { get; } = new ArcGaugeDrawable();

    public ArcGaugeView()
    {
        InitializeComponent();
        // Lets bindings inside the XAML content resolve against this view's own properties.
        if (Content is { } content)
            content.BindingContext = this;

        // MAUI does not raise propertyChanged for default values, so this call pushes the defaults
        // into the drawable once.
        UpdateDrawable();

        // The theme may have changed while the view was detached, so the handler subscribes and
        // then refreshes straight away.
        Loaded += (_, _) =>
        {
            if (Application.Current is { } app)
                app.RequestedThemeChanged += OnThemeChanged;
            UpdateDrawable();
        };
        // Unsubscribing here stops the long-lived Application from holding a handler that refers
        // to a view no longer shown.
        Unloaded += (_, _) =>
        {
            if (Application.Current is { } app)
                app.RequestedThemeChanged -= OnThemeChanged;
        };
    }

    void OnThemeChanged(object sender, AppThemeChangedEventArgs e)
    {
        // UpdateDrawable is queued on the main thread because it writes to the drawable and
        // invalidates the Canvas.
        MainThread.BeginInvokeOnMainThread(UpdateDrawable);
    }

    /// <summary>
    /// Ignores the old and new values and does a full resync, so one callback serves every
    /// property.
    /// </summary>
    static void OnPropertyChanged(BindableObject b, object oldVal, object newVal)
        => ((ArcGaugeView)b).UpdateDrawable();

    void UpdateDrawable()
    {
        Drawable.Value = Value;
        Drawable.MinValue = MinValue;
        Drawable.MaxValue = MaxValue;
        Drawable.Unit = Unit;
        Drawable.Caption = Caption;
        Drawable.GaugeColor = GaugeColor;
        Drawable.MajorStep = MajorStep;
        Drawable.MinorStep = MinorStep;
        Drawable.ShowScaleLabels = ShowScaleLabels;
        // A zero or negative divisor becomes 1.0. For example, 0 or -5 becomes 1, while 1000
        // passes through unchanged.
        Drawable.LabelDivisor = LabelDivisor <= 0 ? 1.0 : LabelDivisor; // safety
        Drawable.ShowValueText = ShowValueText;
        Drawable.Decimals = Decimals;
        Drawable.HasValue = HasValue;

        // False when there is no current Application, so the drawable falls back to the non-dark
        // appearance.
        Drawable.IsDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        // Null-conditional, so the repaint is skipped while Canvas is null.
        Canvas?.Invalidate();
    }

    // Bindable properties (Zones property is NOT bindable)
    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(double), typeof(ArcGaugeView), 0.0, propertyChanged: OnPropertyChanged);
    public static readonly BindableProperty MinValueProperty =
        BindableProperty.Create(nameof(MinValue), typeof(double), typeof(ArcGaugeView), 0.0, propertyChanged: OnPropertyChanged);
    /// <summary>
    /// With MinValue at 0, the default range is 0 to 100.
    /// </summary>
    public static readonly BindableProperty MaxValueProperty =
        BindableProperty.Create(nameof(MaxValue), typeof(double), typeof(ArcGaugeView), 100.0, propertyChanged: OnPropertyChanged);
    public static readonly BindableProperty UnitProperty =
        BindableProperty.Create(nameof(Unit), typeof(string), typeof(ArcGaugeView), "", propertyChanged: OnPropertyChanged);
    public static readonly BindableProperty CaptionProperty =
        BindableProperty.Create(nameof(Caption), typeof(string), typeof(ArcGaugeView), "", propertyChanged: OnPropertyChanged);
    public static readonly BindableProperty GaugeColorProperty =
        BindableProperty.Create(nameof(GaugeColor), typeof(Color), typeof(ArcGaugeView), Color.FromArgb("#C8A96E"), propertyChanged: OnPropertyChanged);
    /// <summary>
    /// MajorStep and MinorStep default to 0 and are passed to the drawable unchanged; the view does
    /// no step checks.
    /// </summary>
    public static readonly BindableProperty MajorStepProperty =
        BindableProperty.Create(nameof(MajorStep), typeof(double), typeof(ArcGaugeView), 0.0, propertyChanged: OnPropertyChanged);
    public static readonly BindableProperty MinorStepProperty =
        BindableProperty.Create(nameof(MinorStep), typeof(double), typeof(ArcGaugeView), 0.0, propertyChanged: OnPropertyChanged);
    public static readonly BindableProperty ShowScaleLabelsProperty =
        BindableProperty.Create(nameof(ShowScaleLabels), typeof(bool), typeof(ArcGaugeView), false, propertyChanged: OnPropertyChanged);
    public static readonly BindableProperty LabelDivisorProperty =
        BindableProperty.Create(nameof(LabelDivisor), typeof(double), typeof(ArcGaugeView), 1.0, propertyChanged: OnPropertyChanged);
    public static readonly BindableProperty ShowValueTextProperty =
        BindableProperty.Create(nameof(ShowValueText), typeof(bool), typeof(ArcGaugeView), true, propertyChanged: OnPropertyChanged);
    /// <summary>
    /// The default of -1 is passed through as is; any special meaning is left to the drawable.
    /// </summary>
    public static readonly BindableProperty DecimalsProperty =
        BindableProperty.Create(nameof(Decimals), typeof(int), typeof(ArcGaugeView), -1, propertyChanged: OnPropertyChanged);
    
    /// <summary>
    /// Defaults to true, so a new gauge treats Value as present until HasValue is set to false.
    /// </summary>
    public static readonly BindableProperty HasValueProperty =
        BindableProperty.Create(nameof(HasValue), typeof(bool), typeof(ArcGaugeView), true, propertyChanged: OnPropertyChanged);
}
