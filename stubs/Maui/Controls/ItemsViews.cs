// Stand-in: item views (CollectionView, CarouselView, ListView, IndicatorView, BindableLayout, RefreshView) — headless replacement for MAUI, not MAUI itself.
// Every item gets one view from the template (BindingContext = the item, Parent = the items view); a collection change regenerates them.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;

namespace Microsoft.Maui.Controls;

internal static class ItemFactory
{
    // The view for one item: template (selector resolved; a ViewCell gives its View), the view itself, or a Label with its text.
    public static View Make(DataTemplate? template, object? item, BindableObject container, bool itemIsContext = true)
    {
        if (template is DataTemplateSelector sel) template = sel.SelectTemplate(item!, container);
        var content = template?.CreateContent();
        var view = content switch { View v => v, ViewCell c => c.View, _ => null };
        if (view == null)
        {
            if (template == null && item is View iv) return iv;
            view = new Label { Text = item?.ToString() };
        }
        if (itemIsContext || template != null) view.BindingContext = item;
        return view;
    }

    public static View? MakeOptional(object? content, DataTemplate? template, BindableObject container)
        => content == null && template == null ? null : content is View v && template == null ? v : Make(template, content, container);

    public static List<object?> Items(IEnumerable? source) => source == null ? new() : source.Cast<object?>().ToList();

    // Stacks the views (one column, or `span` columns for a grid) in the content rect.
    public static Size Arrange(IEnumerable<VisualElement> views, Rect content, bool vertical, double spacing, int span = 1, double crossSpacing = 0, bool place = true)
    {
        double pos = 0, maxCross = 0; int col = 0; double lineSize = 0;
        double crossAvail = vertical ? content.Width : content.Height;
        double cell = span <= 1 ? crossAvail : Math.Max(0, (crossAvail - crossSpacing * (span - 1)) / span);
        bool any = false;
        foreach (var v in views.Where(v => v.IsVisible))
        {
            if (col == 0 && any) pos += spacing;
            var s = vertical ? v.Measure(double.IsInfinity(cell) ? double.PositiveInfinity : cell, double.PositiveInfinity) : v.Measure(double.PositiveInfinity, double.IsInfinity(cell) ? double.PositiveInfinity : cell);
            double main = vertical ? s.Height : s.Width;
            double crossOff = col * (cell + crossSpacing);
            if (place)
                v.Place(vertical ? new Rect(content.X + crossOff, content.Y + pos, span <= 1 ? content.Width : cell, main)
                                 : new Rect(content.X + pos, content.Y + crossOff, main, span <= 1 ? content.Height : cell));
            lineSize = Math.Max(lineSize, main); maxCross = Math.Max(maxCross, vertical ? s.Width : s.Height); any = true;
            if (++col >= Math.Max(1, span)) { pos += lineSize; lineSize = 0; col = 0; }
        }
        pos += lineSize;
        return vertical ? new Size(maxCross, pos) : new Size(pos, maxCross);
    }
}

// ---- items layouts ----
public partial interface IItemsLayout : INotifyPropertyChanged { }

[TypeConverter(typeof(ItemsLayoutTypeConverter))]
public abstract partial class ItemsLayout : BindableObject, IItemsLayout
{
    protected ItemsLayout(ItemsLayoutOrientation orientation) => Orientation = orientation;
    public ItemsLayoutOrientation Orientation { get; }
}

public partial class LinearItemsLayout : ItemsLayout
{
    public static readonly BindableProperty ItemSpacingProperty = BP.Create<LinearItemsLayout, double>(nameof(ItemSpacing));
    public LinearItemsLayout(ItemsLayoutOrientation orientation) : base(orientation) { }
    public static readonly IItemsLayout Vertical = new LinearItemsLayout(ItemsLayoutOrientation.Vertical);
    public static readonly IItemsLayout Horizontal = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal);
    public static readonly IItemsLayout CarouselVertical = new LinearItemsLayout(ItemsLayoutOrientation.Vertical);
    public static readonly IItemsLayout CarouselDefault = new LinearItemsLayout(ItemsLayoutOrientation.Horizontal);
    public double ItemSpacing { get => (double)GetValue(ItemSpacingProperty); set => SetValue(ItemSpacingProperty, value); }
}

public partial class GridItemsLayout : ItemsLayout
{
    /// <summary>
    /// Span values below 1 are silently coerced up to 1 here, so 0 becomes 1; MAUI validates Span
    /// instead and throws ArgumentException when it is set below 1.
    /// </summary>
    public static readonly BindableProperty SpanProperty = BP.Create<GridItemsLayout, int>(nameof(Span), 1, coerce: (g, v) => Math.Max(1, v));
    public static readonly BindableProperty VerticalItemSpacingProperty = BP.Create<GridItemsLayout, double>(nameof(VerticalItemSpacing));
    public static readonly BindableProperty HorizontalItemSpacingProperty = BP.Create<GridItemsLayout, double>(nameof(HorizontalItemSpacing));
    public GridItemsLayout(ItemsLayoutOrientation orientation) : base(orientation) { }
    public GridItemsLayout(int span, ItemsLayoutOrientation orientation) : base(orientation) => Span = span;
    public int Span { get => (int)GetValue(SpanProperty); set => SetValue(SpanProperty, value); }
    public double VerticalItemSpacing { get => (double)GetValue(VerticalItemSpacingProperty); set => SetValue(VerticalItemSpacingProperty, value); }
    public double HorizontalItemSpacing { get => (double)GetValue(HorizontalItemSpacingProperty); set => SetValue(HorizontalItemSpacingProperty, value); }
}

