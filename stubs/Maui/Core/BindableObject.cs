// Stand-in: bindable object model (BindableObject, BindableProperty, Command) — headless replacement for MAUI, not MAUI itself.
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Headless;

namespace Microsoft.Maui.Controls;

public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

public partial class BindableProperty
{
    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
    public delegate object CoerceValueDelegate(BindableObject bindable, object value);
    public delegate object CreateDefaultValueDelegate(BindableObject bindable);
    public delegate bool ValidateValueDelegate(BindableObject bindable, object value);

    public static readonly object UnsetValue = new();
    public string PropertyName { get; }
    public Type ReturnType { get; }
    public Type DeclaringType { get; }
    public object? DefaultValue { get; }
    public BindingMode DefaultBindingMode { get; }
    public bool IsReadOnly { get; internal set; }
    internal bool IsAttached;
    internal BindingPropertyChangedDelegate? Changed;
    internal BindingPropertyChangingDelegate? Changing;
    internal CoerceValueDelegate? Coerce;
    internal ValidateValueDelegate? Validate;
    internal CreateDefaultValueDelegate? DefaultCreator;

    BindableProperty(string name, Type returnType, Type declaringType, object? defaultValue, BindingMode mode)
    {
        PropertyName = name; ReturnType = returnType; DeclaringType = declaringType; DefaultBindingMode = mode == BindingMode.Default ? BindingMode.OneWay : mode;
        if (defaultValue == null && returnType.IsValueType && Nullable.GetUnderlyingType(returnType) == null) defaultValue = Activator.CreateInstance(returnType);
        DefaultValue = defaultValue == null || returnType.IsInstanceOfType(defaultValue) ? defaultValue : BindingValueConverter.Convert(defaultValue, returnType);
    }

    public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object? defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay,
        ValidateValueDelegate? validateValue = null, BindingPropertyChangedDelegate? propertyChanged = null, BindingPropertyChangingDelegate? propertyChanging = null,
        CoerceValueDelegate? coerceValue = null, CreateDefaultValueDelegate? defaultValueCreator = null)
        => new(propertyName, returnType, declaringType, defaultValue, defaultBindingMode) { Validate = validateValue, Changed = propertyChanged, Changing = propertyChanging, Coerce = coerceValue, DefaultCreator = defaultValueCreator };

    public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object? defaultValue, BindingMode defaultBindingMode = BindingMode.OneWay,
        ValidateValueDelegate? validateValue = null, BindingPropertyChangedDelegate? propertyChanged = null, BindingPropertyChangingDelegate? propertyChanging = null,
        CoerceValueDelegate? coerceValue = null, CreateDefaultValueDelegate? defaultValueCreator = null)
    {
        var p = Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator);
        p.IsAttached = true;
        return p;
    }

    public static BindablePropertyKey CreateReadOnly(string propertyName, Type returnType, Type declaringType, object? defaultValue, BindingMode defaultBindingMode = BindingMode.OneWayToSource,
        ValidateValueDelegate? validateValue = null, BindingPropertyChangedDelegate? propertyChanged = null, BindingPropertyChangingDelegate? propertyChanging = null,
        CoerceValueDelegate? coerceValue = null, CreateDefaultValueDelegate? defaultValueCreator = null)
    {
        var p = Create(propertyName, returnType, declaringType, defaultValue, defaultBindingMode, validateValue, propertyChanged, propertyChanging, coerceValue, defaultValueCreator);
        p.IsReadOnly = true;
        return new BindablePropertyKey(p);
    }

    // Converts a value to the property's type (bindings, setters, XAML strings).
    internal object? ConvertTo(object? value) => BindingValueConverter.Convert(value, ReturnType);
    public override string ToString() => DeclaringType.Name + "." + PropertyName;
}

public sealed partial class BindablePropertyKey
{
    internal BindablePropertyKey(BindableProperty property) => BindableProperty = property;
    public BindableProperty BindableProperty { get; }
}

public partial interface IValueConverter
{
    object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);
    object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture);
}

