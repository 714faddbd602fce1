// Stand-in: XAML value conversion (strings → Color, Thickness, GridLength, LayoutOptions, ...) — headless replacement for MAUI's type converters, not MAUI itself.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Microsoft.Maui.Controls.Xaml
{
    internal static class XamlConvert
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const BindingFlags PublicStatic = BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Each named size maps to one fixed number here; in MAUI the value for a name depends on
        /// the platform.
        /// </summary>
        static readonly Dictionary<string, double> NamedFontSizes = new(StringComparer.OrdinalIgnoreCase)
        { ["Default"] = 14, ["Micro"] = 10, ["Small"] = 12, ["Medium"] = 16, ["Large"] = 20, ["Body"] = 16, ["Header"] = 24,
          ["Title"] = 24, ["Subtitle"] = 20, ["Caption"] = 12, ["Small"] = 12 };

        /// <summary>Converts a parsed XAML value (string, Color, ...) to the member type. <paramref name="typeResolver"/> resolves type names (x:Type contexts).</summary>
        public static object? To(object? value, Type type, string? memberName, Func<string, Type?>? typeResolver)
        {
            if (value == null || type == typeof(object) && value is not string) return value;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsInstanceOfType(value)) return value;
            if (value is Color c && t.IsAssignableFrom(Ty("Microsoft.Maui.Controls.SolidColorBrush"))) return Activator.CreateInstance(Ty("Microsoft.Maui.Controls.SolidColorBrush")!, c);
            if (value is string s) return FromString(s, t, memberName, typeResolver);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(t) && !t.IsEnum)
                try { return System.Convert.ChangeType(value, t, Inv); } catch (Exception) { }
            return Implicit(value, t, out var r) ? r : value;
        }

        static Type? Ty(string name) => typeof(BindableObject).Assembly.GetType(name);

        static double D(string s) => double.Parse(s.Trim(), NumberStyles.Float, Inv);
        static double[] Nums(string s) => s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(D).ToArray();

        public static object? FromString(string s, Type t, string? memberName, Func<string, Type?>? typeResolver)
        {
            if (t == typeof(string) || t == typeof(object)) return s;
            var str = s.Trim();
            if (t.IsEnum) return ParseEnum(str, t);
            if (t == typeof(bool)) return bool.Parse(str);
            if (t == typeof(double) && memberName == "FontSize" && NamedFontSizes.TryGetValue(str, out var fs)) return fs;
            if (t == typeof(char)) return str.Length > 0 ? str[0] : '\0';
            if (t == typeof(double) || t == typeof(float) || t == typeof(decimal)) return System.Convert.ChangeType(double.Parse(str, NumberStyles.Float, Inv), t, Inv);
            if (t.IsPrimitive) return System.Convert.ChangeType(long.Parse(str, NumberStyles.Integer, Inv), t, Inv);
            if (t == typeof(Color)) return ParseColor(str);
            if (t == typeof(Type)) return typeResolver?.Invoke(str) ?? throw new XamlParseException($"Type {str} not found");
            if (t == typeof(TimeSpan)) return TimeSpan.Parse(str, Inv);
            if (t == typeof(Uri)) return new Uri(str, UriKind.RelativeOrAbsolute);
            if (t == typeof(Thickness)) { var v = Nums(str); return v.Length switch { 1 => new Thickness(v[0]), 2 => new Thickness(v[0], v[1]), 4 => new Thickness(v[0], v[1], v[2], v[3]), _ => throw Bad(s, t) }; }
            if (t == typeof(CornerRadius)) { var v = Nums(str); return v.Length switch { 1 => new CornerRadius(v[0]), 4 => new CornerRadius(v[0], v[1], v[2], v[3]), _ => throw Bad(s, t) }; }
            if (t == typeof(GridLength)) return ParseGridLength(str);
            if (t == typeof(Rect)) { var v = Nums(str); return new Rect(v[0], v[1], v[2], v[3]); }
            if (t == typeof(Point)) { var v = Nums(str); return new Point(v[0], v[1]); }
            if (t == typeof(Size)) { var v = Nums(str); return new Size(v[0], v.Length > 1 ? v[1] : v[0]); }
            if (t == typeof(LayoutOptions)) return StaticMember(t, str.Replace("LayoutOptions.", "")) ?? throw Bad(s, t);
            switch (t.FullName)
            {
                case "Microsoft.Maui.Controls.RowDefinitionCollection":
                case "Microsoft.Maui.Controls.ColumnDefinitionCollection":
                {
                    var coll = (System.Collections.IList)Activator.CreateInstance(t)!;
                    var def = Ty(t.FullName.Replace("Collection", ""))!;
                    foreach (var part in str.Split(',', StringSplitOptions.RemoveEmptyEntries)) coll.Add(Activator.CreateInstance(def, ParseGridLength(part.Trim())));
                    return coll;
                }
                case "Microsoft.Maui.Controls.PointCollection":
                {
                    var coll = (System.Collections.IList)Activator.CreateInstance(t)!;
                    var v = Nums(str);
                    for (var i = 0; i + 1 < v.Length; i += 2) coll.Add(new Point(v[i], v[i + 1]));
                    return coll;
                }
                case "Microsoft.Maui.Controls.DoubleCollection":
                {
                    var coll = (System.Collections.IList)Activator.CreateInstance(t)!;
                    foreach (var d in Nums(str)) coll.Add(d);
                    return coll;
                }
                case "Microsoft.Maui.Controls.Shapes.Geometry":
                {
                    var conv = Activator.CreateInstance(Ty("Microsoft.Maui.Controls.Shapes.PathGeometryConverter")!);
                    return conv!.GetType().GetMethod("ConvertFromInvariantString", new[] { typeof(string) })!.Invoke(conv, new object[] { str });
                }
                case "Microsoft.Maui.Controls.Brush":
                case "Microsoft.Maui.Controls.SolidColorBrush":
                    return Activator.CreateInstance(Ty("Microsoft.Maui.Controls.SolidColorBrush")!, ParseColor(str));
                case "Microsoft.Maui.Controls.ImageSource":
                    return StaticCall(t, str.StartsWith("http://") || str.StartsWith("https://") ? "FromUri" : "FromFile",
                        str.StartsWith("http") ? new Uri(str) : str) ?? throw Bad(s, t);
                case "Microsoft.Maui.Keyboard":
                    return StaticMember(t, str.Replace("Keyboard.", "")) ?? throw Bad(s, t);
                case "Microsoft.Maui.Layouts.FlexBasis":
                    if (str.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return StaticMember(t, "Auto");
                    return str.EndsWith("%") ? Activator.CreateInstance(t, (float)(D(str.TrimEnd('%')) / 100), true) : Activator.CreateInstance(t, (float)D(str), false);
            }
            if (t.FullName is "Microsoft.Maui.Graphics.IShape" or "Microsoft.Maui.Controls.Shapes.Shape")
            {
                // Only the shape's class name and an optional CornerRadius are read. MAUI's stroke
                // shape converter also reads line coordinates, polygon points and path data.
                var parts = str.Split(new[] { ' ', ',' }, 2, StringSplitOptions.RemoveEmptyEntries);
                var shape = Activator.CreateInstance(Ty("Microsoft.Maui.Controls.Shapes." + parts[0]) ?? throw Bad(s, t))!;
                if (parts.Length > 1) shape.GetType().GetProperty("CornerRadius")?.SetValue(shape, FromString(parts[1], typeof(CornerRadius), null, null));
                return shape;
            }
            if (t.FullName is "Microsoft.Maui.Controls.WebViewSource" or "Microsoft.Maui.Controls.UrlWebViewSource")
            {
                var u = Activator.CreateInstance(Ty("Microsoft.Maui.Controls.UrlWebViewSource")!)!;
                u.GetType().GetProperty("Url")!.SetValue(u, str);
                return u;
            }
            if (Implicit(s, t, out var r)) return r;
            var tc = TypeDescriptor.GetConverter(t);
            if (tc.GetType() != typeof(TypeConverter) && tc.CanConvertFrom(typeof(string))) return tc.ConvertFromInvariantString(str);
            var parse = t.GetMethod("Parse", PublicStatic, new[] { typeof(string), typeof(IFormatProvider) }) ?? t.GetMethod("Parse", PublicStatic, new[] { typeof(string) });
            if (parse != null) return parse.Invoke(null, parse.GetParameters().Length == 2 ? new object[] { str, Inv } : new object[] { str });
            if (StaticMember(t, str) is { } sm) return sm;
            if (t.GetConstructor(new[] { typeof(string) }) is { } ctor) return ctor.Invoke(new object[] { s });
            throw Bad(s, t);
        }

        static Exception Bad(string s, Type t) => new XamlParseException($"Cannot convert \"{s}\" into {t.FullName}");

        public static Color ParseColor(string s)
        {
            var str = s.Trim();
            if (str.StartsWith("#")) return Color.FromArgb(str);
            var f = typeof(Colors).GetField(str, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (f != null) return (Color)f.GetValue(null)!;
            if (str.StartsWith("Color.", StringComparison.Ordinal) || str.StartsWith("Colors.", StringComparison.Ordinal)) return ParseColor(str.Substring(str.IndexOf('.') + 1));
            return Color.Parse(str);
        }

        static GridLength ParseGridLength(string s)
        {
            if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
            if (s.EndsWith("*")) return new GridLength(s.Length == 1 ? 1 : D(s.TrimEnd('*')), GridUnitType.Star);
            return new GridLength(D(s), GridUnitType.Absolute);
        }

        static object ParseEnum(string s, Type t)
        {
            if (long.TryParse(s, NumberStyles.Integer, Inv, out var n)) return Enum.ToObject(t, n);
            long bits = 0;
            foreach (var part in s.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = part.Trim();
                if (p.StartsWith(t.Name + ".")) p = p.Substring(t.Name.Length + 1);
                bits |= System.Convert.ToInt64(Enum.Parse(t, p, true), Inv);
            }
            return Enum.ToObject(t, bits);
        }

        static object? StaticMember(Type t, string name)
            => t.GetField(name, PublicStatic)?.GetValue(null) ?? t.GetProperty(name, PublicStatic)?.GetValue(null);

        static object? StaticCall(Type t, string name, object arg)
            => t.GetMethods(PublicStatic).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType(arg))?.Invoke(null, new[] { arg });

        public static bool Implicit(object value, Type t, out object? result)
        {
            foreach (var m in t.GetMethods(PublicStatic).Concat(value.GetType().GetMethods(PublicStatic)))
            {
                if (m.Name != "op_Implicit" || m.ReturnType != t) continue;
                var ps = m.GetParameters();
                if (ps.Length == 1 && ps[0].ParameterType.IsInstanceOfType(value)) { result = m.Invoke(null, new[] { value }); return true; }
            }
            result = null;
            return false;
        }
    }
}