public partial class ItemsLayoutTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        var parts = ((string)value).Split(',', StringSplitOptions.TrimEntries);
        int span = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 1;
        return parts[0] switch
        {
            "VerticalList" => new LinearItemsLayout(ItemsLayoutOrientation.Vertical),
            "HorizontalList" => new LinearItemsLayout(ItemsLayoutOrientation.Horizontal),
            "VerticalGrid" => new GridItemsLayout(span, ItemsLayoutOrientation.Vertical),
            "HorizontalGrid" => new GridItemsLayout(span, ItemsLayoutOrientation.Horizontal),
            _ => throw new FormatException($"Cannot convert \"{value}\" into IItemsLayout"),
        };
    }
}

// ---- ItemsView family ----
public abstract partial class ItemsView : View
{
    public static readonly BindableProperty ItemsSourceProperty = BP.Create<ItemsView, IEnumerable?>(nameof(ItemsSource), null, changed: (v, o, n) => v.OnSourceChanged(o, n));
    public static readonly BindableProperty ItemTemplateProperty = BP.Create<ItemsView, DataTemplate?>(nameof(ItemTemplate), null, changed: (v, o, n) => v.Rebuild());
    public static readonly BindableProperty EmptyViewProperty = BP.Create<ItemsView, object?>(nameof(EmptyView), null, changed: (v, o, n) => v.Rebuild());
    public static readonly BindableProperty EmptyViewTemplateProperty = BP.Create<ItemsView, DataTemplate?>(nameof(EmptyViewTemplate), null, changed: (v, o, n) => v.Rebuild());
    public static readonly BindableProperty ItemSizingStrategyProperty = BP.Create<ItemsView, ItemSizingStrategy>(nameof(ItemSizingStrategy));
    public static readonly BindableProperty ItemsUpdatingScrollModeProperty = BP.Create<ItemsView, ItemsUpdatingScrollMode>(nameof(ItemsUpdatingScrollMode));
    public static readonly BindableProperty RemainingItemsThresholdProperty = BP.Create<ItemsView, int>(nameof(RemainingItemsThreshold), -1);
    public static readonly BindableProperty HorizontalScrollBarVisibilityProperty = BP.Create<ItemsView, ScrollBarVisibility>(nameof(HorizontalScrollBarVisibility));
    public static readonly BindableProperty VerticalScrollBarVisibilityProperty = BP.Create<ItemsView, ScrollBarVisibility>(nameof(VerticalScrollBarVisibility));

    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public DataTemplate? ItemTemplate { get => (DataTemplate?)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
    public object? EmptyView { get => GetValue(EmptyViewProperty); set => SetValue(EmptyViewProperty, value); }
    public DataTemplate? EmptyViewTemplate { get => (DataTemplate?)GetValue(EmptyViewTemplateProperty); set => SetValue(EmptyViewTemplateProperty, value); }
    public ItemSizingStrategy ItemSizingStrategy { get => (ItemSizingStrategy)GetValue(ItemSizingStrategyProperty); set => SetValue(ItemSizingStrategyProperty, value); }
    public ItemsUpdatingScrollMode ItemsUpdatingScrollMode { get => (ItemsUpdatingScrollMode)GetValue(ItemsUpdatingScrollModeProperty); set => SetValue(ItemsUpdatingScrollModeProperty, value); }
    public int RemainingItemsThreshold { get => (int)GetValue(RemainingItemsThresholdProperty); set => SetValue(RemainingItemsThresholdProperty, value); }
    public ScrollBarVisibility HorizontalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); set => SetValue(HorizontalScrollBarVisibilityProperty, value); }
    public ScrollBarVisibility VerticalScrollBarVisibility { get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); set => SetValue(VerticalScrollBarVisibilityProperty, value); }

    public event EventHandler? RemainingItemsThresholdReached;
    public event EventHandler<ScrollToRequestEventArgs>? ScrollToRequested;

    readonly List<View> _views = new();
    View? _emptyView;
    internal readonly List<object?> _items = new();

    // Not MAUI: the item views made from the template, in order (group headers included), and the empty view when shown.
    public IReadOnlyList<View> ItemViews => _views;
    public View? CurrentEmptyView => _emptyView;

    public void ScrollTo(int index, int groupIndex = -1, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true)
        => ScrollToRequested?.Invoke(this, new ScrollToRequestEventArgs(index, groupIndex, position, animate));
    /// <summary>
    /// The group argument is ignored and the item is turned into its index in the flat item list,
    /// giving -1 when the item is absent; MAUI's ScrollToRequestEventArgs also carries the Item,
    /// the Group and a Mode, none of which exist in this stub.
    /// </summary>
    public void ScrollTo(object item, object? group = null, ScrollToPosition position = ScrollToPosition.MakeVisible, bool animate = true)
        => ScrollTo(_items.IndexOf(item), -1, position, animate);
    /// <summary>
    /// Nothing in this stub scrolls, so nothing calls this on its own and RemainingItemsThreshold
    /// has no effect unless the host calls it; in MAUI the platform handler calls it when the user
    /// scrolls to within that many items of the end.
    /// </summary>
    public void SendRemainingItemsThresholdReached() => RemainingItemsThresholdReached?.Invoke(this, EventArgs.Empty);

    void OnSourceChanged(IEnumerable? o, IEnumerable? n)
    {
        if (o is INotifyCollectionChanged oc) oc.CollectionChanged -= OnCollectionChanged;
        if (n is INotifyCollectionChanged nc) nc.CollectionChanged += OnCollectionChanged;
        Rebuild();
        OnItemsSourceChangedCore();
    }

    void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) { Rebuild(); OnItemsSourceChangedCore(); }

    internal virtual void OnItemsSourceChangedCore() { }
    internal virtual IEnumerable<View> ExtraViewsBefore() => Array.Empty<View>();
    internal virtual IEnumerable<View> ExtraViewsAfter() => Array.Empty<View>();
    internal virtual bool IsGroupedCore => false;
    internal virtual DataTemplate? GroupHeaderTemplateCore => null;
    internal virtual DataTemplate? GroupFooterTemplateCore => null;

    // Regenerates all item views from ItemsSource and the templates.
    internal void Rebuild()
    {
        foreach (var v in _views) ClearParent(v, this);
        if (_emptyView != null) ClearParent(_emptyView, this);
        _views.Clear(); _items.Clear(); _emptyView = null;
        var source = ItemFactory.Items(ItemsSource);
        foreach (var item in source)
        {
            if (IsGroupedCore && item is IEnumerable group and not string)
            {
                if (GroupHeaderTemplateCore is { } gh) _views.Add(ItemFactory.Make(gh, item, this));
                foreach (var child in group) { _items.Add(child); _views.Add(ItemFactory.Make(ItemTemplate, child, this)); }
                if (GroupFooterTemplateCore is { } gf) _views.Add(ItemFactory.Make(gf, item, this));
            }
            else { _items.Add(item); _views.Add(ItemFactory.Make(ItemTemplate, item, this)); }
        }
        if (_items.Count == 0) _emptyView = ItemFactory.MakeOptional(EmptyView, EmptyViewTemplate, this);
        foreach (var v in _views) SetParent(v, this);
        if (_emptyView != null) SetParent(_emptyView, this);
        InvalidateMeasure();
    }

    IEnumerable<View> Shown() => ExtraViewsBefore().Concat(_emptyView != null ? new[] { _emptyView } : _views).Concat(ExtraViewsAfter());
    public override IEnumerable<Element> ChildElements() => Shown().Cast<Element>().Concat(base.ChildElements());

    internal virtual (bool vertical, double spacing, int span, double cross) LayoutInfo => (true, 0, 1, 0);
    protected internal override Size MeasureContent(double w, double h)
    {
        var (vert, sp, span, cross) = LayoutInfo;
        return ItemFactory.Arrange(Shown(), new Rect(0, 0, w, h), vert, sp, span, cross, place: false);
    }
    protected internal override void ArrangeChildren(Rect content)
    {
        var (vert, sp, span, cross) = LayoutInfo;
        ItemFactory.Arrange(Shown(), content, vert, sp, span, cross);
    }
}

