// Stand-in: layouts (Layout, Grid, stacks, Absolute, Flex, ContentView, ScrollView, Border) and their arrange pass — headless replacement for MAUI, not MAUI itself.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Primitives;

namespace Microsoft.Maui.Controls
{
    [ContentProperty(nameof(Children))]
    public abstract partial class Layout : View, IList<IView>
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness));
        public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout), false);
        public static readonly BindableProperty CascadeInputTransparentProperty = BindableProperty.Create(nameof(CascadeInputTransparent), typeof(bool), typeof(Layout), true);
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public bool IsClippedToBounds { get => (bool)GetValue(IsClippedToBoundsProperty); set => SetValue(IsClippedToBoundsProperty, value); }
        public bool CascadeInputTransparent { get => (bool)GetValue(CascadeInputTransparentProperty); set => SetValue(CascadeInputTransparentProperty, value); }

        readonly ChildList _children;
        protected Layout() => _children = new ChildList(this);
        public IList<IView> Children => _children;
        public int Count => _children.Count;
        public bool IsReadOnly => false;
        public IView this[int index] { get => _children[index]; set => _children[index] = value; }
        public void Add(IView child) => _children.Add(child);
        public void Clear() => _children.Clear();
        public bool Contains(IView item) => _children.Contains(item);
        public void CopyTo(IView[] array, int arrayIndex) => _children.CopyTo(array, arrayIndex);
        public int IndexOf(IView item) => _children.IndexOf(item);
        public void Insert(int index, IView child) => _children.Insert(index, child);
        public bool Remove(IView item) => _children.Remove(item);
        public void RemoveAt(int index) => _children.RemoveAt(index);
        public IEnumerator<IView> GetEnumerator() => _children.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public event EventHandler<ElementEventArgs>? ChildAdded;
        public event EventHandler<ElementEventArgs>? ChildRemoved;
        protected virtual void OnAdd(int index, IView view) { }
        protected virtual void OnRemove(int index, IView view) { }
        protected virtual void OnClear() { }

        public override IEnumerable<Element> ChildElements() => _children.OfType<Element>().Concat(base.ChildElements());
        internal override Thickness PaddingOf => Padding;
        internal IEnumerable<VisualElement> VisibleChildren => _children.OfType<VisualElement>().Where(c => c.IsVisible);

        sealed class ChildList : Collection<IView>
        {
            readonly Layout _owner;
            public ChildList(Layout owner) => _owner = owner;
            protected override void InsertItem(int index, IView item)
            {
                base.InsertItem(index, item);
                if (item is Element e) { SetParent(e, _owner); _owner.ChildAdded?.Invoke(_owner, new ElementEventArgs(e)); }
                _owner.OnAdd(index, item);
            }
            protected override void RemoveItem(int index)
            {
                var item = this[index];
                base.RemoveItem(index);
                if (item is Element e) { ClearParent(e, _owner); _owner.ChildRemoved?.Invoke(_owner, new ElementEventArgs(e)); }
                _owner.OnRemove(index, item);
            }
            protected override void SetItem(int index, IView item) { RemoveItem(index); InsertItem(index, item); }
            protected override void ClearItems()
            {
                var old = this.ToList();
                base.ClearItems();
                foreach (var item in old) if (item is Element e) { ClearParent(e, _owner); _owner.ChildRemoved?.Invoke(_owner, new ElementEventArgs(e)); }
                _owner.OnClear();
            }
        }
    }

    public partial class ElementEventArgs : EventArgs
    {
        public ElementEventArgs(Element element) => Element = element;
        public Element Element { get; }
    }

    public abstract partial class StackBase : Layout
    {
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackBase), 0.0);
        public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }
        internal abstract bool IsVertical { get; }

        protected internal override Size MeasureContent(double w, double h)
        {
            double main = 0, cross = 0; int n = 0;
            foreach (var c in VisibleChildren)
            {
                var s = IsVertical ? c.Measure(w - Padding.HorizontalThickness, double.PositiveInfinity) : c.Measure(double.PositiveInfinity, h - Padding.VerticalThickness);
                main += IsVertical ? s.Height : s.Width; cross = Math.Max(cross, IsVertical ? s.Width : s.Height); n++;
            }
            if (n > 1) main += Spacing * (n - 1);
            return IsVertical ? new Size(cross + Padding.HorizontalThickness, main + Padding.VerticalThickness) : new Size(main + Padding.HorizontalThickness, cross + Padding.VerticalThickness);
        }

        protected internal override void ArrangeChildren(Rect content)
        {
            double pos = IsVertical ? content.Y : content.X;
            foreach (var c in VisibleChildren)
            {
                if (IsVertical)
                {
                    var s = c.Measure(content.Width, double.PositiveInfinity);
                    c.Place(new Rect(content.X, pos, content.Width, s.Height)); pos += s.Height + Spacing;
                }
                else
                {
                    var s = c.Measure(double.PositiveInfinity, content.Height);
                    c.Place(new Rect(pos, content.Y, s.Width, content.Height)); pos += s.Width + Spacing;
                }
            }
        }
    }

    public partial class StackLayout : StackBase
    {
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(StackOrientation), typeof(StackLayout), StackOrientation.Vertical);
        public StackOrientation Orientation { get => (StackOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        internal override bool IsVertical => Orientation == StackOrientation.Vertical;
    }

    public partial class VerticalStackLayout : StackBase { internal override bool IsVertical => true; }
    public partial class HorizontalStackLayout : StackBase { internal override bool IsVertical => false; }

    // ---- Grid ----
    public partial class RowDefinition : BindableObject
    {
        public static readonly BindableProperty HeightProperty = BindableProperty.Create(nameof(Height), typeof(GridLength), typeof(RowDefinition), GridLength.Star);
        public RowDefinition() { }
        public RowDefinition(GridLength height) => Height = height;
        public GridLength Height { get => (GridLength)GetValue(HeightProperty); set => SetValue(HeightProperty, value); }
    }

    public partial class ColumnDefinition : BindableObject
    {
        public static readonly BindableProperty WidthProperty = BindableProperty.Create(nameof(Width), typeof(GridLength), typeof(ColumnDefinition), GridLength.Star);
        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) => Width = width;
        public GridLength Width { get => (GridLength)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
    }

    public partial class DefinitionCollection<T> : ObservableCollection<T> where T : BindableObject
    {
        public DefinitionCollection() { }
        public DefinitionCollection(params T[] items) : base(items) { }
    }

    [TypeConverter(typeof(RowDefinitionCollectionTypeConverter))]
    public sealed partial class RowDefinitionCollection : DefinitionCollection<RowDefinition>
    {
        public RowDefinitionCollection() { }
        public RowDefinitionCollection(params RowDefinition[] definitions) : base(definitions) { }
    }

    [TypeConverter(typeof(ColumnDefinitionCollectionTypeConverter))]
    public sealed partial class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition>
    {
        public ColumnDefinitionCollection() { }
        public ColumnDefinitionCollection(params ColumnDefinition[] definitions) : base(definitions) { }
    }

    public partial class RowDefinitionCollectionTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
            => new RowDefinitionCollection(((string)value).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => new RowDefinition(GridLength.Parse(s))).ToArray());
    }

    public partial class ColumnDefinitionCollectionTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
            => new ColumnDefinitionCollection(((string)value).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => new ColumnDefinition(GridLength.Parse(s))).ToArray());
    }

    public partial class Grid : Layout
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty RowSpacingProperty = BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(Grid), 0.0);
        public static readonly BindableProperty ColumnSpacingProperty = BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(Grid), 0.0);
        public static readonly BindableProperty RowDefinitionsProperty = BindableProperty.Create(nameof(RowDefinitions), typeof(RowDefinitionCollection), typeof(Grid), null, defaultValueCreator: _ => new RowDefinitionCollection());
        public static readonly BindableProperty ColumnDefinitionsProperty = BindableProperty.Create(nameof(ColumnDefinitions), typeof(ColumnDefinitionCollection), typeof(Grid), null, defaultValueCreator: _ => new ColumnDefinitionCollection());

        public double RowSpacing { get => (double)GetValue(RowSpacingProperty); set => SetValue(RowSpacingProperty, value); }
        public double ColumnSpacing { get => (double)GetValue(ColumnSpacingProperty); set => SetValue(ColumnSpacingProperty, value); }
        public RowDefinitionCollection RowDefinitions { get => (RowDefinitionCollection)GetValue(RowDefinitionsProperty); set => SetValue(RowDefinitionsProperty, value); }
        public ColumnDefinitionCollection ColumnDefinitions { get => (ColumnDefinitionCollection)GetValue(ColumnDefinitionsProperty); set => SetValue(ColumnDefinitionsProperty, value); }

        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);
        public void SetRow(IView view, int row) => ((BindableObject)view).SetValue(RowProperty, row);
        public void SetColumn(IView view, int col) => ((BindableObject)view).SetValue(ColumnProperty, col);
        public void SetRowSpan(IView view, int span) => ((BindableObject)view).SetValue(RowSpanProperty, span);
        public void SetColumnSpan(IView view, int span) => ((BindableObject)view).SetValue(ColumnSpanProperty, span);

        List<GridLength> Defs(bool rows) => rows ? RowDefinitions.Select(d => d.Height).DefaultIfEmpty(GridLength.Star).ToList() : ColumnDefinitions.Select(d => d.Width).DefaultIfEmpty(GridLength.Star).ToList();
        (int Start, int Span) Cell(VisualElement c, bool rows, int count)
        {
            int s = Math.Clamp(rows ? GetRow(c) : GetColumn(c), 0, count - 1);
            int n = Math.Max(1, rows ? GetRowSpan(c) : GetColumnSpan(c));
            return (s, Math.Min(n, count - s));
        }

        // Sizes of rows or columns for the available length (infinite: stars act as auto).
        double[] Sizes(bool rows, double available, double[]? colSizes)
        {
            var defs = Defs(rows); var spacing = rows ? RowSpacing : ColumnSpacing;
            var sizes = new double[defs.Count];
            for (int i = 0; i < defs.Count; i++) if (defs[i].IsAbsolute) sizes[i] = defs[i].Value;
            bool infinite = double.IsInfinity(available);
            foreach (var c in VisibleChildren)
            {
                var (s, n) = Cell(c, rows, defs.Count);
                // Only children that span a single row or column give an auto track its size here.
                // In MAUI, a spanning child can also enlarge the auto tracks it covers.
                if (n != 1 || !(defs[s].IsAuto || (infinite && defs[s].IsStar))) continue;
                double crossAvail = double.PositiveInfinity;
                if (colSizes != null) { var (cs, cn) = Cell(c, false, colSizes.Length); crossAvail = colSizes.Skip(cs).Take(cn).Sum() + ColumnSpacing * (cn - 1); }
                var d = rows ? c.Measure(crossAvail, double.PositiveInfinity) : c.Measure(double.PositiveInfinity, double.PositiveInfinity);
                sizes[s] = Math.Max(sizes[s], rows ? d.Height : d.Width);
            }
            if (!infinite)
            {
                double used = sizes.Where((_, i) => !defs[i].IsStar).Sum() + spacing * Math.Max(0, defs.Count - 1);
                double stars = defs.Where(d => d.IsStar).Sum(d => d.Value);
                double left = Math.Max(0, available - used);
                for (int i = 0; i < defs.Count; i++) if (defs[i].IsStar) sizes[i] = stars > 0 ? left * defs[i].Value / stars : 0;
            }
            return sizes;
        }

        protected internal override Size MeasureContent(double w, double h)
        {
            var cols = Sizes(false, double.IsInfinity(w) ? w : w - Padding.HorizontalThickness, null);
            var rows = Sizes(true, double.IsInfinity(h) ? h : h - Padding.VerticalThickness, cols);
            return new Size(cols.Sum() + ColumnSpacing * Math.Max(0, cols.Length - 1) + Padding.HorizontalThickness,
                            rows.Sum() + RowSpacing * Math.Max(0, rows.Length - 1) + Padding.VerticalThickness);
        }

        protected internal override void ArrangeChildren(Rect content)
        {
            var cols = Sizes(false, content.Width, null);
            var rows = Sizes(true, content.Height, cols);
            double Offset(double[] sizes, double spacing, int i) => sizes.Take(i).Sum() + spacing * i;
            foreach (var c in VisibleChildren)
            {
                var (cs, cn) = Cell(c, false, cols.Length);
                var (rs, rn) = Cell(c, true, rows.Length);
                c.Place(new Rect(content.X + Offset(cols, ColumnSpacing, cs), content.Y + Offset(rows, RowSpacing, rs),
                    cols.Skip(cs).Take(cn).Sum() + ColumnSpacing * (cn - 1), rows.Skip(rs).Take(rn).Sum() + RowSpacing * (rn - 1)));
            }
        }
    }

    public static partial class GridExtensions
    {
        public static void Add(this Grid grid, IView view, int column = 0, int row = 0)
        {
            Grid.SetColumn((BindableObject)view, column); Grid.SetRow((BindableObject)view, row);
            grid.Children.Add(view);
        }
        public static void AddWithSpan(this Grid grid, IView view, int row = 0, int column = 0, int rowSpan = 1, int columnSpan = 1)
        {
            var b = (BindableObject)view;
            Grid.SetRow(b, row); Grid.SetColumn(b, column); Grid.SetRowSpan(b, rowSpan); Grid.SetColumnSpan(b, columnSpan);
            grid.Children.Add(view);
        }
    }

    // ---- AbsoluteLayout ----
    public partial class AbsoluteLayout : Layout
    {
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached("LayoutBounds", typeof(Rect), typeof(AbsoluteLayout), new Rect(0, 0, -1, -1));
        public static readonly BindableProperty LayoutFlagsProperty = BindableProperty.CreateAttached("LayoutFlags", typeof(AbsoluteLayoutFlags), typeof(AbsoluteLayout), AbsoluteLayoutFlags.None);
        public const double AutoSize = -1;
        public static Rect GetLayoutBounds(BindableObject bindable) => (Rect)bindable.GetValue(LayoutBoundsProperty);
        public static void SetLayoutBounds(BindableObject bindable, Rect bounds) => bindable.SetValue(LayoutBoundsProperty, bounds);
        public static AbsoluteLayoutFlags GetLayoutFlags(BindableObject bindable) => (AbsoluteLayoutFlags)bindable.GetValue(LayoutFlagsProperty);
        public static void SetLayoutFlags(BindableObject bindable, AbsoluteLayoutFlags flags) => bindable.SetValue(LayoutFlagsProperty, flags);

        protected internal override void ArrangeChildren(Rect content)
        {
            foreach (var c in VisibleChildren)
            {
                var b = GetLayoutBounds(c); var f = GetLayoutFlags(c);
                var d = c.Measure(content.Width, content.Height);
                double w = b.Width < 0 ? d.Width : f.HasFlag(AbsoluteLayoutFlags.WidthProportional) ? b.Width * content.Width : b.Width;
                double h = b.Height < 0 ? d.Height : f.HasFlag(AbsoluteLayoutFlags.HeightProportional) ? b.Height * content.Height : b.Height;
                double x = f.HasFlag(AbsoluteLayoutFlags.XProportional) ? b.X * (content.Width - w) : b.X;
                double y = f.HasFlag(AbsoluteLayoutFlags.YProportional) ? b.Y * (content.Height - h) : b.Y;
                c.ArrangeInternal(new Rect(content.X + x, content.Y + y, w, h));
            }
        }
    }

    // ---- FlexLayout: a wrapping stack ----
    public partial class FlexLayout : Layout
    {
        public static readonly BindableProperty DirectionProperty = BindableProperty.Create(nameof(Direction), typeof(FlexDirection), typeof(FlexLayout), FlexDirection.Row);
        public static readonly BindableProperty WrapProperty = BindableProperty.Create(nameof(Wrap), typeof(FlexWrap), typeof(FlexLayout), FlexWrap.NoWrap);
        public static readonly BindableProperty JustifyContentProperty = BindableProperty.Create(nameof(JustifyContent), typeof(FlexJustify), typeof(FlexLayout), FlexJustify.Start);
        public static readonly BindableProperty AlignItemsProperty = BindableProperty.Create(nameof(AlignItems), typeof(FlexAlignItems), typeof(FlexLayout), FlexAlignItems.Stretch);
        public static readonly BindableProperty AlignContentProperty = BindableProperty.Create(nameof(AlignContent), typeof(FlexAlignContent), typeof(FlexLayout), FlexAlignContent.Stretch);
        public static readonly BindableProperty BasisProperty = BindableProperty.CreateAttached("Basis", typeof(FlexBasis), typeof(FlexLayout), FlexBasis.Auto);
        public static readonly BindableProperty GrowProperty = BindableProperty.CreateAttached("Grow", typeof(float), typeof(FlexLayout), 0f);
        public static readonly BindableProperty ShrinkProperty = BindableProperty.CreateAttached("Shrink", typeof(float), typeof(FlexLayout), 1f);
        public FlexDirection Direction { get => (FlexDirection)GetValue(DirectionProperty); set => SetValue(DirectionProperty, value); }
        public FlexWrap Wrap { get => (FlexWrap)GetValue(WrapProperty); set => SetValue(WrapProperty, value); }
        public FlexJustify JustifyContent { get => (FlexJustify)GetValue(JustifyContentProperty); set => SetValue(JustifyContentProperty, value); }
        public FlexAlignItems AlignItems { get => (FlexAlignItems)GetValue(AlignItemsProperty); set => SetValue(AlignItemsProperty, value); }
        public FlexAlignContent AlignContent { get => (FlexAlignContent)GetValue(AlignContentProperty); set => SetValue(AlignContentProperty, value); }
        public static FlexBasis GetBasis(BindableObject b) => (FlexBasis)b.GetValue(BasisProperty);
        public static void SetBasis(BindableObject b, FlexBasis value) => b.SetValue(BasisProperty, value);
        public static float GetGrow(BindableObject b) => (float)b.GetValue(GrowProperty);
        public static void SetGrow(BindableObject b, float value) => b.SetValue(GrowProperty, value);
        public static float GetShrink(BindableObject b) => (float)b.GetValue(ShrinkProperty);
        public static void SetShrink(BindableObject b, float value) => b.SetValue(ShrinkProperty, value);
        bool IsColumn => Direction is FlexDirection.Column or FlexDirection.ColumnReverse;

        /// <summary>
        /// This stub supports only a wrapping row or a single non-wrapping column. RowReverse and
        /// ColumnReverse lay out in forward order, and JustifyContent, AlignItems, AlignContent,
        /// Basis, Grow and Shrink are never read, whereas MAUI's FlexLayout honours all of them.
        /// </summary>
        List<(VisualElement C, Rect R)> Flow(double width)
        {
            var list = new List<(VisualElement, Rect)>();
            double x = 0, y = 0, line = 0;
            foreach (var c in VisibleChildren)
            {
                var s = c.Measure(double.PositiveInfinity, double.PositiveInfinity);
                if (IsColumn) { list.Add((c, new Rect(0, y, s.Width, s.Height))); y += s.Height; continue; }
                if (Wrap != FlexWrap.NoWrap && x > 0 && x + s.Width > width) { x = 0; y += line; line = 0; }
                list.Add((c, new Rect(x, y, s.Width, s.Height))); x += s.Width; line = Math.Max(line, s.Height);
            }
            return list;
        }

        protected internal override Size MeasureContent(double w, double h)
        {
            var f = Flow(w - Padding.HorizontalThickness);
            return new Size((f.Count == 0 ? 0 : f.Max(r => r.R.Right)) + Padding.HorizontalThickness, (f.Count == 0 ? 0 : f.Max(r => r.R.Bottom)) + Padding.VerticalThickness);
        }

        protected internal override void ArrangeChildren(Rect content)
        {
            foreach (var (c, r) in Flow(content.Width))
                c.Place(new Rect(content.X + r.X, content.Y + r.Y, IsColumn ? content.Width : r.Width, r.Height));
        }
    }
}