// Value precedence: trigger setters > local (incl. bindings, dynamic resources, theme) > style setters > default.
internal sealed class PropertySlot
{
    public object? Local, StyleValue; public bool HasLocal, HasStyle;
    public List<(object Owner, object? Value)>? Triggers;
    public ValueSource? LocalSource, StyleSource;
}

// A value producer attached to a property layer: binding, dynamic resource or app theme value.
internal abstract class ValueSource
{
    public BindableObject Target = null!; public BindableProperty Property = null!; public bool StyleLayer;
    public abstract void Attach();
    public abstract void Detach();
    public virtual void OnContextChanged() { }
    public virtual void OnTreeChanged() { }
    public virtual void OnTargetChanged(object? value) { }
    public virtual bool KeepOnLocalSet => false;
    protected void Push(object? value) => Target.SetLayerValue(Property, value, StyleLayer, fromSource: true);
}

public partial class BindableObject : INotifyPropertyChanged
{
    public static readonly BindableProperty BindingContextProperty = BindableProperty.Create(nameof(BindingContext), typeof(object), typeof(BindableObject), null,
        propertyChanged: (b, o, n) => b.OnBindingContextChangedCore());

    readonly Dictionary<BindableProperty, PropertySlot> _slots = new();
    internal object? _inheritedContext;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event PropertyChangingEventHandler? PropertyChanging;
    public event EventHandler? BindingContextChanged;

    public IDispatcher Dispatcher => Microsoft.Maui.Dispatching.Dispatcher.GetForCurrentThread() ?? UiLoop.Dispatcher;

    public object? BindingContext
    {
        get => GetValue(BindingContextProperty);
        set => SetValue(BindingContextProperty, value);
    }

    PropertySlot Slot(BindableProperty p) => _slots.TryGetValue(p, out var s) ? s : _slots[p] = new PropertySlot();

    static bool Effective(BindableObject o, BindableProperty p, PropertySlot? s, out object? v)
    {
        if (s != null)
        {
            if (s.Triggers is { Count: > 0 }) { v = s.Triggers[^1].Value; return true; }
            if (s.HasLocal) { v = s.Local; return true; }
            if (s.HasStyle) { v = s.StyleValue; return true; }
        }
        if (p == BindingContextProperty) { v = o._inheritedContext; return true; }
        v = null; return false;
    }

    public object? GetValue(BindableProperty property)
    {
        _slots.TryGetValue(property, out var s);
        if (Effective(this, property, s, out var v)) return v;
        if (property.DefaultCreator != null)
        {
            s ??= Slot(property);
            // In this stub a value made by the default creator is stored as a local value, so
            // IsSet returns true after the first GetValue and ClearValue throws the created value
            // away. In MAUI a created default is not counted as set, so IsSet stays false.
            s.Local = property.DefaultCreator(this); s.HasLocal = true;
            return s.Local;
        }
        return property.DefaultValue;
    }

    public void SetValue(BindableProperty property, object? value)
    {
        if (property.IsReadOnly) throw new InvalidOperationException($"{property} is read-only");
        SetLocal(property, value);
    }

    public void SetValue(BindablePropertyKey propertyKey, object? value) => SetLocal(propertyKey.BindableProperty, value);

    void SetLocal(BindableProperty property, object? value)
    {
        var s = Slot(property);
        if (s.LocalSource is { KeepOnLocalSet: false }) { s.LocalSource.Detach(); s.LocalSource = null; }
        SetLayerValue(property, value, false, false);
    }

    public bool IsSet(BindableProperty targetProperty) => _slots.TryGetValue(targetProperty, out var s) && (s.HasLocal || s.HasStyle || s.Triggers is { Count: > 0 });

    /// <summary>
    /// This stub clears a read-only property through its plain BindableProperty without any check.
    /// MAUI throws in that case and only lets a read-only property be cleared through its
    /// BindablePropertyKey.
    /// </summary>
    public void ClearValue(BindableProperty property)
    {
        if (!_slots.TryGetValue(property, out var s)) return;
        s.LocalSource?.Detach(); s.LocalSource = null;
        ChangeLayer(property, s, () => { s.HasLocal = false; s.Local = null; });
    }