public partial class ScrollToRequestEventArgs : EventArgs
{
    public ScrollToRequestEventArgs(int index, int groupIndex, ScrollToPosition scrollToPosition, bool isAnimated) { Index = index; GroupIndex = groupIndex; ScrollToPosition = scrollToPosition; IsAnimated = isAnimated; }
    public int Index { get; }
    public int GroupIndex { get; }
    public ScrollToPosition ScrollToPosition { get; }
    public bool IsAnimated { get; }
}

public partial class StructuredItemsView : ItemsView
{
    public static readonly BindableProperty HeaderProperty = BP.Create<StructuredItemsView, object?>(nameof(Header), null, changed: (v, o, n) => v.RebuildHeader());
    public static readonly BindableProperty HeaderTemplateProperty = BP.Create<StructuredItemsView, DataTemplate?>(nameof(HeaderTemplate), null, changed: (v, o, n) => v.RebuildHeader());
    public static readonly BindableProperty FooterProperty = BP.Create<StructuredItemsView, object?>(nameof(Footer), null, changed: (v, o, n) => v.RebuildHeader());
    public static readonly BindableProperty FooterTemplateProperty = BP.Create<StructuredItemsView, DataTemplate?>(nameof(FooterTemplate), null, changed: (v, o, n) => v.RebuildHeader());
    public static readonly BindableProperty ItemsLayoutProperty = BP.Create<StructuredItemsView, IItemsLayout>(nameof(ItemsLayout), LinearItemsLayout.Vertical);

    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public DataTemplate? HeaderTemplate { get => (DataTemplate?)GetValue(HeaderTemplateProperty); set => SetValue(HeaderTemplateProperty, value); }
    public object? Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
    public DataTemplate? FooterTemplate { get => (DataTemplate?)GetValue(FooterTemplateProperty); set => SetValue(FooterTemplateProperty, value); }
    [TypeConverter(typeof(ItemsLayoutTypeConverter))]
    public IItemsLayout ItemsLayout { get => (IItemsLayout)GetValue(ItemsLayoutProperty); set => SetValue(ItemsLayoutProperty, value); }

