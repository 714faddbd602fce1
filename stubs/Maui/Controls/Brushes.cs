// Stand-in: brushes, shadow, point/double collections — headless replacement for MAUI, not MAUI itself.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

namespace Microsoft.Maui.Controls;

[TypeConverter(typeof(BrushTypeConverter))]
public abstract partial class Brush : Element
{
    /// <summary>
    /// Each read builds a new brush, unlike MAUI, which keeps one brush per name; Equals still
    /// treats solid brushes of the same color as equal.
    /// </summary>
    public static Brush Default => new SolidColorBrush(null);
    public static SolidColorBrush Transparent => new(Colors.Transparent);
    public static SolidColorBrush Black => new(Colors.Black);
    public static SolidColorBrush White => new(Colors.White);
    public static SolidColorBrush Red => new(Colors.Red);
    public static SolidColorBrush Green => new(Colors.Green);
    public static SolidColorBrush Blue => new(Colors.Blue);
    public static SolidColorBrush Gray => new(Colors.Gray);
    public static SolidColorBrush LightGray => new(Colors.LightGray);
    public static SolidColorBrush DarkGray => new(Colors.DarkGray);
    public static SolidColorBrush Orange => new(Colors.Orange);
    public static SolidColorBrush Yellow => new(Colors.Yellow);

    public abstract bool IsEmpty { get; }
    public static bool IsNullOrEmpty(Brush? brush) => brush == null || brush.IsEmpty;
    public static implicit operator Brush(Color color) => new SolidColorBrush(color);
}