    public void ClearValue(BindablePropertyKey propertyKey) => ClearValue(propertyKey.BindableProperty);

    internal void SetLayerValue(BindableProperty property, object? value, bool styleLayer, bool fromSource)
    {
        value = property.ConvertTo(value);
        if (property.Validate != null && !property.Validate(this, value!)) throw new ArgumentException($"Value is an invalid value for {property.PropertyName}", nameof(value));
        if (property.Coerce != null) value = property.Coerce(this, value!);
        var s = Slot(property);
        ChangeLayer(property, s, () =>
        {
            if (styleLayer) { s.StyleValue = value; s.HasStyle = true; }
            else { s.Local = value; s.HasLocal = true; }
        }, fromSource);
    }

    // Trigger layer: owner = the setter that applies the value.
    internal void SetTriggerValue(BindableProperty property, object owner, object? value)
    {
        value = property.ConvertTo(value);
        var s = Slot(property);
        ChangeLayer(property, s, () => { (s.Triggers ??= new()).RemoveAll(t => t.Owner == owner); s.Triggers.Add((owner, value)); });
    }

    internal void ClearTriggerValue(BindableProperty property, object owner)
    {
        if (_slots.TryGetValue(property, out var s) && s.Triggers != null && s.Triggers.Exists(t => t.Owner == owner))
            ChangeLayer(property, s, () => s.Triggers.RemoveAll(t => t.Owner == owner));
    }

    internal void ClearStyleValue(BindableProperty property)
    {
        if (!_slots.TryGetValue(property, out var s)) return;
        s.StyleSource?.Detach(); s.StyleSource = null;
        if (s.HasStyle) ChangeLayer(property, s, () => { s.HasStyle = false; s.StyleValue = null; });
    }

    void ChangeLayer(BindableProperty property, PropertySlot s, Action change, bool fromSource = false)
    {
        var old = GetValue(property);
        change();
        var now = GetValue(property);
        if (Equals(old, now)) return;
        property.Changing?.Invoke(this, old!, now!);
        OnPropertyChanging(property.PropertyName);
        OnPropertyChanged(property.PropertyName);
        property.Changed?.Invoke(this, old!, now!);
        if (!fromSource) s.LocalSource?.OnTargetChanged(now);
    }

    internal void AttachSource(BindableProperty property, ValueSource src, bool styleLayer)
    {
        var s = Slot(property);
        src.Target = this; src.Property = property; src.StyleLayer = styleLayer;
        if (styleLayer) { s.StyleSource?.Detach(); s.StyleSource = src; }
        else { s.LocalSource?.Detach(); s.LocalSource = src; }
        src.Attach();
    }

    internal IEnumerable<ValueSource> Sources() { foreach (var s in _slots.Values.ToList()) { if (s.LocalSource != null) yield return s.LocalSource; if (s.StyleSource != null) yield return s.StyleSource; } }

    public void SetBinding(BindableProperty targetProperty, BindingBase binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        AttachSource(targetProperty, binding.CreateSource(), false);
    }

    public void SetDynamicResource(BindableProperty property, string key) => AttachSource(property, new DynamicResourceSource(key), false);
    public void RemoveDynamicResource(BindableProperty property) { if (_slots.TryGetValue(property, out var s) && s.LocalSource is DynamicResourceSource) ClearValue(property); }

    public void RemoveBinding(BindableProperty property)
    {
        if (_slots.TryGetValue(property, out var s) && s.LocalSource is BindingExpression) { s.LocalSource.Detach(); s.LocalSource = null; }
    }

    public BindingBase? GetBinding(BindableProperty property) => _slots.TryGetValue(property, out var s) ? (s.LocalSource as BindingExpression)?.Binding : null;

    public void UnapplyBindings() { foreach (var s in _slots.Values) { if (s.LocalSource is BindingExpression b) { b.Detach(); s.LocalSource = null; } } }