    View? _header, _footer;
    void RebuildHeader()
    {
        if (_header != null) ClearParent(_header, this);
        if (_footer != null) ClearParent(_footer, this);
        _header = ItemFactory.MakeOptional(Header, HeaderTemplate, this);
        _footer = ItemFactory.MakeOptional(Footer, FooterTemplate, this);
        if (_header != null) SetParent(_header, this);
        if (_footer != null) SetParent(_footer, this);
    }
    internal override IEnumerable<View> ExtraViewsBefore() => _header == null ? Array.Empty<View>() : new[] { _header };
    internal override IEnumerable<View> ExtraViewsAfter() => _footer == null ? Array.Empty<View>() : new[] { _footer };
    internal override (bool, double, int, double) LayoutInfo => ItemsLayout switch
    {
        GridItemsLayout g => (g.Orientation == ItemsLayoutOrientation.Vertical, g.Orientation == ItemsLayoutOrientation.Vertical ? g.VerticalItemSpacing : g.HorizontalItemSpacing, g.Span,
                              g.Orientation == ItemsLayoutOrientation.Vertical ? g.HorizontalItemSpacing : g.VerticalItemSpacing),
        LinearItemsLayout l => (l.Orientation == ItemsLayoutOrientation.Vertical, l.ItemSpacing, 1, 0),
        _ => (true, 0, 1, 0),
    };
}

public partial class SelectableItemsView : StructuredItemsView
{
    public static readonly BindableProperty SelectionModeProperty = BP.Create<SelectableItemsView, SelectionMode>(nameof(SelectionMode));
    public static readonly BindableProperty SelectedItemProperty = BP.Create<SelectableItemsView, object?>(nameof(SelectedItem), null, BindingMode.TwoWay, changed: (v, o, n) => v.OnSelectedItemChanged(o, n));
    public static readonly BindableProperty SelectionChangedCommandProperty = BP.Create<SelectableItemsView, ICommand?>(nameof(SelectionChangedCommand));
    public static readonly BindableProperty SelectionChangedCommandParameterProperty = BP.Create<SelectableItemsView, object?>(nameof(SelectionChangedCommandParameter));

    readonly ObservableCollection<object> _selected = new();
    List<object> _lastSelected = new();
    bool _syncing;

    public SelectableItemsView() => _selected.CollectionChanged += (_, _) => { if (!_syncing) RaiseSelection(); };

    public SelectionMode SelectionMode { get => (SelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public IList<object> SelectedItems
    {
        get => _selected;
        set { _syncing = true; try { _selected.Clear(); foreach (var o in value ?? Array.Empty<object>()) _selected.Add(o); } finally { _syncing = false; } RaiseSelection(); }
    }
    public ICommand? SelectionChangedCommand { get => (ICommand?)GetValue(SelectionChangedCommandProperty); set => SetValue(SelectionChangedCommandProperty, value); }
    public object? SelectionChangedCommandParameter { get => GetValue(SelectionChangedCommandParameterProperty); set => SetValue(SelectionChangedCommandParameterProperty, value); }
    public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

    // Not MAUI: the user taps an item (the host's `tap` on an item view): selects it per SelectionMode.
    public void TapItem(object? item)
    {
        if (!IsEnabled || item == null) return;
        switch (SelectionMode)
        {
            case SelectionMode.Single: SelectedItem = item; break;
            case SelectionMode.Multiple: if (!_selected.Remove(item)) _selected.Add(item); break;
        }
    }

    void OnSelectedItemChanged(object? o, object? n)
    {
        if (SelectionMode == SelectionMode.Multiple) return;
        _syncing = true; try { _selected.Clear(); if (n != null) _selected.Add(n); } finally { _syncing = false; }
        RaiseSelection();
    }

    void RaiseSelection()
    {
        var now = _selected.ToList();
        var prev = _lastSelected; _lastSelected = now;
        SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(prev, now));
        BP.Run(SelectionChangedCommand, SelectionChangedCommandParameter);
    }
}

public partial class GroupableItemsView : SelectableItemsView
{
    public static readonly BindableProperty IsGroupedProperty = BP.Create<GroupableItemsView, bool>(nameof(IsGrouped), false, changed: (v, o, n) => v.Rebuild());
    public static readonly BindableProperty GroupHeaderTemplateProperty = BP.Create<GroupableItemsView, DataTemplate?>(nameof(GroupHeaderTemplate), null, changed: (v, o, n) => v.Rebuild());
    public static readonly BindableProperty GroupFooterTemplateProperty = BP.Create<GroupableItemsView, DataTemplate?>(nameof(GroupFooterTemplate), null, changed: (v, o, n) => v.Rebuild());
    public bool IsGrouped { get => (bool)GetValue(IsGroupedProperty); set => SetValue(IsGroupedProperty, value); }
    public DataTemplate? GroupHeaderTemplate { get => (DataTemplate?)GetValue(GroupHeaderTemplateProperty); set => SetValue(GroupHeaderTemplateProperty, value); }
    public DataTemplate? GroupFooterTemplate { get => (DataTemplate?)GetValue(GroupFooterTemplateProperty); set => SetValue(GroupFooterTemplateProperty, value); }
    internal override bool IsGroupedCore => IsGrouped;
    internal override DataTemplate? GroupHeaderTemplateCore => GroupHeaderTemplate;
    internal override DataTemplate? GroupFooterTemplateCore => GroupFooterTemplate;
}

public partial class ReorderableItemsView : GroupableItemsView
{
    public static readonly BindableProperty CanReorderItemsProperty = BP.Create<ReorderableItemsView, bool>(nameof(CanReorderItems));
    public bool CanReorderItems { get => (bool)GetValue(CanReorderItemsProperty); set => SetValue(CanReorderItemsProperty, value); }
    /// <summary>
    /// Items cannot be dragged in this stub, so CanReorderItems has no effect and nothing raises
    /// ReorderCompleted; MAUI raises it after the user drops a reordered item.
    /// </summary>
    public event EventHandler? ReorderCompleted;
}

public partial class CollectionView : ReorderableItemsView { }

public partial class CarouselView : ItemsView
{
    public static readonly BindableProperty PositionProperty = BP.Create<CarouselView, int>(nameof(Position), 0, BindingMode.TwoWay, changed: (c, o, n) => c.OnPositionChanged(o, n));
    public static readonly BindableProperty CurrentItemProperty = BP.Create<CarouselView, object?>(nameof(CurrentItem), null, BindingMode.TwoWay, changed: (c, o, n) => c.OnCurrentItemChanged(o, n));
    public static readonly BindableProperty IndicatorViewProperty = BP.Create<CarouselView, IndicatorView?>(nameof(IndicatorView), null, changed: (c, o, n) => c.SyncIndicator());
    public static readonly BindableProperty LoopProperty = BP.Create<CarouselView, bool>(nameof(Loop), true);
    public static readonly BindableProperty IsSwipeEnabledProperty = BP.Create<CarouselView, bool>(nameof(IsSwipeEnabled), true);
    public static readonly BindableProperty IsBounceEnabledProperty = BP.Create<CarouselView, bool>(nameof(IsBounceEnabled), true);
    public static readonly BindableProperty PeekAreaInsetsProperty = BP.Create<CarouselView, Thickness>(nameof(PeekAreaInsets));
    public static readonly BindableProperty ItemsLayoutProperty = BP.Create<CarouselView, LinearItemsLayout>(nameof(ItemsLayout), (LinearItemsLayout)LinearItemsLayout.CarouselDefault);

