// Stand-in: shapes and geometries (Shape, Rectangle, RoundRectangle, Ellipse, Line, Path, Polygon, Polyline, PathGeometry + mini-language parser) — headless replacement for MAUI, not MAUI itself.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

namespace Microsoft.Maui.Graphics
{
    // In MAUI this interface comes from Microsoft.Maui.Core (namespace Microsoft.Maui.Graphics); Border.StrokeShape uses it.
    [System.ComponentModel.TypeConverter(typeof(Microsoft.Maui.Controls.Shapes.StrokeShapeTypeConverter))]
    public partial interface IShape
    {
        PathF PathForBounds(Rect bounds);
    }
}

namespace Microsoft.Maui.Controls.Shapes
{
    public enum PenLineCap { Flat, Square, Round }
    public enum PenLineJoin { Miter, Bevel, Round }
    public enum FillRule { EvenOdd, Nonzero }
    public enum SweepDirection { CounterClockwise, Clockwise }

    public abstract partial class Shape : View, IShape
    {
        public static readonly BindableProperty FillProperty = BP.Create<Shape, Brush?>(nameof(Fill));
        public static readonly BindableProperty StrokeProperty = BP.Create<Shape, Brush?>(nameof(Stroke));
        public static readonly BindableProperty StrokeThicknessProperty = BP.Create<Shape, double>(nameof(StrokeThickness), 1d);
        public static readonly BindableProperty StrokeDashArrayProperty = BP.Create<Shape, DoubleCollection?>(nameof(StrokeDashArray));
        public static readonly BindableProperty StrokeDashOffsetProperty = BP.Create<Shape, double>(nameof(StrokeDashOffset));
        public static readonly BindableProperty StrokeLineCapProperty = BP.Create<Shape, PenLineCap>(nameof(StrokeLineCap));
        public static readonly BindableProperty StrokeLineJoinProperty = BP.Create<Shape, PenLineJoin>(nameof(StrokeLineJoin));
        public static readonly BindableProperty StrokeMiterLimitProperty = BP.Create<Shape, double>(nameof(StrokeMiterLimit), 10d);
        public static readonly BindableProperty AspectProperty = BP.Create<Shape, Stretch>(nameof(Aspect));

        [TypeConverter(typeof(BrushTypeConverter))]
        public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }
        [TypeConverter(typeof(BrushTypeConverter))]
        public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
        public DoubleCollection? StrokeDashArray { get => (DoubleCollection?)GetValue(StrokeDashArrayProperty); set => SetValue(StrokeDashArrayProperty, value); }
        public double StrokeDashOffset { get => (double)GetValue(StrokeDashOffsetProperty); set => SetValue(StrokeDashOffsetProperty, value); }
        public PenLineCap StrokeLineCap { get => (PenLineCap)GetValue(StrokeLineCapProperty); set => SetValue(StrokeLineCapProperty, value); }
        public PenLineJoin StrokeLineJoin { get => (PenLineJoin)GetValue(StrokeLineJoinProperty); set => SetValue(StrokeLineJoinProperty, value); }
        public double StrokeMiterLimit { get => (double)GetValue(StrokeMiterLimitProperty); set => SetValue(StrokeMiterLimitProperty, value); }
        public Stretch Aspect { get => (Stretch)GetValue(AspectProperty); set => SetValue(AspectProperty, value); }