    public static void SetInheritedBindingContext(BindableObject bindable, object? value)
    {
        if (Equals(bindable._inheritedContext, value)) { return; }
        var local = bindable._slots.TryGetValue(BindingContextProperty, out var s) && (s.HasLocal || s.HasStyle);
        var old = bindable._inheritedContext;
        bindable._inheritedContext = value;
        if (local) return;
        bindable.OnPropertyChanging(nameof(BindingContext));
        bindable.OnPropertyChanged(nameof(BindingContext));
        bindable.OnBindingContextChangedCore();
    }

    void OnBindingContextChangedCore()
    {
        foreach (var src in Sources()) src.OnContextChanged();
        OnBindingContextChanged();
    }

    protected virtual void OnBindingContextChanged()
    {
        BindingContextChanged?.Invoke(this, EventArgs.Empty);
        if (this is Element e) e.PropagateBindingContext();
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    protected virtual void OnPropertyChanging([CallerMemberName] string? propertyName = null) => PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
    protected void ApplyBindings() { foreach (var src in Sources()) src.OnContextChanged(); }
}

internal static class BindingValueConverter
{
    public static object? Convert(object? value, Type type)
    {
        if (value == null || value == BindableProperty.UnsetValue) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(value) || type == typeof(object)) return value;
        var t = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (t == typeof(string)) return System.Convert.ToString(value, CultureInfo.CurrentCulture);
            if (t.IsEnum) return value is string es ? Enum.Parse(t, es, true) : Enum.ToObject(t, value);
            if (Implicit(value, t, out var r)) return r;
            if (value is string str)
            {
                var tc = TypeDescriptor.GetConverter(t);
                if (tc.CanConvertFrom(typeof(string))) return tc.ConvertFromInvariantString(str);
                var parse = t.GetMethod("Parse", new[] { typeof(string), typeof(IFormatProvider) });
                if (parse != null) return parse.Invoke(null, new object[] { str, CultureInfo.InvariantCulture });
            }
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(t)) return System.Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
        catch (Exception) { }
        return value;
    }

    static bool Implicit(object value, Type t, out object? result)
    {
        foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Concat(value.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)))
        {
            if (m.Name != "op_Implicit" || m.ReturnType != t) continue;
            var ps = m.GetParameters();
            if (ps.Length == 1 && ps[0].ParameterType.IsInstanceOfType(value)) { result = m.Invoke(null, new[] { value }); return true; }
        }
        foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
        {
            if (m.Name != "op_Implicit" || m.ReturnType != t) continue;
            var ps = m.GetParameters();
            if (ps.Length == 1 && value is IConvertible && ps[0].ParameterType.IsPrimitive)
            {
                try { result = m.Invoke(null, new[] { System.Convert.ChangeType(value, ps[0].ParameterType, CultureInfo.InvariantCulture) }); return true; } catch { }
            }
        }
        result = null; return false;
    }
}

public partial class Command : ICommand
{
    readonly Action<object?> _execute; readonly Func<object?, bool>? _canExecute;
    public Command(Action execute) : this(_ => execute()) { }
    public Command(Action execute, Func<bool> canExecute) : this(_ => execute(), _ => canExecute()) { }
    /// <summary>
    /// In this stub a null execute is accepted and only fails when Execute (or a wrapping lambda)
    /// calls it. MAUI's Command constructors throw ArgumentNullException for a null execute
    /// delegate.
    /// </summary>
    public Command(Action<object?> execute) => _execute = execute;
    public Command(Action<object?> execute, Func<object?, bool> canExecute) { _execute = execute; _canExecute = canExecute; }
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed partial class Command<T> : Command
{
    /// <summary>
    /// In this stub a parameter of the wrong type makes both delegates throw an
    /// InvalidCastException, and a null parameter for a value-type T throws as well. MAUI's
    /// Command&lt;T&gt; first checks that the parameter fits T: CanExecute then returns false and
    /// Execute does nothing.
    /// </summary>
    public Command(Action<T> execute) : base(o => execute((T)o!)) { }
    public Command(Action<T> execute, Func<T, bool> canExecute) : base(o => execute((T)o!), o => canExecute((T)o!)) { }
}