namespace Microsoft.Maui.Controls.Compatibility
{
    public abstract partial class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout), default(Thickness));
        public static readonly BindableProperty IsClippedToBoundsProperty = BindableProperty.Create(nameof(IsClippedToBounds), typeof(bool), typeof(Layout), false);
        public static readonly BindableProperty CascadeInputTransparentProperty = BindableProperty.Create(nameof(CascadeInputTransparent), typeof(bool), typeof(Layout), true);
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public bool IsClippedToBounds { get => (bool)GetValue(IsClippedToBoundsProperty); set => SetValue(IsClippedToBoundsProperty, value); }
        public bool CascadeInputTransparent { get => (bool)GetValue(CascadeInputTransparentProperty); set => SetValue(CascadeInputTransparentProperty, value); }
        internal override Thickness PaddingOf => Padding;
        /// <summary>
        /// Empty in this stub. In MAUI it makes the layout measure and arrange its children again.
        /// </summary>
        public void ForceLayout() { }
    }
}

namespace Microsoft.Maui.Controls
{
    // A single-content container: the content is arranged in the padded area, measured as content + padding.
    internal static class SingleContent
    {
        public static void Set(Element owner, View? oldContent, View? newContent)
        {
            Element.ClearParent(oldContent, owner);
            Element.SetParent(newContent, owner);
        }
        public static Size Measure(View? content, Thickness pad, double w, double h)
        {
            if (content == null || !content.IsVisible) return new Size(pad.HorizontalThickness, pad.VerticalThickness);
            var s = content.Measure(w - pad.HorizontalThickness, h - pad.VerticalThickness);
            return new Size(s.Width + pad.HorizontalThickness, s.Height + pad.VerticalThickness);
        }
    }

