// Stand-in: bindings (Binding, RelativeSource, binding expressions) — headless replacement for MAUI, not MAUI itself.
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Microsoft.Maui.Headless;

namespace Microsoft.Maui.Controls;

public abstract partial class BindingBase
{
    public BindingMode Mode { get; set; }
    public string? StringFormat { get; set; }
    public object? FallbackValue { get; set; }
    public object? TargetNullValue { get; set; }
    internal abstract ValueSource CreateSource();
    /// <summary>
    /// In this stub both calls do nothing, so no callback is ever stored or invoked. MAUI registers
    /// the collection with its callback, so that the framework takes that route whenever it reads
    /// the collection.
    /// </summary>
    public static void EnableCollectionSynchronization(System.Collections.IEnumerable collection, object? context, CollectionSynchronizationCallback callback) { }
    public static void DisableCollectionSynchronization(System.Collections.IEnumerable collection) { }
}

public delegate void CollectionSynchronizationCallback(System.Collections.IEnumerable collection, object context, Action accessMethod, bool writeAccess);

public sealed partial class Binding : BindingBase
{
    public const string SelfPath = ".";
    public Binding() { }
    public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null, object? converterParameter = null, string? stringFormat = null, object? source = null)
    { Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat; Source = source; }
    public string Path { get; set; } = SelfPath;
    public object? Source { get; set; }
    public IValueConverter? Converter { get; set; }
    public object? ConverterParameter { get; set; }
    public string? UpdateSourceEventName { get; set; }
    internal override ValueSource CreateSource() => new BindingExpression(this);
}

public enum RelativeBindingSourceMode { TemplatedParent, Self, FindAncestor, FindAncestorBindingContext }

public sealed partial class RelativeBindingSource
{
    /// <summary>
    /// This stub accepts a null ancestorType for the find-ancestor modes, and the lookup then
    /// matches the nearest ancestor of any type, counted by AncestorLevel. MAUI rejects a null
    /// ancestor type for those modes.
    /// </summary>
    public RelativeBindingSource(RelativeBindingSourceMode mode, Type? ancestorType = null, int ancestorLevel = 1) { Mode = mode; AncestorType = ancestorType; AncestorLevel = ancestorLevel; }
    public RelativeBindingSourceMode Mode { get; }
    public Type? AncestorType { get; }
    public int AncestorLevel { get; }
    public static RelativeBindingSource Self { get; } = new(RelativeBindingSourceMode.Self);
    public static RelativeBindingSource TemplatedParent { get; } = new(RelativeBindingSourceMode.TemplatedParent);
}

internal sealed class BindingExpression : ValueSource
{
    public readonly Binding Binding;
    readonly List<(INotifyPropertyChanged Obj, PropertyChangedEventHandler H)> _subs = new();
    bool _updatingSource;
    public BindingExpression(Binding b) => Binding = b;

    BindingMode Mode => Binding.Mode == BindingMode.Default ? Property.DefaultBindingMode : Binding.Mode;
    public override bool KeepOnLocalSet => Mode is BindingMode.TwoWay or BindingMode.OneWayToSource;

    public override void Attach() => Apply();
    public override void Detach() => Unsubscribe();
    public override void OnContextChanged() { if (Binding.Source is null or RelativeBindingSource { Mode: RelativeBindingSourceMode.FindAncestorBindingContext }) Apply(); }
    public override void OnTreeChanged() { if (Binding.Source is RelativeBindingSource { Mode: not RelativeBindingSourceMode.Self }) Apply(); }

    object? ResolveSource(out bool ok)
    {
        ok = true;
        var src = Binding.Source;
        if (src is RelativeBindingSource rel)
        {
            if (rel.Mode == RelativeBindingSourceMode.Self) return Target;
            if (Target is not Element el) { ok = false; return null; }
            // In this stub TemplatedParent resolves to the nearest ancestor that is a
            // TemplatedView or ContentPage. MAUI instead uses the element whose control template
            // created the target.
            if (rel.Mode == RelativeBindingSourceMode.TemplatedParent) { for (var p = el.Parent; p != null; p = p.Parent) if (p is TemplatedView or ContentPage) return p; ok = false; return null; }
            int level = rel.AncestorLevel;
            for (var p = el.Parent; p != null; p = p.Parent)
            {
                var candidate = rel.Mode == RelativeBindingSourceMode.FindAncestorBindingContext ? p.BindingContext : p;
                if (rel.AncestorType == null || (candidate != null && rel.AncestorType.IsInstanceOfType(candidate)))
                    if (--level <= 0) return candidate;
            }
            ok = false; return null;
        }
        return src ?? Target.BindingContext;
    }

    static List<string> ParsePath(string? path)
    {
        var parts = new List<string>();
        if (string.IsNullOrWhiteSpace(path) || path.Trim() == ".") return parts;
        foreach (var seg in path.Trim().Split('.'))
        {
            var s = seg.Trim();
            while (s.Length > 0)
            {
                int b = s.IndexOf('[');
                if (b < 0) { parts.Add(s); break; }
                if (b > 0) parts.Add(s[..b]);
                int e = s.IndexOf(']', b);
                parts.Add(s.Substring(b, e - b + 1));
                s = s[(e + 1)..];
            }
        }
        return parts;
    }