public partial class SolidColorBrush : Brush
{
    public static readonly BindableProperty ColorProperty = BP.Create<SolidColorBrush, Color?>(nameof(Color));
    public SolidColorBrush() { }
    public SolidColorBrush(Color? color) => Color = color;
    public Color? Color { get => (Color?)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    public override bool IsEmpty => Color == null;
    public override bool Equals(object? obj) => obj is SolidColorBrush b && Equals(b.Color, Color);
    public override int GetHashCode() => Color?.GetHashCode() ?? 0;
    public override string ToString() => Color?.ToArgbHex(true) ?? "(empty)";
}

[ContentProperty(nameof(GradientStops))]
public abstract partial class GradientBrush : Brush
{
    /// <summary>
    /// Only stops already in the assigned collection get this brush as parent; stops added later
    /// are not watched, whereas MAUI also parents stops added to the collection afterwards.
    /// </summary>
    public static readonly BindableProperty GradientStopsProperty = BP.Create<GradientBrush, GradientStopCollection>(nameof(GradientStops), null!,
        changed: (b, o, n) => { foreach (var s in n ?? new()) SetParent(s, b); });
    protected GradientBrush() => GradientStops = new GradientStopCollection();
    public GradientStopCollection GradientStops { get => (GradientStopCollection)GetValue(GradientStopsProperty); set => SetValue(GradientStopsProperty, value); }
    public override bool IsEmpty => GradientStops == null || GradientStops.Count == 0;
    public override IEnumerable<Element> ChildElements() => GradientStops ?? (IEnumerable<Element>)Array.Empty<Element>();
}

public partial class LinearGradientBrush : GradientBrush
{
    public static readonly BindableProperty StartPointProperty = BP.Create<LinearGradientBrush, Point>(nameof(StartPoint), new Point(0, 0));
    public static readonly BindableProperty EndPointProperty = BP.Create<LinearGradientBrush, Point>(nameof(EndPoint), new Point(1, 1));
    public LinearGradientBrush() { }
    public LinearGradientBrush(GradientStopCollection gradientStops) => GradientStops = gradientStops;
    public LinearGradientBrush(GradientStopCollection gradientStops, Point startPoint, Point endPoint) { GradientStops = gradientStops; StartPoint = startPoint; EndPoint = endPoint; }
    public Point StartPoint { get => (Point)GetValue(StartPointProperty); set => SetValue(StartPointProperty, value); }
    public Point EndPoint { get => (Point)GetValue(EndPointProperty); set => SetValue(EndPointProperty, value); }
}

public partial class RadialGradientBrush : GradientBrush
{
    public static readonly BindableProperty CenterProperty = BP.Create<RadialGradientBrush, Point>(nameof(Center), new Point(0.5, 0.5));
    public static readonly BindableProperty RadiusProperty = BP.Create<RadialGradientBrush, double>(nameof(Radius), 0.5);
    public RadialGradientBrush() { }
    public RadialGradientBrush(GradientStopCollection gradientStops) => GradientStops = gradientStops;
    public RadialGradientBrush(GradientStopCollection gradientStops, Point center, double radius) { GradientStops = gradientStops; Center = center; Radius = radius; }
    public Point Center { get => (Point)GetValue(CenterProperty); set => SetValue(CenterProperty, value); }
    public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
}

public partial class GradientStop : Element
{
    public static readonly BindableProperty ColorProperty = BP.Create<GradientStop, Color?>(nameof(Color));
    public static readonly BindableProperty OffsetProperty = BP.Create<GradientStop, float>(nameof(Offset));
    public GradientStop() { }
    public GradientStop(Color color, float offset) { Color = color; Offset = offset; }
    public Color? Color { get => (Color?)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    public float Offset { get => (float)GetValue(OffsetProperty); set => SetValue(OffsetProperty, value); }
}

public partial class GradientStopCollection : ObservableCollection<GradientStop>
{
    public GradientStopCollection() { }
    public GradientStopCollection(IEnumerable<GradientStop> stops) : base(stops) { }
}

public partial class BrushTypeConverter : TypeConverter
{
    /// <summary>
    /// Only solid colors are made: a gradient string such as one starting with linear-gradient
    /// reaches ColorParse and throws FormatException, while MAUI's converter builds a gradient
    /// brush from it.
    /// </summary>
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string) || sourceType == typeof(Color);
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        => value is Color c ? new SolidColorBrush(c) : new SolidColorBrush(ColorParse.Parse((string)value));
}

internal static class ColorParse
{
    // "#RGB", "#ARGB", "#RRGGBB", "#AARRGGBB", a Colors name, or "Transparent"/"Default".
    public static Color? Parse(string s)
    {
        s = s.Trim();
        if (s.Length == 0 || s.Equals("Default", StringComparison.OrdinalIgnoreCase)) return null;
        if (s.StartsWith('#')) return Color.FromArgb(s);
        if (s.StartsWith("Colors.")) s = s[7..];
        var f = typeof(Colors).GetField(s, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase);
        if (f?.GetValue(null) is Color c) return c;
        return Color.TryParse(s, out var parsed) ? parsed : throw new FormatException($"Cannot convert \"{s}\" into a Color");
    }
}

public partial class Shadow : Element
{
    public static readonly BindableProperty BrushProperty = BP.Create<Shadow, Brush?>(nameof(Brush), Brush.Black);
    public static readonly BindableProperty OffsetProperty = BP.Create<Shadow, Point>(nameof(Offset), new Point(10, 10));
    public static readonly BindableProperty RadiusProperty = BP.Create<Shadow, float>(nameof(Radius), 10f);
    public static readonly BindableProperty OpacityProperty = BP.Create<Shadow, float>(nameof(Opacity), 1f);
    [TypeConverter(typeof(BrushTypeConverter))]
    public Brush? Brush { get => (Brush?)GetValue(BrushProperty); set => SetValue(BrushProperty, value); }
    public Point Offset { get => (Point)GetValue(OffsetProperty); set => SetValue(OffsetProperty, value); }
    public float Radius { get => (float)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
    public float Opacity { get => (float)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
}

[TypeConverter(typeof(PointCollectionConverter))]
public partial class PointCollection : ObservableCollection<Point>
{
    public PointCollection() { }
    public PointCollection(Point[] points) : base(points) { }
    public static implicit operator PointCollection(Point[] d) => new(d);
}

[TypeConverter(typeof(DoubleCollectionConverter))]
public partial class DoubleCollection : ObservableCollection<double>
{
    public DoubleCollection() { }
    public DoubleCollection(double[] values) : base(values) { }
    public static implicit operator DoubleCollection(double[] d) => new(d);
    public static implicit operator DoubleCollection(float[] f) => new(f.Select(x => (double)x).ToArray());
}

internal static class NumberList
{
    public static double[] Parse(string s) => s.Split(new[] { ' ', ',', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(x => double.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
}

public partial class PointCollectionConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        var n = NumberList.Parse((string)value);
        if (n.Length % 2 != 0) throw new FormatException($"Cannot convert \"{value}\" into PointCollection");
        var pc = new PointCollection();
        for (int i = 0; i < n.Length; i += 2) pc.Add(new Point(n[i], n[i + 1]));
        return pc;
    }
}

public partial class DoubleCollectionConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => new DoubleCollection(NumberList.Parse((string)value));
}
