using Microsoft.Maui.Controls.Shapes;
using Shapes = Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Controls;

/// <summary>
/// An emoji weather icon that renders natively on every platform.
/// Color emoji glyphs render across Android, iOS/Mac Catalyst and
/// Windows. The lone exception is 🌫️ (fog) — color-emoji fonts ship
/// its codepoint (U+1F32B) as wide blank space. When <see cref="Emoji"/>
/// equals that codepoint we draw a vector fog glyph instead, and it
/// adapts to light/dark using the app's theme resources.
/// </summary>
public class WeatherIcon : ContentView
{
    /// <summary>
    /// A change to either property rebuilds Content through Update.
    /// </summary>
    public static readonly BindableProperty EmojiProperty =
        BindableProperty.Create(nameof(Emoji), typeof(string), typeof(WeatherIcon), "",
            BindingMode.OneWay, propertyChanged: (b, _, _) => ((WeatherIcon)b).Update());

    public static readonly BindableProperty SizeProperty =
        BindableProperty.Create(nameof(Size), typeof(double), typeof(WeatherIcon), 24d,
            BindingMode.OneWay, propertyChanged: (b, _, _) => ((WeatherIcon)b).Update());

    public string Emoji
    {
        get => (string)GetValue(EmojiProperty);
        set => SetValue(EmojiProperty, value);
    }

    /// <summary>Glyph size in device-independent points.</summary>
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private readonly Label _label;
    private readonly Shapes.Path _fog;

    public WeatherIcon()
    {
        _label = new Label
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        _fog = new Shapes.Path
        {
            // Three stacked wavy bands — the classic fog/mist pictogram.
            Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(
                "M3,7.5 C5,6 7,6 9,7.5 C11,9 13,9 15,7.5 C16.5,6.4 18,6.3 19.5,7 "
              + "M2,12.5 C4,11 6,11 8,12.5 C10,14 12,14 14,12.5 C16,11 18,11 20,12.5 C20.8,13.1 21.5,13.3 22,13.3 "
              + "M5,17.5 C7,16 9,16 11,17.5 C13,19 15,19 17,17.5 C17.8,16.9 18.5,16.7 19.5,16.8"),
            StrokeLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Aspect = Stretch.Uniform,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // The stroke brush switches whenever the app theme changes, so Update does not need to
        // track the theme.
        _fog.SetAppTheme(Shapes.Shape.StrokeProperty,
            new SolidColorBrush(Color.FromArgb("#5C6B82")),   // light mode
            new SolidColorBrush(Color.FromArgb("#AEB9CC")));  // dark mode

        HorizontalOptions = LayoutOptions.Center;
        VerticalOptions = LayoutOptions.Center;
        // propertyChanged does not fire for default values, so this call shows the initial empty
        // label.
        Update();
    }

    private void Update()
    {
        // The match is ordinal and includes the U+FE0F variation selector, so a bare U+1F32B
        // without it still goes to the text label.
        if (Emoji == "🌫\uFE0F")
        {
            // The fog box is 1.2 times the font size, so Size 24 gives a 28.8-point square that
            // Uniform stretch fills.
            _fog.WidthRequest = _fog.HeightRequest = Size * 1.2;
            // The stroke scales with the glyph but never drops below 1.5: Size 24 gives about
            // 2.67, and any Size under 13.5 uses the floor.
            _fog.StrokeThickness = Math.Max(1.5, Size / 9);
            Content = _fog;
            return;
        }

        _label.Text = Emoji;
        _label.FontSize = Size;
        Content = _label;
    }
}