    // Walk the path; returns the leaf owner and last part for write-back.
    bool Walk(object? obj, List<string> parts, bool subscribe, out object? value, out object? owner, out string? last)
    {
        owner = null; last = null; value = obj;
        for (int i = 0; i < parts.Count; i++)
        {
            if (value == null) return false;
            owner = value; last = parts[i];
            if (subscribe && value is INotifyPropertyChanged npc) Subscribe(npc, parts[i]);
            if (!TryGetMember(value, parts[i], out value)) return false;
        }
        return true;
    }

    void Subscribe(INotifyPropertyChanged npc, string part)
    {
        PropertyChangedEventHandler h = (_, e) =>
        {
            var n = e.PropertyName;
            bool idx = part.StartsWith('[');
            if (string.IsNullOrEmpty(n) || n == part || (idx && (n == "Item[]" || n == "Item" || n == "Item" + part)))
                Refresh();
        };
        npc.PropertyChanged += h;
        _subs.Add((npc, h));
        if (npc is INotifyCollectionChanged ncc && part.StartsWith('['))
        {
            // collections: indexer changes
        }
    }

    void Refresh()
    {
        if (_updatingSource) return;
        if (UiLoop.IsUiThread || !UiLoop.IsRunning) Apply(); else UiLoop.Post(Apply);
    }

    void Unsubscribe() { foreach (var (o, h) in _subs) o.PropertyChanged -= h; _subs.Clear(); }

    internal static bool TryGetMember(object obj, string part, out object? value)
    {
        value = null;
        var t = obj.GetType();
        if (part.StartsWith('['))
        {
            var key = part[1..^1];
            if (obj is Array arr && int.TryParse(key, out var ai)) { if (ai < 0 || ai >= arr.Length) return false; value = arr.GetValue(ai); return true; }
            foreach (var pi in t.GetProperties())
            {
                var ps = pi.GetIndexParameters();
                if (ps.Length != 1 || !pi.CanRead) continue;
                object? k;
                var pt = ps[0].ParameterType;
                if (pt == typeof(string) || pt == typeof(object)) k = key;
                else if (pt == typeof(int) && int.TryParse(key, out var ik)) k = ik;
                else continue;
                try { value = pi.GetValue(obj, new[] { k }); return true; }
                catch (TargetInvocationException) { return false; }
            }
            return false;
        }
        var p = t.GetProperty(part, BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
        if (p == null || p.GetIndexParameters().Length > 0)
        {
            p = t.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => x.Name == part && x.GetIndexParameters().Length == 0);
            if (p == null) { var f = t.GetField(part); if (f == null) return false; value = f.GetValue(obj); return true; }
        }
        value = p.GetValue(obj);
        return true;
    }

    bool _applied;
    void Apply()
    {
        Unsubscribe();
        var mode = Mode;
        var source = ResolveSource(out var ok);
        var parts = ParsePath(Binding.Path);
        object? value = null;
        bool found = ok && (source != null || parts.Count == 0) && Walk(source, parts, mode != BindingMode.OneTime, out value, out _, out _);
        if (mode == BindingMode.OneWayToSource) { if (found) UpdateSource(Target.GetValue(Property)); return; }
        if (mode == BindingMode.OneTime && _applied && found) return;
        object? result;
        if (!found)
        {
            // No context yet: leave the target alone unless there is a fallback or an earlier value to undo.
            if (Binding.FallbackValue != null) result = Binding.FallbackValue;
            else if (_applied) result = Property.DefaultValue;
            else return;
        }
        else
        {
            result = value;
            if (Binding.Converter != null) result = Binding.Converter.Convert(result, Property.ReturnType, Binding.ConverterParameter, CultureInfo.CurrentUICulture);
            if (result == BindableProperty.UnsetValue) result = Binding.FallbackValue ?? Property.DefaultValue;
            if (result == null && Binding.TargetNullValue != null) result = Binding.TargetNullValue;
            else if (result != null && Binding.StringFormat != null) result = string.Format(CultureInfo.CurrentCulture, Binding.StringFormat, result);
        }
        _applied = true;
        Push(result);
    }

    public override void OnTargetChanged(object? value)
    {
        if (Mode is BindingMode.TwoWay or BindingMode.OneWayToSource) UpdateSource(value);
    }

    void UpdateSource(object? value)
    {
        var source = ResolveSource(out var ok);
        var parts = ParsePath(Binding.Path);
        if (!ok || parts.Count == 0) return;
        if (!Walk(source, parts.Take(parts.Count - 1).ToList(), false, out var owner, out _, out _) || owner == null) return;
        var last = parts[^1];
        if (Binding.Converter != null) value = Binding.Converter.ConvertBack(value, typeof(object), Binding.ConverterParameter, CultureInfo.CurrentUICulture);
        _updatingSource = true;
        try
        {
            PropertyInfo? pi;
            object?[]? index = null;
            if (last.StartsWith('['))
            {
                pi = owner.GetType().GetProperties().FirstOrDefault(x => x.GetIndexParameters().Length == 1 && x.CanWrite);
                if (pi == null) return;
                var key = last[1..^1];
                index = new object?[] { pi.GetIndexParameters()[0].ParameterType == typeof(int) ? int.Parse(key) : key };
            }
            else pi = owner.GetType().GetProperty(last, BindingFlags.Public | BindingFlags.Instance);
            if (pi == null || !pi.CanWrite) return;
            var cur = pi.GetValue(owner, index);
            var conv = BindingValueConverter.Convert(value, pi.PropertyType);
            if (!Equals(cur, conv)) pi.SetValue(owner, conv, index);
        }
        catch (Exception) { }
        finally { _updatingSource = false; }
    }
}
