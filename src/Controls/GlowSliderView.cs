/*
 * Draws a horizontal slider on a GraphicsView and turns pan and tap gestures into a value between
 * Minimum and Maximum. The view holds the bindable properties and the gesture state. A separate
 * drawable holds only a ratio and two colors and paints them. Refresh copies the current
 * properties into that drawable and invalidates, and it runs whenever Value, Minimum, Maximum or
 * either color changes. Value updates continuously while dragging, but ValueChanged is raised only
 * when a pan completes or once per tap.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

// A drawn slider: track, filled part with a soft glow, and a thumb ringed by
// glow circles. Dragging or tapping sets the value; ValueChanged fires when
// the gesture ends.
public sealed class GlowSliderView : GraphicsView
{
    /// <summary>
    /// Two-way by default so a bound source follows every drag step, not only the final value; the
    /// change callback redraws.
    /// </summary>
    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(nameof(Value), typeof(double), typeof(GlowSliderView),
            0.0, BindingMode.TwoWay, propertyChanged: OnValueChanged);
    public static readonly BindableProperty MinimumProperty =
        BindableProperty.Create(nameof(Minimum), typeof(double), typeof(GlowSliderView), 0.0);
    public static readonly BindableProperty MaximumProperty =
        BindableProperty.Create(nameof(Maximum), typeof(double), typeof(GlowSliderView), 100.0);
    public static readonly BindableProperty TrackColorProperty =
        BindableProperty.Create(nameof(TrackColor), typeof(Color), typeof(GlowSliderView),
            Color.FromArgb("#141C30"));
    public static readonly BindableProperty ActiveColorProperty =
        BindableProperty.Create(nameof(ActiveColor), typeof(Color), typeof(GlowSliderView),
            Color.FromArgb("#C8A96E"));

    public double Value      { get => (double)GetValue(ValueProperty);   set => SetValue(ValueProperty, value); }
    public double Minimum    { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum    { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public Color  TrackColor { get => (Color)GetValue(TrackColorProperty);  set => SetValue(TrackColorProperty, value); }
    public Color  ActiveColor{ get => (Color)GetValue(ActiveColorProperty); set => SetValue(ActiveColorProperty, value); }

    public event EventHandler<double>? ValueChanged;

    private readonly GlowSliderDrawable _drawable = new();
    /// <summary>
    /// Value at the moment a pan begins; pan offsets are totals from the start point, so each
    /// Running step is applied to this base rather than to the current value.
    /// </summary>
    private double _panStartValue;

    public GlowSliderView()
    {
        HeightRequest = 32;
        Drawable = _drawable;

        var pan = new PanGestureRecognizer();
        pan.PanUpdated += OnPan;
        GestureRecognizers.Add(pan);

        var tap = new TapGestureRecognizer();
        tap.Tapped += OnTapped;
        GestureRecognizers.Add(tap);
    }

    private static void OnValueChanged(BindableObject b, object o, object n)
        => ((GlowSliderView)b).Refresh();

    private void OnTapped(object? sender, TappedEventArgs e)
    {
        var p = e.GetPosition(this);
        // GetPosition can return null, in which case the tap is ignored.
        if (p is { } point) SetValueFromX(point.X);
    }

    private void OnPan(object? sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                _panStartValue = Value;
                break;
            case GestureStatus.Running:
                var range = Maximum - Minimum;
                // Horizontal drag distance is scaled to the value range by the view width, with
                // Math.Max avoiding division by zero before layout. Example: range 0..100, Width
                // 200, start value 20 and TotalX 50 give delta 25 and Value 45; the clamp pins
                // overshooting drags to the ends.
                var delta = e.TotalX / Math.Max(Width, 1) * range;
                Value = Math.Clamp(_panStartValue + delta, Minimum, Maximum);
                break;
            case GestureStatus.Completed:
                // Only the final value of a drag is reported here; intermediate values reach
                // listeners solely through the Value property.
                ValueChanged?.Invoke(this, Value);
                break;
        }
    }

    private void SetValueFromX(double x)
    {
        var range = Maximum - Minimum;
        // A tap maps its position directly to a value rather than moving relative to the thumb.
        // Example: x 150 on a 200-wide view gives ratio 0.75, so with range 0..100 the value
        // becomes 75.
        var ratio = Math.Clamp(x / Math.Max(Width, 1), 0, 1);
        Value = Minimum + ratio * range;
        ValueChanged?.Invoke(this, Value);
    }

    private void Refresh()
    {
        // An empty or inverted range draws the fill as empty instead of dividing by zero or a
        // negative span.
        _drawable.Ratio       = Maximum > Minimum ? (Value - Minimum) / (Maximum - Minimum) : 0;
        _drawable.TrackColor  = TrackColor;
        _drawable.ActiveColor = ActiveColor;
        Invalidate();
    }

    protected override void OnPropertyChanged(string? propertyName = null)
    {
        base.OnPropertyChanged(propertyName);
        // Value is not listed because its own property-changed callback already refreshes.
        if (propertyName is nameof(TrackColor) or nameof(ActiveColor)
            or nameof(Minimum) or nameof(Maximum))
            Refresh();
    }
}

internal sealed class GlowSliderDrawable : IDrawable
{
    public double Ratio       { get; set; }
    public Color  TrackColor  { get; set; } = Color.FromArgb("#141C30");
    public Color  ActiveColor { get; set; } = Color.FromArgb("#C8A96E");

    public void Draw(ICanvas canvas, RectF rect)
    {
        // The track is inset by half its height at each end so its rounded caps stay inside the
        // view. Example: a 200 by 32 rect gives trackX 5, trackY 11 and trackW 190.
        const float trackH = 10f;
        var trackY = (rect.Height - trackH) / 2;
        var trackX = trackH / 2;
        var trackW = rect.Width - trackH;

        // Track background
        canvas.FillColor = TrackColor;
        canvas.FillRoundedRectangle(trackX, trackY, trackW, trackH, trackH / 2);

        var fillW = (float)(trackW * Ratio);

        // A fill narrower than one unit is skipped, so near the minimum only the thumb is drawn at
        // the track's left end.
        if (fillW > 1f)
        {
            // Glow layers go from widest and faintest to narrowest: i 3 grows the bar by 6 on
            // every side at alpha 0.06, i 1 by 2 at alpha 0.18, so the overlap brightens toward
            // the bar.
            for (int i = 3; i >= 1; i--)
            {
                canvas.FillColor = ActiveColor.WithAlpha(0.06f * (4 - i));
                canvas.FillRoundedRectangle(
                    trackX - i * 2, trackY - i * 2,
                    fillW + i * 4, trackH + i * 4,
                    (trackH + i * 4) / 2);
            }

            canvas.FillColor = ActiveColor;
            canvas.FillRoundedRectangle(trackX, trackY, fillW, trackH, trackH / 2);
        }

        // Glow rings behind thumb
        var cx = trackX + fillW;
        // The thumb is centered at the fill's right end, so at Ratio 0.5 on a 190-wide track it
        // sits at x 100.
        var cy = rect.Height / 2;
        var r  = trackH * 0.9f;

        // Rings of radius r+12, r+8 and r+4 at alpha 0.1, 0.2 and 0.3 are painted outermost first,
        // so the strongest lies nearest the thumb.
        for (int i = 3; i >= 1; i--)
        {
            canvas.FillColor = ActiveColor.WithAlpha(0.10f * (4 - i));
            canvas.FillCircle(cx, cy, r + i * 4);
        }

        // Thumb
        canvas.FillColor = Colors.White;
        canvas.FillCircle(cx, cy, r);
        canvas.StrokeColor = ActiveColor;
        canvas.StrokeSize  = 2;
        canvas.DrawCircle(cx, cy, r);
    }
}
