// Stand-in: VisualElement / View (properties, sizes, the arrange pass) — headless replacement for MAUI, not MAUI itself.
using System.Collections.ObjectModel;
using Microsoft.Maui.Headless;
using Microsoft.Maui.Primitives;

namespace Microsoft.Maui.Controls;

public partial class StyleableElement : Element
{
    public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(StyleableElement), null,
        propertyChanged: (b, o, n) => ((StyleableElement)b).OnStyleChanged((Style?)o, (Style?)n));
    public Style? Style { get => (Style?)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }
    /// <summary>
    /// StyleClass is a plain auto-property in this stub, and setting it applies no class styles,
    /// unlike MAUI, where the listed classes pick styles to apply to the element.
    /// </summary>
    public IList<string>? StyleClass { get; set; }
    internal Style? _implicitStyle;

    void OnStyleChanged(Style? oldStyle, Style? newStyle)
    {
        if (oldStyle != null) oldStyle.Unapply(this); else _implicitStyle?.Unapply(this);
        if (newStyle != null) { newStyle.Apply(this); }
        else { _implicitStyle = null; RefreshImplicitStyle(); }
    }

    // Implicit style: a Style keyed by the element's type name (or a base type's with ApplyToDerivedTypes) in reach of the element.
    internal void RefreshImplicitStyle()
    {
        if (Style != null) return;
        Style? found = null;
        for (var t = GetType(); t != null && t != typeof(BindableObject) && found == null; t = t.BaseType)
            if (TryGetResource(t.FullName!, out var v) && v is Style s && (t == GetType() || s.ApplyToDerivedTypes) && s.TargetType.IsInstanceOfType(this)) found = s;
        if (found == _implicitStyle) return;
        _implicitStyle?.Unapply(this);
        _implicitStyle = found;
        found?.Apply(this);
    }
}

public partial class VisualElement : NavigableElement, IView, IAnimatable
{
    static BindableProperty P<T>(string name, object? def = null, BindableProperty.BindingPropertyChangedDelegate? changed = null, BindingMode mode = BindingMode.OneWay)
        => BindableProperty.Create(name, typeof(T), typeof(VisualElement), def, mode, propertyChanged: changed);

    public static readonly BindableProperty IsVisibleProperty = P<bool>(nameof(IsVisible), true);
    public static readonly BindableProperty OpacityProperty = P<double>(nameof(Opacity), 1.0);
    public static readonly BindableProperty IsEnabledProperty = P<bool>(nameof(IsEnabled), true);
    public static readonly BindableProperty InputTransparentProperty = P<bool>(nameof(InputTransparent), false);
    public static readonly BindableProperty BackgroundColorProperty = P<Color>(nameof(BackgroundColor));
    public static readonly BindableProperty BackgroundProperty = P<Brush>(nameof(Background));
    public static readonly BindableProperty WidthRequestProperty = P<double>(nameof(WidthRequest), -1.0);
    public static readonly BindableProperty HeightRequestProperty = P<double>(nameof(HeightRequest), -1.0);
    public static readonly BindableProperty MinimumWidthRequestProperty = P<double>(nameof(MinimumWidthRequest), -1.0);
    public static readonly BindableProperty MinimumHeightRequestProperty = P<double>(nameof(MinimumHeightRequest), -1.0);
    public static readonly BindableProperty MaximumWidthRequestProperty = P<double>(nameof(MaximumWidthRequest), double.PositiveInfinity);
    public static readonly BindableProperty MaximumHeightRequestProperty = P<double>(nameof(MaximumHeightRequest), double.PositiveInfinity);
    public static readonly BindableProperty ScaleProperty = P<double>(nameof(Scale), 1.0);
    public static readonly BindableProperty ScaleXProperty = P<double>(nameof(ScaleX), 1.0);
    public static readonly BindableProperty ScaleYProperty = P<double>(nameof(ScaleY), 1.0);
    public static readonly BindableProperty RotationProperty = P<double>(nameof(Rotation), 0.0);
    public static readonly BindableProperty TranslationXProperty = P<double>(nameof(TranslationX), 0.0);
    public static readonly BindableProperty TranslationYProperty = P<double>(nameof(TranslationY), 0.0);
    public static readonly BindableProperty AnchorXProperty = P<double>(nameof(AnchorX), 0.5);
    public static readonly BindableProperty AnchorYProperty = P<double>(nameof(AnchorY), 0.5);
    public static readonly BindableProperty ZIndexProperty = P<int>(nameof(ZIndex), 0);
    public static readonly BindableProperty ShadowProperty = P<Shadow>(nameof(Shadow));
    public static readonly BindableProperty IsFocusedProperty = P<bool>(nameof(IsFocused), false);
    public static readonly BindableProperty XProperty = P<double>(nameof(X), 0.0);
    public static readonly BindableProperty YProperty = P<double>(nameof(Y), 0.0);
    public static readonly BindableProperty WidthProperty = P<double>(nameof(Width), -1.0);
    public static readonly BindableProperty HeightProperty = P<double>(nameof(Height), -1.0);