    public partial class TemplatedView : Compatibility.Layout
    {
        public static readonly BindableProperty ControlTemplateProperty = BindableProperty.Create(nameof(ControlTemplate), typeof(ControlTemplate), typeof(TemplatedView), null);
        public ControlTemplate? ControlTemplate { get => (ControlTemplate?)GetValue(ControlTemplateProperty); set => SetValue(ControlTemplateProperty, value); }
    }

    [ContentProperty(nameof(Content))]
    public partial class ContentView : TemplatedView
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentView), null,
            propertyChanged: (b, o, n) => SingleContent.Set((Element)b, (View?)o, (View?)n));
        public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public override IEnumerable<Element> ChildElements() => Content == null ? base.ChildElements() : base.ChildElements().Prepend(Content);
        protected internal override Size MeasureContent(double w, double h) => SingleContent.Measure(Content, Padding, w, h);
        protected internal override void ArrangeChildren(Rect content) { if (Content is { IsVisible: true } c) c.Place(content); }
    }

    public partial class Frame : ContentView
    {
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(Frame), null);
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(float), typeof(Frame), -1f);
        public static readonly BindableProperty HasShadowProperty = BindableProperty.Create(nameof(HasShadow), typeof(bool), typeof(Frame), true);
        public Frame() => Padding = new Thickness(20);
        public Color BorderColor { get => (Color)GetValue(BorderColorProperty); set => SetValue(BorderColorProperty, value); }
        public float CornerRadius { get => (float)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public bool HasShadow { get => (bool)GetValue(HasShadowProperty); set => SetValue(HasShadowProperty, value); }
    }

    public enum ScrollToPosition { MakeVisible, Start, Center, End }

    public partial class ScrolledEventArgs : EventArgs
    {
        public ScrolledEventArgs(double x, double y) { ScrollX = x; ScrollY = y; }
        public double ScrollX { get; }
        public double ScrollY { get; }
    }

    [ContentProperty(nameof(Content))]
    public partial class ScrollView : Compatibility.Layout
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ScrollView), null,
            propertyChanged: (b, o, n) => SingleContent.Set((Element)b, (View?)o, (View?)n));
        public static readonly BindableProperty OrientationProperty = BindableProperty.Create(nameof(Orientation), typeof(ScrollOrientation), typeof(ScrollView), ScrollOrientation.Vertical);
        public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BindableProperty.Create(nameof(HorizontalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);
        public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BindableProperty.Create(nameof(VerticalScrollBarVisibility), typeof(ScrollBarVisibility), typeof(ScrollView), ScrollBarVisibility.Default);
        public static readonly BindableProperty ScrollXProperty = BindableProperty.Create(nameof(ScrollX), typeof(double), typeof(ScrollView), 0.0);
        public static readonly BindableProperty ScrollYProperty = BindableProperty.Create(nameof(ScrollY), typeof(double), typeof(ScrollView), 0.0);
        public static readonly BindableProperty ContentSizeProperty = BindableProperty.Create(nameof(ContentSize), typeof(Size), typeof(ScrollView), Size.Zero);
        public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public ScrollOrientation Orientation { get => (ScrollOrientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
        public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }
        public double ScrollX => (double)GetValue(ScrollXProperty);
        public double ScrollY => (double)GetValue(ScrollYProperty);
        public Size ContentSize => (Size)GetValue(ContentSizeProperty);
        public event EventHandler<ScrolledEventArgs>? Scrolled;
        public override IEnumerable<Element> ChildElements() => Content == null ? base.ChildElements() : base.ChildElements().Prepend(Content);

        /// <summary>
        /// animated is ignored here: the offset changes and Scrolled fires before an already
        /// completed task is returned. MAUI can animate the scroll.
        /// </summary>
        public Task ScrollToAsync(double x, double y, bool animated)
        {
            var maxX = Math.Max(0, ContentSize.Width - Width); var maxY = Math.Max(0, ContentSize.Height - Height);
            SetScrolled(Math.Clamp(x, 0, Width < 0 ? Math.Max(0, x) : maxX), Math.Clamp(y, 0, Height < 0 ? Math.Max(0, y) : maxY));
            return Task.CompletedTask;
        }

        /// <summary>
        /// position and animated are ignored. The element's offset inside Content becomes the
        /// target along Orientation, with Both acting as Vertical, so MakeVisible, Center and End
        /// all behave like Start. MAUI places the element according to the given ScrollToPosition.
        /// </summary>
        public Task ScrollToAsync(Element element, ScrollToPosition position, bool animated)
        {
            double x = 0, y = 0;
            for (var e = element; e != null && e != Content && e != this; e = e.Parent) if (e is VisualElement v) { x += v.X; y += v.Y; }
            return ScrollToAsync(Orientation == ScrollOrientation.Horizontal ? x : ScrollX, Orientation == ScrollOrientation.Horizontal ? ScrollY : y, animated);
        }

        // Not MAUI API shape: the host's scroll command.
        public void SetScrolled(double x, double y)
        {
            if (x == ScrollX && y == ScrollY) return;
            SetValue(ScrollXProperty, x); SetValue(ScrollYProperty, y);
            Scrolled?.Invoke(this, new ScrolledEventArgs(x, y));
        }

        protected internal override Size MeasureContent(double w, double h)
        {
            var horizontal = Orientation is ScrollOrientation.Horizontal or ScrollOrientation.Both;
            var vertical = Orientation is ScrollOrientation.Vertical or ScrollOrientation.Both;
            var s = SingleContent.Measure(Content, Padding, horizontal ? double.PositiveInfinity : w, vertical ? double.PositiveInfinity : h);
            return new Size(Math.Min(s.Width, w), Math.Min(s.Height, h));
        }

        protected internal override void ArrangeChildren(Rect content)
        {
            if (Content is not { IsVisible: true } c) return;
            var horizontal = Orientation is ScrollOrientation.Horizontal or ScrollOrientation.Both;
            var vertical = Orientation is ScrollOrientation.Vertical or ScrollOrientation.Both;
            var d = c.Measure(horizontal ? double.PositiveInfinity : content.Width, vertical ? double.PositiveInfinity : content.Height);
            var r = new Rect(content.X, content.Y, horizontal ? Math.Max(d.Width, content.Width) : content.Width, vertical ? Math.Max(d.Height, content.Height) : content.Height);
            c.Place(r);
            SetValue(ContentSizeProperty, new Size(c.Width + c.Margin.HorizontalThickness, c.Height + c.Margin.VerticalThickness));
        }
    }

    [ContentProperty(nameof(Content))]
    public partial class Border : View
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(Border), null,
            propertyChanged: (b, o, n) => SingleContent.Set((Element)b, (View?)o, (View?)n));
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Border), default(Thickness));
        public static readonly BindableProperty StrokeShapeProperty = BindableProperty.Create(nameof(StrokeShape), typeof(IShape), typeof(Border), null);
        public static readonly BindableProperty StrokeProperty = BindableProperty.Create(nameof(Stroke), typeof(Brush), typeof(Border), null);
        public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.Create(nameof(StrokeThickness), typeof(double), typeof(Border), 1.0);
        public static readonly BindableProperty StrokeDashArrayProperty = BindableProperty.Create(nameof(StrokeDashArray), typeof(DoubleCollection), typeof(Border), null);
        public static readonly BindableProperty StrokeDashOffsetProperty = BindableProperty.Create(nameof(StrokeDashOffset), typeof(double), typeof(Border), 0.0);
        public View? Content { get => (View?)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
        public IShape? StrokeShape { get => (IShape?)GetValue(StrokeShapeProperty); set => SetValue(StrokeShapeProperty, value); }
        public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
        public DoubleCollection? StrokeDashArray { get => (DoubleCollection?)GetValue(StrokeDashArrayProperty); set => SetValue(StrokeDashArrayProperty, value); }
        public double StrokeDashOffset { get => (double)GetValue(StrokeDashOffsetProperty); set => SetValue(StrokeDashOffsetProperty, value); }
        public override IEnumerable<Element> ChildElements() => Content == null ? base.ChildElements() : base.ChildElements().Prepend(Content);
        internal override Thickness PaddingOf => Padding;
        protected internal override Size MeasureContent(double w, double h) => SingleContent.Measure(Content, Padding, w, h);
        protected internal override void ArrangeChildren(Rect content) { if (Content is { IsVisible: true } c) c.Place(content); }
    }
}
