// Stand-in: resources, styles, triggers, templates, app theme values — headless replacement for MAUI, not MAUI itself.
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Maui.ApplicationModel;

namespace Microsoft.Maui.Controls.Internals
{
    // What {DynamicResource key} gives as a Setter value.
    public partial class DynamicResource
    {
        public DynamicResource(string key) => Key = key;
        public string Key { get; }
    }
}

namespace Microsoft.Maui.Controls
{
    using Microsoft.Maui.Controls.Internals;

    public partial class ResourceDictionary : IDictionary<string, object>
    {
        readonly Dictionary<string, object> _inner = new();
        readonly ObservableCollection<ResourceDictionary> _merged = new();
        internal Element? Owner;
        internal ResourceDictionary? ParentDictionary;

        public ResourceDictionary()
        {
            _merged.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null) foreach (ResourceDictionary d in e.NewItems) d.ParentDictionary = this;
                Changed();
            };
        }

        public ICollection<ResourceDictionary> MergedDictionaries => _merged;
        /// <summary>
        /// In this stub, setting Source only stores the Uri and loads nothing into the dictionary,
        /// unlike MAUI, where Source brings in the resources of the referenced XAML.
        /// </summary>
        public Uri? Source { get; set; }
        public object this[string key]
        {
            get => TryGetValue(key, out var v) ? v! : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");
            set { _inner[key] = value; Changed(); }
        }
        public ICollection<string> Keys => _inner.Keys;
        public ICollection<object> Values => _inner.Values;
        public int Count => _inner.Count;
        public bool IsReadOnly => false;
        public void Add(string key, object value) { _inner.Add(key, value); Changed(); }
        /// <summary>
        /// This stub always keys the style by its target type's full name and overwrites an
        /// existing entry. MAUI files a style that has a Class under a class key, and throws when
        /// the key is already present.
        /// </summary>
        public void Add(Style style) { _inner[style.TargetType.FullName!] = style; Changed(); }
        public void Add(ResourceDictionary mergedResourceDictionary) => _merged.Add(mergedResourceDictionary);
        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
        public bool Remove(string key) { var r = _inner.Remove(key); if (r) Changed(); return r; }
        public bool Remove(KeyValuePair<string, object> item) => Remove(item.Key);
        public void Clear() { _inner.Clear(); Changed(); }
        public bool ContainsKey(string key) => _inner.ContainsKey(key);
        public bool Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)_inner).Contains(item);
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)_inner).CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool TryGetValue(string key, out object value)
        {
            if (_inner.TryGetValue(key, out value!)) return true;
            for (int i = _merged.Count - 1; i >= 0; i--) if (_merged[i].TryGetValue(key, out value)) return true;
            value = null!; return false;
        }

        void Changed()
        {
            var d = this; while (d.ParentDictionary != null) d = d.ParentDictionary;
            d.Owner?.ResourcesChangedInSubtree();
        }
    }

    [ContentProperty(nameof(Setters))]
    public sealed partial class Style
    {
        readonly ConditionalWeakTable<BindableObject, List<BindableProperty>> _applied = new();
        public Style(Type targetType) => TargetType = targetType;
        public Type TargetType { get; }
        public Style? BasedOn { get; set; }
        public string? BaseResourceKey { get; set; }
        public bool ApplyToDerivedTypes { get; set; }
        public bool CanCascade { get; set; }
        public string? Class { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        public IList<TriggerBase> Triggers { get; } = new List<TriggerBase>();
        public IList<Behavior> Behaviors { get; } = new List<Behavior>();

        IEnumerable<Style> Chain(BindableObject target)
        {
            var list = new List<Style>();
            for (var s = this; s != null; s = s.BasedOn ?? (s.BaseResourceKey != null && target is Element e && e.TryGetResource(s.BaseResourceKey, out var b) ? b as Style : null))
            { if (list.Contains(s)) break; list.Insert(0, s); }
            return list;
        }

        /// <summary>
        /// Only setters and triggers of the chain are applied in this stub; the chain's Behaviors
        /// are never attached, unlike MAUI's Style, which attaches them to the target.
        /// </summary>
        internal void Apply(BindableObject target)
        {
            var props = new List<BindableProperty>();
            var chain = Chain(target).ToList();
            foreach (var s in chain)
                foreach (var setter in s.Setters)
                {
                    if (setter.Property == null) continue;
                    var t = setter.TargetName != null && target is Element el ? el.FindByName(setter.TargetName) as BindableObject : target;
                    if (t == null) continue;
                    setter.ApplyStyle(t);
                    if (t == target) props.Add(setter.Property);
                }
            _applied.AddOrUpdate(target, props);
            foreach (var s in chain) foreach (var tr in s.Triggers) tr.Attach(target);
        }

        internal void Unapply(BindableObject target)
        {
            foreach (var s in Chain(target)) foreach (var tr in s.Triggers) tr.Detach(target);
            if (_applied.TryGetValue(target, out var props)) foreach (var p in props) target.ClearStyleValue(p);
            _applied.Remove(target);
        }
    }

    [ContentProperty(nameof(Value))]
    public sealed partial class Setter
    {
        public BindableProperty Property { get; set; } = null!;
        public object? Value { get; set; }
        public string? TargetName { get; set; }

        internal void ApplyStyle(BindableObject target)
        {
            switch (Value)
            {
                case DynamicResource d: target.AttachSource(Property, new DynamicResourceSource(d.Key), true); break;
                case BindingBase b: target.AttachSource(Property, b.CreateSource(), true); break;
                default: target.SetLayerValue(Property, Value, true, false); break;
            }
        }

        internal object? Resolve(BindableObject target) => Value switch
        {
            DynamicResource d => target is Element e && e.TryGetResource(d.Key, out var v) ? v : null,
            AppThemeBinding a => a.Current,
            _ => Value,
        };
    }

    // ---- triggers ----
    public abstract partial class TriggerBase : BindableObject
    {
        readonly List<BindableObject> _targets = new();
        readonly Dictionary<BindableObject, bool> _active = new();
        protected TriggerBase(Type targetType) => TargetType = targetType;
        public Type TargetType { get; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        public IList<TriggerAction> EnterActions { get; } = new List<TriggerAction>();
        public IList<TriggerAction> ExitActions { get; } = new List<TriggerAction>();
        public bool IsSealed { get; private set; }

        internal void Attach(BindableObject target)
        {
            IsSealed = true;
            if (_targets.Contains(target)) return;
            _targets.Add(target);
            _active[target] = false;
            OnAttached(target);
            Evaluate(target);
        }

        internal void Detach(BindableObject target)
        {
            if (!_targets.Remove(target)) return;
            OnDetached(target);
            if (_active.TryGetValue(target, out var a) && a) foreach (var s in Setters) Targeted(target, s)?.ClearTriggerValue(s.Property, s);
            _active.Remove(target);
        }

        internal abstract void OnAttached(BindableObject target);
        internal abstract void OnDetached(BindableObject target);
        internal abstract bool IsTrue(BindableObject target);

        static BindableObject? Targeted(BindableObject target, Setter s) => s.TargetName != null && target is Element e ? e.FindByName(s.TargetName) as BindableObject : target;

        internal void Evaluate(BindableObject target)
        {
            if (!_targets.Contains(target)) return;
            var now = IsTrue(target);
            if (_active[target] == now) return;
            _active[target] = now;
            foreach (var s in Setters)
            {
                var t = Targeted(target, s);
                if (t == null || s.Property == null) continue;
                if (now) t.SetTriggerValue(s.Property, s, s.Resolve(target)); else t.ClearTriggerValue(s.Property, s);
            }
            foreach (var a in now ? EnterActions : ExitActions) a.Invoke(target);
        }

        internal static bool ValueMatches(object? actual, object? expected)
        {
            if (Equals(actual, expected)) return true;
            if (actual == null || expected == null) return false;
            if (expected is string es)
            {
                var conv = BindingValueConverter.Convert(es, actual.GetType());
                if (Equals(conv, actual)) return true;
                return string.Equals(Convert.ToString(actual, CultureInfo.InvariantCulture), es, StringComparison.OrdinalIgnoreCase);
            }
            return Equals(BindingValueConverter.Convert(expected, actual.GetType()), actual);
        }

        internal static IList<TriggerBase> CreateCollection(BindableObject owner)
        {
            var c = new ObservableCollection<TriggerBase>();
            c.CollectionChanged += (_, e) =>
            {
                if (e.OldItems != null) foreach (TriggerBase t in e.OldItems) t.Detach(owner);
                if (e.NewItems != null) foreach (TriggerBase t in e.NewItems) t.Attach(owner);
            };
            return c;
        }

        // Watches a binding on the target through a private attached property.
        internal static BindableProperty Probe(Action<BindableObject> changed) =>
            BindableProperty.CreateAttached("TriggerProbe", typeof(object), typeof(TriggerBase), BindableProperty.UnsetValue, propertyChanged: (b, o, n) => changed(b));
    }

    public abstract partial class TriggerAction
    {
        protected TriggerAction(Type associatedType) => AssociatedType = associatedType;
        protected Type AssociatedType { get; }
        protected abstract void Invoke(object sender);
        internal void Invoke(BindableObject target) => Invoke((object)target);
    }

    public abstract partial class TriggerAction<T> : TriggerAction where T : BindableObject
    {
        protected TriggerAction() : base(typeof(T)) { }
        protected override void Invoke(object sender) => Invoke((T)sender);
        protected abstract void Invoke(T sender);
    }

    [ContentProperty(nameof(Setters))]
    public sealed partial class Trigger : TriggerBase
    {
        readonly Dictionary<BindableObject, System.ComponentModel.PropertyChangedEventHandler> _handlers = new();
        public Trigger(Type targetType) : base(targetType) { }
        public BindableProperty Property { get; set; } = null!;
        public object? Value { get; set; }
        internal override void OnAttached(BindableObject target)
        {
            System.ComponentModel.PropertyChangedEventHandler h = (_, e) => { if (e.PropertyName == Property?.PropertyName) Evaluate(target); };
            _handlers[target] = h; target.PropertyChanged += h;
        }
        internal override void OnDetached(BindableObject target) { if (_handlers.Remove(target, out var h)) target.PropertyChanged -= h; }
        internal override bool IsTrue(BindableObject target) => Property != null && ValueMatches(target.GetValue(Property), Value);
    }

    [ContentProperty(nameof(Setters))]
    public sealed partial class DataTrigger : TriggerBase
    {
        BindableProperty? _probe;
        public DataTrigger(Type targetType) : base(targetType) { }
        public BindingBase Binding { get; set; } = null!;
        public object? Value { get; set; }
        internal override void OnAttached(BindableObject target) { _probe ??= Probe(Evaluate); target.SetBinding(_probe, Binding); }
        internal override void OnDetached(BindableObject target) { if (_probe != null) { target.RemoveBinding(_probe); target.ClearValue(_probe); } }
        internal override bool IsTrue(BindableObject target) => _probe != null && ValueMatches(target.GetValue(_probe), Value);
    }

    public abstract partial class Condition
    {
        internal abstract void Attach(BindableObject target, Action<BindableObject> changed);
        internal abstract void Detach(BindableObject target);
        internal abstract bool IsTrue(BindableObject target);
    }

    public sealed partial class BindingCondition : Condition
    {
        BindableProperty? _probe;
        public BindingBase Binding { get; set; } = null!;
        public object? Value { get; set; }
        internal override void Attach(BindableObject target, Action<BindableObject> changed) { _probe ??= TriggerBase.Probe(changed); target.SetBinding(_probe, Binding); }
        internal override void Detach(BindableObject target) { if (_probe != null) { target.RemoveBinding(_probe); target.ClearValue(_probe); } }
        internal override bool IsTrue(BindableObject target) => _probe != null && TriggerBase.ValueMatches(target.GetValue(_probe), Value);
    }

    public sealed partial class PropertyCondition : Condition
    {
        readonly Dictionary<BindableObject, System.ComponentModel.PropertyChangedEventHandler> _handlers = new();
        public BindableProperty Property { get; set; } = null!;
        public object? Value { get; set; }
        internal override void Attach(BindableObject target, Action<BindableObject> changed)
        {
            System.ComponentModel.PropertyChangedEventHandler h = (_, e) => { if (e.PropertyName == Property?.PropertyName) changed(target); };
            _handlers[target] = h; target.PropertyChanged += h;
        }
        internal override void Detach(BindableObject target) { if (_handlers.Remove(target, out var h)) target.PropertyChanged -= h; }
        internal override bool IsTrue(BindableObject target) => Property != null && TriggerBase.ValueMatches(target.GetValue(Property), Value);
    }

    [ContentProperty(nameof(Setters))]
    public sealed partial class MultiTrigger : TriggerBase
    {
        public MultiTrigger(Type targetType) : base(targetType) { }
        public IList<Condition> Conditions { get; } = new List<Condition>();
        internal override void OnAttached(BindableObject target) { foreach (var c in Conditions) c.Attach(target, Evaluate); }
        internal override void OnDetached(BindableObject target) { foreach (var c in Conditions) c.Detach(target); }
        internal override bool IsTrue(BindableObject target) => Conditions.All(c => c.IsTrue(target));
    }

    // ---- templates ----
    public partial class ElementTemplate
    {
        readonly Func<object>? _factory;
        internal Type? _type;
        protected ElementTemplate() { }
        protected ElementTemplate(Type type) { _type = type; _factory = () => Activator.CreateInstance(type)!; }
        protected ElementTemplate(Func<object> loadTemplate) => _factory = loadTemplate;
        public object CreateContent() => (_factory ?? LoadTemplate ?? throw new InvalidOperationException("The template has no content"))();
        // Set by the XAML loader for templates written in XAML.
        public Func<object>? LoadTemplate { get; set; }
    }

    public partial class DataTemplate : ElementTemplate
    {
        public DataTemplate() { }
        public DataTemplate(Type type) : base(type) { }
        public DataTemplate(Func<object> loadTemplate) : base(loadTemplate) { }
        public IDictionary<BindableProperty, object> Values { get; } = new Dictionary<BindableProperty, object>();
        /// <summary>
        /// In this stub, values stored here are never applied to what CreateContent builds, whereas
        /// MAUI's DataTemplate sets them on each element it creates.
        /// </summary>
        public void SetValue(BindableProperty property, object value) => Values[property] = value;
    }

    public abstract partial class DataTemplateSelector : DataTemplate
    {
        public DataTemplate SelectTemplate(object item, BindableObject container)
        {
            var t = OnSelectTemplate(item, container);
            return t is DataTemplateSelector ? throw new NotSupportedException("DataTemplateSelector.OnSelectTemplate must not return another DataTemplateSelector") : t;
        }
        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    }

    public partial class ControlTemplate : ElementTemplate
    {
        public ControlTemplate() { }
        public ControlTemplate(Type type) : base(type) { }
        public ControlTemplate(Func<object> createTemplate) : base(createTemplate) { }
    }

    // ---- app theme values ----
    public sealed partial class AppThemeBinding : BindingBase
    {
        public object? Light { get; set; }
        public object? Dark { get; set; }
        public object? Default { get; set; }
        internal object? Current => (Application.Current?.RequestedTheme ?? AppTheme.Light) == AppTheme.Dark ? Dark ?? Default : Light ?? Default;
        internal override ValueSource CreateSource() => new AppThemeSource(this);
    }

    internal sealed class AppThemeSource : ValueSource
    {
        static readonly List<WeakReference<AppThemeSource>> All = new();
        readonly AppThemeBinding _binding;
        public AppThemeSource(AppThemeBinding b) => _binding = b;
        public override void Attach() { lock (All) All.Add(new WeakReference<AppThemeSource>(this)); Push(_binding.Current); }
        public override void Detach() { lock (All) All.RemoveAll(w => !w.TryGetTarget(out var s) || s == this); }
        internal static void ThemeChanged()
        {
            List<AppThemeSource> live;
            lock (All) { All.RemoveAll(w => !w.TryGetTarget(out _)); live = All.Select(w => w.TryGetTarget(out var s) ? s : null).OfType<AppThemeSource>().ToList(); }
            foreach (var s in live) s.Push(s._binding.Current);
        }
    }

    public static partial class BindableObjectExtensions
    {
        public static void SetAppThemeColor(this BindableObject self, BindableProperty targetProperty, Color? light, Color? dark)
            => self.SetBinding(targetProperty, new AppThemeBinding { Light = light, Dark = dark });
        public static void SetAppTheme<T>(this BindableObject self, BindableProperty targetProperty, T light, T dark)
            => self.SetBinding(targetProperty, new AppThemeBinding { Light = light, Dark = dark });
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null, string? stringFormat = null)
            => self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
    }
}