    public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
    public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
    public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
    public bool InputTransparent { get => (bool)GetValue(InputTransparentProperty); set => SetValue(InputTransparentProperty, value); }
    public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
    public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
    public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
    public double MinimumWidthRequest { get => (double)GetValue(MinimumWidthRequestProperty); set => SetValue(MinimumWidthRequestProperty, value); }
    public double MinimumHeightRequest { get => (double)GetValue(MinimumHeightRequestProperty); set => SetValue(MinimumHeightRequestProperty, value); }
    public double MaximumWidthRequest { get => (double)GetValue(MaximumWidthRequestProperty); set => SetValue(MaximumWidthRequestProperty, value); }
    public double MaximumHeightRequest { get => (double)GetValue(MaximumHeightRequestProperty); set => SetValue(MaximumHeightRequestProperty, value); }
    public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
    public double ScaleX { get => (double)GetValue(ScaleXProperty); set => SetValue(ScaleXProperty, value); }
    public double ScaleY { get => (double)GetValue(ScaleYProperty); set => SetValue(ScaleYProperty, value); }
    public double Rotation { get => (double)GetValue(RotationProperty); set => SetValue(RotationProperty, value); }
    public double TranslationX { get => (double)GetValue(TranslationXProperty); set => SetValue(TranslationXProperty, value); }
    public double TranslationY { get => (double)GetValue(TranslationYProperty); set => SetValue(TranslationYProperty, value); }
    public double AnchorX { get => (double)GetValue(AnchorXProperty); set => SetValue(AnchorXProperty, value); }
    public double AnchorY { get => (double)GetValue(AnchorYProperty); set => SetValue(AnchorYProperty, value); }
    public int ZIndex { get => (int)GetValue(ZIndexProperty); set => SetValue(ZIndexProperty, value); }
    public Shadow Shadow { get => (Shadow)GetValue(ShadowProperty); set => SetValue(ShadowProperty, value); }
    public bool IsFocused => (bool)GetValue(IsFocusedProperty);
    public double X => (double)GetValue(XProperty);
    public double Y => (double)GetValue(YProperty);
    public double Width => (double)GetValue(WidthProperty);
    public double Height => (double)GetValue(HeightProperty);
    public Rect Bounds => new(X, Y, Width, Height);
    public Size DesiredSize { get; private set; }
    public bool IsLoaded { get; private set; }
    public Window? Window { get { for (Element? e = this; e != null; e = e.Parent) if (e is Window w) return w; return null; } }
    public new IViewHandler? Handler { get => (IViewHandler?)base.Handler; set => base.Handler = value; }

    public ResourceDictionary Resources
    {
        get => _resources ??= new ResourceDictionary { Owner = this };
        set { _resources = value; if (value != null) value.Owner = this; ResourcesChangedInSubtree(); }
    }

    IList<TriggerBase>? _triggers;
    public IList<TriggerBase> Triggers => _triggers ??= TriggerBase.CreateCollection(this);
    /// <summary>
    /// This is a plain list, so adding a behavior does not attach it to the element, unlike MAUI,
    /// whose Behaviors collection attaches each behavior when it is added and detaches it when it
    /// is removed.
    /// </summary>
    public IList<Behavior> Behaviors { get; } = new List<Behavior>();