        // The outline in the shape's own coordinates.
        public abstract PathF GetPath();
        /// <summary>
        /// In this stub the bounds and Aspect are ignored and the path comes back in the shape's
        /// own coordinates, unlike MAUI, which scales and places the path inside the bounds
        /// according to Aspect.
        /// </summary>
        public virtual PathF PathForBounds(Rect bounds) => GetPath();
    }

    public partial class Rectangle : Shape
    {
        public static readonly BindableProperty RadiusXProperty = BP.Create<Rectangle, double>(nameof(RadiusX));
        public static readonly BindableProperty RadiusYProperty = BP.Create<Rectangle, double>(nameof(RadiusY));
        public double RadiusX { get => (double)GetValue(RadiusXProperty); set => SetValue(RadiusXProperty, value); }
        public double RadiusY { get => (double)GetValue(RadiusYProperty); set => SetValue(RadiusYProperty, value); }
        public override PathF GetPath() => PathForBounds(new Rect(0, 0, Math.Max(Width, 0), Math.Max(Height, 0)));
        public override PathF PathForBounds(Rect b) { var p = new PathF(); p.AppendRoundedRectangle(b, (float)RadiusX); return p; }
    }

    public sealed partial class RoundRectangle : Shape
    {
        public static readonly BindableProperty CornerRadiusProperty = BP.Create<RoundRectangle, CornerRadius>(nameof(CornerRadius));
        public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public override PathF GetPath() => PathForBounds(new Rect(0, 0, Math.Max(Width, 0), Math.Max(Height, 0)));
        public override PathF PathForBounds(Rect b)
        {
            var c = CornerRadius; var p = new PathF();
            p.AppendRoundedRectangle(b, (float)c.TopLeft, (float)c.TopRight, (float)c.BottomLeft, (float)c.BottomRight);
            return p;
        }
    }

    public sealed partial class Ellipse : Shape
    {
        public override PathF GetPath() => PathForBounds(new Rect(0, 0, Math.Max(Width, 0), Math.Max(Height, 0)));
        public override PathF PathForBounds(Rect b) { var p = new PathF(); p.AppendEllipse(b); return p; }
    }

    public sealed partial class Line : Shape
    {
        public static readonly BindableProperty X1Property = BP.Create<Line, double>(nameof(X1));
        public static readonly BindableProperty Y1Property = BP.Create<Line, double>(nameof(Y1));
        public static readonly BindableProperty X2Property = BP.Create<Line, double>(nameof(X2));
        public static readonly BindableProperty Y2Property = BP.Create<Line, double>(nameof(Y2));
        public Line() { }
        public Line(double x1, double y1, double x2, double y2) { X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; }
        public double X1 { get => (double)GetValue(X1Property); set => SetValue(X1Property, value); }
        public double Y1 { get => (double)GetValue(Y1Property); set => SetValue(Y1Property, value); }
        public double X2 { get => (double)GetValue(X2Property); set => SetValue(X2Property, value); }
        public double Y2 { get => (double)GetValue(Y2Property); set => SetValue(Y2Property, value); }
        public override PathF GetPath() { var p = new PathF(); p.MoveTo((float)X1, (float)Y1); p.LineTo((float)X2, (float)Y2); return p; }
    }

    public sealed partial class Path : Shape
    {
        public static readonly BindableProperty DataProperty = BP.Create<Path, Geometry?>(nameof(Data));
        public Path() { }
        public Path(Geometry data) => Data = data;
        [TypeConverter(typeof(PathGeometryConverter))]
        public Geometry? Data { get => (Geometry?)GetValue(DataProperty); set => SetValue(DataProperty, value); }
        public override PathF GetPath() { var p = new PathF(); Data?.AppendPath(p); return p; }
    }

    public sealed partial class Polygon : Shape
    {
        public static readonly BindableProperty PointsProperty = BP.Create<Polygon, PointCollection>(nameof(Points), null!);
        public static readonly BindableProperty FillRuleProperty = BP.Create<Polygon, FillRule>(nameof(FillRule));
        public Polygon() => Points = new PointCollection();
        public Polygon(PointCollection points) => Points = points;
        public PointCollection Points { get => (PointCollection)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
        public FillRule FillRule { get => (FillRule)GetValue(FillRuleProperty); set => SetValue(FillRuleProperty, value); }
        public override PathF GetPath() { var p = PolyPath.Of(Points); p.Close(); return p; }
    }

    public sealed partial class Polyline : Shape
    {
        public static readonly BindableProperty PointsProperty = BP.Create<Polyline, PointCollection>(nameof(Points), null!);
        public static readonly BindableProperty FillRuleProperty = BP.Create<Polyline, FillRule>(nameof(FillRule));
        public Polyline() => Points = new PointCollection();
        public Polyline(PointCollection points) => Points = points;
        public PointCollection Points { get => (PointCollection)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
        public FillRule FillRule { get => (FillRule)GetValue(FillRuleProperty); set => SetValue(FillRuleProperty, value); }
        public override PathF GetPath() => PolyPath.Of(Points);
    }

    internal static class PolyPath
    {
        public static PathF Of(IEnumerable<Point>? points)
        {
            var p = new PathF(); bool first = true;
            foreach (var pt in points ?? Array.Empty<Point>()) { if (first) p.MoveTo((float)pt.X, (float)pt.Y); else p.LineTo((float)pt.X, (float)pt.Y); first = false; }
            return p;
        }
    }

    // ---- geometry ----
    [TypeConverter(typeof(PathGeometryConverter))]
    public abstract partial class Geometry : BindableObject
    {
        public abstract void AppendPath(PathF path);
    }

    public partial class LineGeometry : Geometry
    {
        public LineGeometry() { }
        public LineGeometry(Point startPoint, Point endPoint) { StartPoint = startPoint; EndPoint = endPoint; }
        /// <summary>
        /// Here these are plain auto-properties, as are the other geometry, figure and segment
        /// properties in this file, unlike MAUI, where they are bindable properties; so bindings,
        /// styles and property-change notifications do not reach them in this stub.
        /// </summary>
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
        public override void AppendPath(PathF path) { path.MoveTo((float)StartPoint.X, (float)StartPoint.Y); path.LineTo((float)EndPoint.X, (float)EndPoint.Y); }
    }

    public partial class RectangleGeometry : Geometry
    {
        public RectangleGeometry() { }
        public RectangleGeometry(Rect rect) => Rect = rect;
        public Rect Rect { get; set; }
        public override void AppendPath(PathF path) => path.AppendRectangle(Rect);
    }

    public partial class EllipseGeometry : Geometry
    {
        public EllipseGeometry() { }
        public EllipseGeometry(Point center, double radiusX, double radiusY) { Center = center; RadiusX = radiusX; RadiusY = radiusY; }
        public Point Center { get; set; }
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
        public override void AppendPath(PathF path) => path.AppendEllipse((float)(Center.X - RadiusX), (float)(Center.Y - RadiusY), (float)(2 * RadiusX), (float)(2 * RadiusY));
    }

    [ContentProperty(nameof(Children))]
    public partial class GeometryGroup : Geometry
    {
        public GeometryCollection Children { get; set; } = new();
        public FillRule FillRule { get; set; }
        public override void AppendPath(PathF path) { foreach (var g in Children) g.AppendPath(path); }
    }

    public partial class GeometryCollection : ObservableCollection<Geometry> { }

    [ContentProperty(nameof(Figures))]
    public sealed partial class PathGeometry : Geometry
    {
        public PathGeometry() { }
        public PathGeometry(PathFigureCollection figures) => Figures = figures;
        public PathGeometry(PathFigureCollection figures, FillRule fillRule) { Figures = figures; FillRule = fillRule; }
        public PathFigureCollection Figures { get; set; } = new();
        public FillRule FillRule { get; set; }
        public override void AppendPath(PathF path) { foreach (var f in Figures) f.AppendPath(path); }
        public override string ToString() => string.Join(" ", Figures);
    }

    public sealed partial class PathFigureCollection : ObservableCollection<PathFigure> { }
    public sealed partial class PathSegmentCollection : ObservableCollection<PathSegment> { }

    [ContentProperty(nameof(Segments))]
    public sealed partial class PathFigure : BindableObject
    {
        public PathSegmentCollection Segments { get; set; } = new();
        public Point StartPoint { get; set; }
        public bool IsClosed { get; set; }
        public bool IsFilled { get; set; } = true;
        internal void AppendPath(PathF path)
        {
            path.MoveTo((float)StartPoint.X, (float)StartPoint.Y);
            var cur = StartPoint;
            foreach (var s in Segments) cur = s.AppendTo(path, cur);
            if (IsClosed) path.Close();
        }
        public override string ToString() => $"M{StartPoint.X.ToString(CultureInfo.InvariantCulture)},{StartPoint.Y.ToString(CultureInfo.InvariantCulture)} " + string.Join(" ", Segments) + (IsClosed ? " Z" : "");
    }

    public abstract partial class PathSegment : BindableObject
    {
        internal abstract Point AppendTo(PathF path, Point current);
        internal static float F(double d) => (float)d;
        internal static string S(Point p) => p.X.ToString(CultureInfo.InvariantCulture) + "," + p.Y.ToString(CultureInfo.InvariantCulture);
    }

    public sealed partial class LineSegment : PathSegment
    {
        public LineSegment() { }
        public LineSegment(Point point) => Point = point;
        public Point Point { get; set; }
        internal override Point AppendTo(PathF path, Point c) { path.LineTo(F(Point.X), F(Point.Y)); return Point; }
        public override string ToString() => "L" + S(Point);
    }

    public sealed partial class BezierSegment : PathSegment
    {
        public BezierSegment() { }
        public BezierSegment(Point point1, Point point2, Point point3) { Point1 = point1; Point2 = point2; Point3 = point3; }
        public Point Point1 { get; set; }
        public Point Point2 { get; set; }
        public Point Point3 { get; set; }
        internal override Point AppendTo(PathF path, Point c) { path.CurveTo(F(Point1.X), F(Point1.Y), F(Point2.X), F(Point2.Y), F(Point3.X), F(Point3.Y)); return Point3; }
        public override string ToString() => "C" + S(Point1) + " " + S(Point2) + " " + S(Point3);
    }

    public sealed partial class QuadraticBezierSegment : PathSegment
    {
        public QuadraticBezierSegment() { }
        public QuadraticBezierSegment(Point point1, Point point2) { Point1 = point1; Point2 = point2; }
        public Point Point1 { get; set; }
        public Point Point2 { get; set; }
        internal override Point AppendTo(PathF path, Point c) { path.QuadTo(F(Point1.X), F(Point1.Y), F(Point2.X), F(Point2.Y)); return Point2; }
        public override string ToString() => "Q" + S(Point1) + " " + S(Point2);
    }

    public sealed partial class ArcSegment : PathSegment
    {
        public ArcSegment() { }
        public ArcSegment(Point point, Size size, double rotationAngle, SweepDirection sweepDirection, bool isLargeArc)
        { Point = point; Size = size; RotationAngle = rotationAngle; SweepDirection = sweepDirection; IsLargeArc = isLargeArc; }
        public Point Point { get; set; }
        public Size Size { get; set; }
        public double RotationAngle { get; set; }
        public SweepDirection SweepDirection { get; set; }
        public bool IsLargeArc { get; set; }

        // SVG endpoint arc → cubic Béziers (each ≤ 90°).
        internal override Point AppendTo(PathF path, Point c)
        {
            double rx = Math.Abs(Size.Width), ry = Math.Abs(Size.Height);
            if (rx == 0 || ry == 0 || c == Point) { path.LineTo(F(Point.X), F(Point.Y)); return Point; }
            double phi = RotationAngle * Math.PI / 180, cos = Math.Cos(phi), sin = Math.Sin(phi);
            double dx = (c.X - Point.X) / 2, dy = (c.Y - Point.Y) / 2;
            double x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;
            double l = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
            if (l > 1) { rx *= Math.Sqrt(l); ry *= Math.Sqrt(l); }
            bool sweep = SweepDirection == SweepDirection.Clockwise;
            double num = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1, den = rx * rx * y1 * y1 + ry * ry * x1 * x1;
            double k = Math.Sqrt(Math.Max(0, num / den)) * (IsLargeArc == sweep ? -1 : 1);
            double cx1 = k * rx * y1 / ry, cy1 = -k * ry * x1 / rx;
            double cx = cos * cx1 - sin * cy1 + (c.X + Point.X) / 2, cy = sin * cx1 + cos * cy1 + (c.Y + Point.Y) / 2;
            double a1 = Math.Atan2((y1 - cy1) / ry, (x1 - cx1) / rx), a2 = Math.Atan2((-y1 - cy1) / ry, (-x1 - cx1) / rx);
            double da = a2 - a1;
            if (sweep && da < 0) da += 2 * Math.PI; else if (!sweep && da > 0) da -= 2 * Math.PI;
            int n = (int)Math.Ceiling(Math.Abs(da) / (Math.PI / 2) - 1e-9); if (n < 1) n = 1;
            double step = da / n, t = 4.0 / 3 * Math.Tan(step / 4);
            Point R(double x, double y) => new(cos * x - sin * y + cx, sin * x + cos * y + cy);
            double a = a1;
            for (int i = 0; i < n; i++, a += step)
            {
                double b = a + step;
                double ax = rx * Math.Cos(a), ay = ry * Math.Sin(a), bx = rx * Math.Cos(b), by = ry * Math.Sin(b);
                var c1 = R(ax - t * rx * Math.Sin(a), ay + t * ry * Math.Cos(a));
                var c2 = R(bx + t * rx * Math.Sin(b), by - t * ry * Math.Cos(b));
                var e = i == n - 1 ? Point : R(bx, by);
                path.CurveTo(F(c1.X), F(c1.Y), F(c2.X), F(c2.Y), F(e.X), F(e.Y));
            }
            return Point;
        }
        public override string ToString() => $"A{S(new Point(Size.Width, Size.Height))} {RotationAngle.ToString(CultureInfo.InvariantCulture)} {(IsLargeArc ? 1 : 0)} {(int)SweepDirection} {S(Point)}";
    }

    // Border.StrokeShape strings: "Rectangle", "RoundRectangle 8", "RoundRectangle 16,16,0,0", "Ellipse", path data.
    public partial class StrokeShapeTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        {
            var s = ((string)value).Trim();
            int sp = s.IndexOfAny(new[] { ' ', ',' });
            var head = sp < 0 ? s : s[..sp]; var rest = sp < 0 ? "" : s[(sp + 1)..].Trim();
            switch (head)
            {
                case "Rectangle": return new Rectangle();
                case "Ellipse": return new Ellipse();
                case "Line": { var n = NumberList.Parse(rest); return n.Length >= 4 ? new Line(n[0], n[1], n[2], n[3]) : new Line(); }
                case "Polygon": return new Polygon((PointCollection)new PointCollectionConverter().ConvertFromInvariantString(rest)!);
                case "Polyline": return new Polyline((PointCollection)new PointCollectionConverter().ConvertFromInvariantString(rest)!);
                case "Path": return new Path((Geometry)new PathGeometryConverter().ConvertFromInvariantString(rest)!);
                case "RoundRectangle":
                    {
                        var n = NumberList.Parse(rest);
                        return new RoundRectangle { CornerRadius = n.Length switch { 0 => default, 1 => new CornerRadius(n[0]), _ => new CornerRadius(n[0], n[1], n.Length > 2 ? n[2] : 0, n.Length > 3 ? n[3] : 0) } };
                    }
            }
            throw new FormatException($"Cannot convert \"{s}\" into a shape");
        }
    }

    // The path mini-language: F0/F1, M/m L/l H/h V/v C/c S/s Q/q T/t A/a Z/z, implicit repeats.
    public partial class PathGeometryConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => Parse((string)value);

        public static PathGeometry Parse(string data)
        {
            var g = new PathGeometry(); int i = 0; PathFigure? fig = null;
            Point cur = default, start = default, lastCtrl = default; char cmd = ' ', prev = ' ';
            void Ws() { while (i < data.Length && (char.IsWhiteSpace(data[i]) || data[i] == ',')) i++; }
            double Num()
            {
                Ws(); int s = i;
                if (i < data.Length && data[i] is '-' or '+') i++;
                bool dot = false;
                while (i < data.Length && (char.IsDigit(data[i]) || (data[i] == '.' && !dot))) { if (data[i] == '.') dot = true; i++; }
                if (i < data.Length && data[i] is 'e' or 'E') { i++; if (i < data.Length && data[i] is '-' or '+') i++; while (i < data.Length && char.IsDigit(data[i])) i++; }
                if (s == i) throw new FormatException($"Path data: number expected at {s} in \"{data}\"");
                return double.Parse(data.AsSpan(s, i - s), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            bool Flag() { Ws(); if (i < data.Length && data[i] is '0' or '1') return data[i++] == '1'; throw new FormatException($"Path data: flag expected at {i}"); }
            Point Pt(bool rel) { var x = Num(); var y = Num(); return rel ? new Point(cur.X + x, cur.Y + y) : new Point(x, y); }
            void Add(PathSegment s) { if (fig == null) { fig = new PathFigure { StartPoint = cur }; g.Figures.Add(fig); } fig.Segments.Add(s); }
            while (true)
            {
                Ws();
                if (i >= data.Length) break;
                char ch = data[i];
                if (char.IsLetter(ch)) { cmd = ch; i++; }
                else if (cmd == ' ') throw new FormatException($"Path data: command expected at {i} in \"{data}\"");
                bool rel = char.IsLower(cmd); char exec = char.ToUpperInvariant(cmd);
                switch (char.ToUpperInvariant(cmd))
                {
                    case 'F': g.FillRule = Num() == 1 ? FillRule.Nonzero : FillRule.EvenOdd; cmd = ' '; break;
                    case 'M':
                        cur = start = Pt(rel); fig = new PathFigure { StartPoint = cur }; g.Figures.Add(fig);
                        cmd = rel ? 'l' : 'L'; // following pairs are line-tos
                        break;
                    case 'L': cur = Pt(rel); Add(new LineSegment(cur)); break;
                    case 'H': { var x = Num(); cur = new Point(rel ? cur.X + x : x, cur.Y); Add(new LineSegment(cur)); break; }
                    case 'V': { var y = Num(); cur = new Point(cur.X, rel ? cur.Y + y : y); Add(new LineSegment(cur)); break; }
                    case 'C': { var p1 = Pt(rel); var p2 = Pt(rel); var p3 = Pt(rel); Add(new BezierSegment(p1, p2, p3)); lastCtrl = p2; cur = p3; break; }
                    case 'S':
                        {
                            var p1 = char.ToUpperInvariant(prev) is 'C' or 'S' ? new Point(2 * cur.X - lastCtrl.X, 2 * cur.Y - lastCtrl.Y) : cur;
                            var p2 = Pt(rel); var p3 = Pt(rel); Add(new BezierSegment(p1, p2, p3)); lastCtrl = p2; cur = p3; break;
                        }
                    case 'Q': { var p1 = Pt(rel); var p2 = Pt(rel); Add(new QuadraticBezierSegment(p1, p2)); lastCtrl = p1; cur = p2; break; }
                    case 'T':
                        {
                            var p1 = char.ToUpperInvariant(prev) is 'Q' or 'T' ? new Point(2 * cur.X - lastCtrl.X, 2 * cur.Y - lastCtrl.Y) : cur;
                            var p2 = Pt(rel); Add(new QuadraticBezierSegment(p1, p2)); lastCtrl = p1; cur = p2; break;
                        }
                    case 'A':
                        {
                            var size = new Size(Num(), Num()); var rot = Num(); var large = Flag(); var sweep = Flag(); var p = Pt(rel);
                            Add(new ArcSegment(p, size, rot, sweep ? SweepDirection.Clockwise : SweepDirection.CounterClockwise, large)); cur = p; break;
                        }
                    case 'Z':
                        if (fig != null) fig.IsClosed = true;
                        cur = start; fig = null; cmd = ' '; break;
                    default: throw new FormatException($"Path data: unknown command '{cmd}' in \"{data}\"");
                }
                prev = exec;
            }
            return g;
        }
    }
}