    public int Position { get => (int)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
    public object? CurrentItem { get => GetValue(CurrentItemProperty); set => SetValue(CurrentItemProperty, value); }
    public IndicatorView? IndicatorView { get => (IndicatorView?)GetValue(IndicatorViewProperty); set => SetValue(IndicatorViewProperty, value); }
    public bool Loop { get => (bool)GetValue(LoopProperty); set => SetValue(LoopProperty, value); }
    public bool IsSwipeEnabled { get => (bool)GetValue(IsSwipeEnabledProperty); set => SetValue(IsSwipeEnabledProperty, value); }
    public bool IsBounceEnabled { get => (bool)GetValue(IsBounceEnabledProperty); set => SetValue(IsBounceEnabledProperty, value); }
    public Thickness PeekAreaInsets { get => (Thickness)GetValue(PeekAreaInsetsProperty); set => SetValue(PeekAreaInsetsProperty, value); }
    public LinearItemsLayout ItemsLayout { get => (LinearItemsLayout)GetValue(ItemsLayoutProperty); set => SetValue(ItemsLayoutProperty, value); }

    public event EventHandler<PositionChangedEventArgs>? PositionChanged;
    public event EventHandler<CurrentItemChangedEventArgs>? CurrentItemChanged;

    // Not MAUI: a swipe to the next (+1) or previous (-1) item.
    public void Swipe(int delta)
    {
        if (!IsSwipeEnabled || !IsEnabled || _items.Count == 0) return;
        var p = Position + delta;
        Position = Loop ? ((p % _items.Count) + _items.Count) % _items.Count : Math.Clamp(p, 0, _items.Count - 1);
    }

    internal override void OnItemsSourceChangedCore()
    {
        var p = _items.Count == 0 ? 0 : Math.Clamp(Position, 0, _items.Count - 1);
        if (p != Position) Position = p; else CurrentItem = _items.Count > 0 ? _items[p] : null;
        SyncIndicator();
    }

    void OnPositionChanged(int o, int n)
    {
        CurrentItem = n >= 0 && n < _items.Count ? _items[n] : null;
        PositionChanged?.Invoke(this, new PositionChangedEventArgs(o, n));
        SyncIndicator();
    }

    void OnCurrentItemChanged(object? o, object? n)
    {
        var i = _items.IndexOf(n);
        if (i >= 0 && i != Position) Position = i;
        CurrentItemChanged?.Invoke(this, new CurrentItemChangedEventArgs(o, n));
    }

    void SyncIndicator()
    {
        if (IndicatorView is not { } iv) return;
        iv.Carousel = this; iv.Count = _items.Count; iv.Position = Position;
    }

    internal override (bool, double, int, double) LayoutInfo => (ItemsLayout?.Orientation == ItemsLayoutOrientation.Vertical, ItemsLayout?.ItemSpacing ?? 0, 1, 0);
    // Each item takes the whole viewport, one after the other.
    protected internal override void ArrangeChildren(Rect content)
    {
        bool vertical = ItemsLayout?.Orientation == ItemsLayoutOrientation.Vertical; int i = 0;
        foreach (var v in ItemViews.Where(v => v.IsVisible))
        {
            // Each item is offset by whole viewport sizes from Position, e.g. Position 2 in a
            // 300-wide horizontal carousel puts item 0 at -600 and item 2 at 0; PeekAreaInsets and
            // ItemSpacing play no part in placement here, unlike MAUI, where peek insets let
            // neighbouring items show at the edges.
            double off = (i++ - Position) * (vertical ? content.Height : content.Width);
            v.Place(vertical ? new Rect(content.X, content.Y + off, content.Width, content.Height) : new Rect(content.X + off, content.Y, content.Width, content.Height));
        }
        CurrentEmptyView?.Place(content);
    }
}

public partial class IndicatorView : View
{
    public static readonly BindableProperty CountProperty = BP.Create<IndicatorView, int>(nameof(Count));
    public static readonly BindableProperty PositionProperty = BP.Create<IndicatorView, int>(nameof(Position), 0, BindingMode.TwoWay,
        changed: (v, o, n) => { if (v.Carousel is { } c && c.Position != n) c.Position = n; });
    public static readonly BindableProperty IndicatorColorProperty = BP.Create<IndicatorView, Color?>(nameof(IndicatorColor));
    public static readonly BindableProperty SelectedIndicatorColorProperty = BP.Create<IndicatorView, Color?>(nameof(SelectedIndicatorColor));
    public static readonly BindableProperty IndicatorSizeProperty = BP.Create<IndicatorView, double>(nameof(IndicatorSize), 6d);
    public static readonly BindableProperty IndicatorsShapeProperty = BP.Create<IndicatorView, IndicatorShape>(nameof(IndicatorsShape));
    public static readonly BindableProperty MaximumVisibleProperty = BP.Create<IndicatorView, int>(nameof(MaximumVisible), int.MaxValue);
    public static readonly BindableProperty HideSingleProperty = BP.Create<IndicatorView, bool>(nameof(HideSingle), true);
    internal CarouselView? Carousel;
    public int Count { get => (int)GetValue(CountProperty); set => SetValue(CountProperty, value); }
    public int Position { get => (int)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
    public Color? IndicatorColor { get => (Color?)GetValue(IndicatorColorProperty); set => SetValue(IndicatorColorProperty, value); }
    public Color? SelectedIndicatorColor { get => (Color?)GetValue(SelectedIndicatorColorProperty); set => SetValue(SelectedIndicatorColorProperty, value); }
    public double IndicatorSize { get => (double)GetValue(IndicatorSizeProperty); set => SetValue(IndicatorSizeProperty, value); }
    public IndicatorShape IndicatorsShape { get => (IndicatorShape)GetValue(IndicatorsShapeProperty); set => SetValue(IndicatorsShapeProperty, value); }
    public int MaximumVisible { get => (int)GetValue(MaximumVisibleProperty); set => SetValue(MaximumVisibleProperty, value); }
    public bool HideSingle { get => (bool)GetValue(HideSingleProperty); set => SetValue(HideSingleProperty, value); }
}

// ---- ListView (legacy) ----
public abstract partial class Cell : Element
{
    public static readonly BindableProperty IsEnabledProperty = BP.Create<Cell, bool>(nameof(IsEnabled), true);
    public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
    public double Height { get; set; } = -1;
    public event EventHandler? Tapped;
    internal void SendTapped() => Tapped?.Invoke(this, EventArgs.Empty);
}

[ContentProperty(nameof(View))]
public partial class ViewCell : Cell
{
    View? _view;
    public View? View { get => _view; set { if (_view != null) ClearParent(_view, this); _view = value; if (value != null) SetParent(value, this); } }
    public override IEnumerable<Element> ChildElements() => _view == null ? Array.Empty<Element>() : new Element[] { _view };
}

public partial class TextCell : Cell
{
    public static readonly BindableProperty TextProperty = BP.Create<TextCell, string?>(nameof(Text));
    public static readonly BindableProperty DetailProperty = BP.Create<TextCell, string?>(nameof(Detail));
    public static readonly BindableProperty TextColorProperty = BP.Create<TextCell, Color?>(nameof(TextColor));
    public static readonly BindableProperty DetailColorProperty = BP.Create<TextCell, Color?>(nameof(DetailColor));
    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string? Detail { get => (string?)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
    public Color? TextColor { get => (Color?)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public Color? DetailColor { get => (Color?)GetValue(DetailColorProperty); set => SetValue(DetailColorProperty, value); }
}

public partial class ListView : View
{
    public static readonly BindableProperty ItemsSourceProperty = BP.Create<ListView, IEnumerable?>(nameof(ItemsSource), null, changed: (v, o, n) => v.OnSourceChanged(o, n));
    public static readonly BindableProperty ItemTemplateProperty = BP.Create<ListView, DataTemplate?>(nameof(ItemTemplate), null, changed: (v, o, n) => v.Rebuild());
    public static readonly BindableProperty SelectedItemProperty = BP.Create<ListView, object?>(nameof(SelectedItem), null, BindingMode.OneWayToSource,
        changed: (v, o, n) => v.ItemSelected?.Invoke(v, new SelectedItemChangedEventArgs(n, n == null ? -1 : v._items.IndexOf(n))));
    public static readonly BindableProperty SelectionModeProperty = BP.Create<ListView, ListViewSelectionMode>(nameof(SelectionMode), ListViewSelectionMode.Single);
    public static readonly BindableProperty IsPullToRefreshEnabledProperty = BP.Create<ListView, bool>(nameof(IsPullToRefreshEnabled));
    public static readonly BindableProperty IsRefreshingProperty = BP.Create<ListView, bool>(nameof(IsRefreshing), false, BindingMode.TwoWay);
    public static readonly BindableProperty RefreshCommandProperty = BP.Create<ListView, ICommand?>(nameof(RefreshCommand));
    public static readonly BindableProperty HasUnevenRowsProperty = BP.Create<ListView, bool>(nameof(HasUnevenRows));
    public static readonly BindableProperty RowHeightProperty = BP.Create<ListView, int>(nameof(RowHeight), -1);
    public static readonly BindableProperty SeparatorColorProperty = BP.Create<ListView, Color?>(nameof(SeparatorColor));

    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public DataTemplate? ItemTemplate { get => (DataTemplate?)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public ListViewSelectionMode SelectionMode { get => (ListViewSelectionMode)GetValue(SelectionModeProperty); set => SetValue(SelectionModeProperty, value); }
    public bool IsPullToRefreshEnabled { get => (bool)GetValue(IsPullToRefreshEnabledProperty); set => SetValue(IsPullToRefreshEnabledProperty, value); }
    public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
    public ICommand? RefreshCommand { get => (ICommand?)GetValue(RefreshCommandProperty); set => SetValue(RefreshCommandProperty, value); }
    public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }
    public int RowHeight { get => (int)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
    public Color? SeparatorColor { get => (Color?)GetValue(SeparatorColorProperty); set => SetValue(SeparatorColorProperty, value); }

    public event EventHandler<ItemTappedEventArgs>? ItemTapped;
    public event EventHandler<SelectedItemChangedEventArgs>? ItemSelected;
    public event EventHandler? Refreshing;

    readonly List<View> _views = new();
    readonly List<object?> _items = new();
    public IReadOnlyList<View> ItemViews => _views;

    // Not MAUI: the user taps a row: ItemTapped, and selection when SelectionMode is Single.
    public void TapItem(object? item)
    {
        if (!IsEnabled) return;
        int i = _items.IndexOf(item);
        if (i < 0) return;
        if (SelectionMode == ListViewSelectionMode.Single) SelectedItem = item;
        ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item, i));
    }

    public void BeginRefresh() { IsRefreshing = true; Refreshing?.Invoke(this, EventArgs.Empty); BP.Run(RefreshCommand, null); }
    public void EndRefresh() => IsRefreshing = false;

    void OnSourceChanged(IEnumerable? o, IEnumerable? n)
    {
        if (o is INotifyCollectionChanged oc) oc.CollectionChanged -= OnCollectionChanged;
        if (n is INotifyCollectionChanged nc) nc.CollectionChanged += OnCollectionChanged;
        Rebuild();
    }
    void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    void Rebuild()
    {
        foreach (var v in _views) ClearParent(v, this);
        _views.Clear(); _items.Clear();
        foreach (var item in ItemFactory.Items(ItemsSource))
        {
            _items.Add(item);
            var content = ItemTemplate is DataTemplateSelector s ? s.SelectTemplate(item!, this).CreateContent() : ItemTemplate?.CreateContent();
            var view = content switch { ViewCell c => c.View, View v => v, _ => null } ?? new Label { Text = item?.ToString() };
            // The ViewCell's View is detached from its cell and parented straight to the ListView,
            // so the cell never enters the tree and its IsEnabled and Tapped event play no part
            // here; MAUI keeps the cell as the row's element.
            if (content is ViewCell vc) vc.View = null;
            // A TextCell becomes a Label whose Text is bound to the cell's Text, so Detail,
            // TextColor and DetailColor are dropped; MAUI renders a TextCell with its Detail line
            // as well.
            if (content is TextCell tc) { tc.BindingContext = item; view.SetBinding(Label.TextProperty, new Binding(nameof(TextCell.Text)) { Source = tc }); }
            view.BindingContext = item;
            _views.Add(view);
            SetParent(view, this);
        }
        InvalidateMeasure();
    }

    public override IEnumerable<Element> ChildElements() => _views.Cast<Element>().Concat(base.ChildElements());
    protected internal override Size MeasureContent(double w, double h) => ItemFactory.Arrange(_views, new Rect(0, 0, w, h), true, 0, place: false);
    protected internal override void ArrangeChildren(Rect content) => ItemFactory.Arrange(_views, content, true, 0);
}

// ---- BindableLayout: item views into a Layout's Children ----
public static partial class BindableLayout
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.CreateAttached("ItemsSource", typeof(IEnumerable), typeof(Layout), null,
        propertyChanged: (b, o, n) => Controller(b).SetSource((IEnumerable?)o, (IEnumerable?)n));
    public static readonly BindableProperty ItemTemplateProperty = BindableProperty.CreateAttached("ItemTemplate", typeof(DataTemplate), typeof(Layout), null, propertyChanged: (b, o, n) => Controller(b).Reset());
    public static readonly BindableProperty ItemTemplateSelectorProperty = BindableProperty.CreateAttached("ItemTemplateSelector", typeof(DataTemplateSelector), typeof(Layout), null, propertyChanged: (b, o, n) => Controller(b).Reset());
    public static readonly BindableProperty EmptyViewProperty = BindableProperty.CreateAttached("EmptyView", typeof(object), typeof(Layout), null, propertyChanged: (b, o, n) => Controller(b).Reset());
    public static readonly BindableProperty EmptyViewTemplateProperty = BindableProperty.CreateAttached("EmptyViewTemplate", typeof(DataTemplate), typeof(Layout), null, propertyChanged: (b, o, n) => Controller(b).Reset());
    static readonly BindableProperty ControllerProperty = BindableProperty.CreateAttached("BindableLayoutController", typeof(Controller_), typeof(Layout), null,
        defaultValueCreator: b => new Controller_((Layout)b));