    public event EventHandler? SizeChanged;
    public event EventHandler? Loaded;
    public event EventHandler? Unloaded;
    public event EventHandler? MeasureInvalidated;
    public event EventHandler<FocusEventArgs>? Focused;
    public event EventHandler<FocusEventArgs>? Unfocused;
    public event EventHandler? ChildrenReordered;

    /// <summary>
    /// Focus here only changes IsFocused and the window's FocusedElement and raises the events,
    /// with no platform view involved, unlike MAUI, where the request goes through the handler to
    /// the native control.
    /// </summary>
    public bool Focus()
    {
        if (!IsEnabled || !IsVisible) return false;
        if (IsFocused) return true;
        if (Window is { } w) { var prev = w.FocusedElement; w.FocusedElement = this; prev?.Unfocus(); }
        SetValue(IsFocusedProperty, true);
        Focused?.Invoke(this, new FocusEventArgs(this, true));
        return true;
    }

    public void Unfocus()
    {
        if (!IsFocused) return;
        SetValue(IsFocusedProperty, false);
        if (Window is { } w && w.FocusedElement == this) w.FocusedElement = null;
        Unfocused?.Invoke(this, new FocusEventArgs(this, false));
    }

    public void InvalidateMeasure() { InvalidateMeasureNonVirtual(); }
    protected virtual void InvalidateMeasureOverride() { }
    void InvalidateMeasureNonVirtual() { InvalidateMeasureOverride(); MeasureInvalidated?.Invoke(this, EventArgs.Empty); }

    /// <summary>
    /// Both methods are empty in this stub, so nothing is batched, unlike MAUI, where BatchBegin
    /// and BatchCommit keep a nesting count that is read through the Batched property.
    /// </summary>
    public void BatchBegin() { }
    public void BatchCommit() { }

    internal override void OnLoadedCore() { if (IsLoaded) return; IsLoaded = true; Loaded?.Invoke(this, EventArgs.Empty); }
    internal override void OnUnloadedCore() { if (!IsLoaded) return; IsLoaded = false; Unloaded?.Invoke(this, EventArgs.Empty); }

    // ---- measuring: requests only, no text measuring ----
    internal Thickness MarginOf => this is View v ? v.Margin : default;

    public Size Measure(double widthConstraint, double heightConstraint)
    {
        var m = MarginOf;
        var s = MeasureSelf(Math.Max(0, widthConstraint - m.HorizontalThickness), Math.Max(0, heightConstraint - m.VerticalThickness));
        DesiredSize = new Size(s.Width + m.HorizontalThickness, s.Height + m.VerticalThickness);
        return DesiredSize;
    }

    // Within one layout pass a measure with the same constraints is answered from a cache (nested layouts measure often).
    Dictionary<(double, double), Size>? _measureCache; int _measurePass;
    internal Size MeasureSelf(double w, double h)
    {
        if (LayoutPass.PassId == 0) return MeasureOverride(w, h);
        if (_measurePass != LayoutPass.PassId) { _measurePass = LayoutPass.PassId; _measureCache?.Clear(); }
        _measureCache ??= new();
        if (_measureCache.TryGetValue((w, h), out var r)) return r;
        return _measureCache[(w, h)] = MeasureOverride(w, h);
    }

    protected virtual Size MeasureOverride(double widthConstraint, double heightConstraint)
    {
        var content = MeasureContent(WidthRequest >= 0 ? WidthRequest : widthConstraint, HeightRequest >= 0 ? HeightRequest : heightConstraint);
        return new Size(Clamp(WidthRequest >= 0 ? WidthRequest : content.Width, MinimumWidthRequest, MaximumWidthRequest),
                        Clamp(HeightRequest >= 0 ? HeightRequest : content.Height, MinimumHeightRequest, MaximumHeightRequest));
    }

    // Not MAUI: the size the element's content asks for (layouts sum their children; plain views ask nothing).
    protected internal virtual Size MeasureContent(double widthConstraint, double heightConstraint) => Size.Zero;

    internal static double Clamp(double v, double min, double max) => Math.Max(min < 0 ? 0 : min, Math.Min(v, max));

    // ---- arranging ----
    internal virtual void ArrangeInternal(Rect bounds)
    {
        var oldW = Width; var oldH = Height;
        SetValue(XProperty, bounds.X); SetValue(YProperty, bounds.Y);
        SetValue(WidthProperty, bounds.Width); SetValue(HeightProperty, bounds.Height);
        if (oldW != bounds.Width || oldH != bounds.Height)
        {
            OnSizeAllocated(bounds.Width, bounds.Height);
            SizeChanged?.Invoke(this, EventArgs.Empty);
        }
        var pad = PaddingOf;
        ArrangeChildren(new Rect(pad.Left, pad.Top, Math.Max(0, bounds.Width - pad.HorizontalThickness), Math.Max(0, bounds.Height - pad.VerticalThickness)));
    }

    internal virtual Thickness PaddingOf => default;
    protected internal virtual void ArrangeChildren(Rect content) { }
    protected virtual void OnSizeAllocated(double width, double height) { }
    /// <summary>
    /// ArrangeInternal never calls this method, so overriding it has no effect in this stub, unlike
    /// MAUI, where the arrange pass calls ArrangeOverride to place the view.
    /// </summary>
    protected virtual Size ArrangeOverride(Rect bounds) => bounds.Size;

    // Places the element in a slot of its parent: margin, size requests, Horizontal/VerticalOptions.
    internal void Place(Rect slot)
    {
        var m = MarginOf;
        var ax = slot.X + m.Left; var ay = slot.Y + m.Top;
        var aw = Math.Max(0, slot.Width - m.HorizontalThickness); var ah = Math.Max(0, slot.Height - m.VerticalThickness);
        var desired = MeasureSelf(aw, ah);
        var (h, v) = this is View view ? (view.HorizontalOptions.Alignment, view.VerticalOptions.Alignment) : (LayoutAlignment.Fill, LayoutAlignment.Fill);
        double w = h == LayoutAlignment.Fill && WidthRequest < 0 ? Clamp(aw, MinimumWidthRequest, MaximumWidthRequest) : Math.Min(desired.Width, Math.Max(aw, MinimumWidthRequest));
        double hh = v == LayoutAlignment.Fill && HeightRequest < 0 ? Clamp(ah, MinimumHeightRequest, MaximumHeightRequest) : Math.Min(desired.Height, Math.Max(ah, MinimumHeightRequest));
        double x = h switch { LayoutAlignment.Start => ax, LayoutAlignment.End => ax + aw - w, _ => ax + (aw - w) / 2 };
        double y = v switch { LayoutAlignment.Start => ay, LayoutAlignment.End => ay + ah - hh, _ => ay + (ah - hh) / 2 };
        ArrangeInternal(new Rect(x, y, w, hh));
    }

    public void Layout(Rect bounds) => ArrangeInternal(bounds);
}

public partial class View : VisualElement, IView
{
    public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View), default(Thickness));
    public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
    public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
    public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
    public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
    public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }

    ObservableCollection<IGestureRecognizer>? _gestures;
    public IList<IGestureRecognizer> GestureRecognizers
    {
        get
        {
            if (_gestures != null) return _gestures;
            _gestures = new ObservableCollection<IGestureRecognizer>();
            _gestures.CollectionChanged += (_, e) =>
            {
                if (e.OldItems != null) foreach (var o in e.OldItems) if (o is Element el) ClearParent(el, this);
                if (e.NewItems != null) foreach (var o in e.NewItems) if (o is Element el) SetParent(el, this);
            };
            return _gestures;
        }
    }

    // Gesture recognizers are children too (they inherit the BindingContext).
    public override IEnumerable<Element> ChildElements() => _gestures == null ? Array.Empty<Element>() : _gestures.OfType<Element>();
}

public partial class FocusEventArgs : EventArgs
{
    public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
    public VisualElement VisualElement { get; }
    public bool IsFocused { get; }
}

public abstract partial class Behavior : BindableObject { }