    public static IEnumerable? GetItemsSource(BindableObject b) => (IEnumerable?)b.GetValue(ItemsSourceProperty);
    public static void SetItemsSource(BindableObject b, IEnumerable? value) => b.SetValue(ItemsSourceProperty, value);
    public static DataTemplate? GetItemTemplate(BindableObject b) => (DataTemplate?)b.GetValue(ItemTemplateProperty);
    public static void SetItemTemplate(BindableObject b, DataTemplate? value) => b.SetValue(ItemTemplateProperty, value);
    public static DataTemplateSelector? GetItemTemplateSelector(BindableObject b) => (DataTemplateSelector?)b.GetValue(ItemTemplateSelectorProperty);
    public static void SetItemTemplateSelector(BindableObject b, DataTemplateSelector? value) => b.SetValue(ItemTemplateSelectorProperty, value);
    public static object? GetEmptyView(BindableObject b) => b.GetValue(EmptyViewProperty);
    public static void SetEmptyView(BindableObject b, object? value) => b.SetValue(EmptyViewProperty, value);
    public static DataTemplate? GetEmptyViewTemplate(BindableObject b) => (DataTemplate?)b.GetValue(EmptyViewTemplateProperty);
    public static void SetEmptyViewTemplate(BindableObject b, DataTemplate? value) => b.SetValue(EmptyViewTemplateProperty, value);

    static Controller_ Controller(BindableObject b) => (Controller_)b.GetValue(ControllerProperty)!;

    internal sealed class Controller_
    {
        readonly Layout _layout;
        IEnumerable? _source;
        bool _showingEmpty, _hadSource;
        public Controller_(Layout layout) => _layout = layout;

        public void SetSource(IEnumerable? o, IEnumerable? n)
        {
            if (o is INotifyCollectionChanged oc) oc.CollectionChanged -= OnChanged;
            _source = n; _hadSource |= n != null;
            if (n is INotifyCollectionChanged nc) nc.CollectionChanged += OnChanged;
            Reset();
        }

        DataTemplate? Template => GetItemTemplateSelector(_layout) ?? GetItemTemplate(_layout);
        View Make(object? item) => ItemFactory.Make(Template, item, _layout);

        // Template/empty-view changes before any ItemsSource leave the layout's own children alone.
        public void Reset()
        {
            if (!_hadSource) return;
            _layout.Children.Clear();
            _showingEmpty = false;
            if (_source == null) return;
            var items = ItemFactory.Items(_source);
            foreach (var item in items) _layout.Children.Add(Make(item));
            if (items.Count == 0 && ItemFactory.MakeOptional(GetEmptyView(_layout), GetEmptyViewTemplate(_layout), _layout) is { } empty)
            {
                _layout.Children.Add(empty); _showingEmpty = true;
            }
        }

        void OnChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (_showingEmpty || e.Action is NotifyCollectionChangedAction.Reset or NotifyCollectionChangedAction.Move || e.NewStartingIndex < -1 || (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex < 0)
                || (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex < 0) || e.Action == NotifyCollectionChangedAction.Replace) { Reset(); return; }
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                for (int i = 0; i < e.OldItems!.Count; i++) if (e.OldStartingIndex < _layout.Children.Count) _layout.Children.RemoveAt(e.OldStartingIndex);
                if (_layout.Children.Count == 0) Reset();
                return;
            }
            int at = e.NewStartingIndex;
            foreach (var item in e.NewItems!) _layout.Children.Insert(Math.Min(at++, _layout.Children.Count), Make(item));
        }
    }
}

// ---- RefreshView ----
public partial class RefreshView : ContentView
{
    public static readonly BindableProperty IsRefreshingProperty = BP.Create<RefreshView, bool>(nameof(IsRefreshing), false, BindingMode.TwoWay,
        changed: (r, o, n) => { if (n) r.SendRefreshing(); });
    public static readonly BindableProperty CommandProperty = BP.Create<RefreshView, ICommand?>(nameof(Command));
    public static readonly BindableProperty CommandParameterProperty = BP.Create<RefreshView, object?>(nameof(CommandParameter));
    public static readonly BindableProperty RefreshColorProperty = BP.Create<RefreshView, Color?>(nameof(RefreshColor));
    public bool IsRefreshing { get => (bool)GetValue(IsRefreshingProperty); set => SetValue(IsRefreshingProperty, value); }
    public ICommand? Command { get => (ICommand?)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
    public Color? RefreshColor { get => (Color?)GetValue(RefreshColorProperty); set => SetValue(RefreshColorProperty, value); }
    public event EventHandler? Refreshing;

    void SendRefreshing() { BP.Run(Command, CommandParameter); Refreshing?.Invoke(this, EventArgs.Empty); }
    // Not MAUI: the user pulls to refresh.
    public void Pull() { if (IsEnabled && !IsRefreshing) IsRefreshing = true; }
}
