// Stand-in: runtime XAML loader (LoadFromXaml) — headless replacement for MAUI's XAML inflater, not MAUI itself.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml.Internals;

namespace Microsoft.Maui.Controls.Xaml
{
    public static partial class Extensions
    {
        /// <summary>Loads the XAML embedded for <paramref name="callingType"/> into <paramref name="view"/>.</summary>
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            var (name, text) = XamlResources.ForType(callingType);
            XamlLoader.LoadInto(view!, text, callingType.Assembly, name);
            return view;
        }

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            XamlLoader.LoadInto(view!, xaml, view!.GetType().Assembly, null);
            return view;
        }
    }

    /// <summary>Finds XAML text among an assembly's manifest resources (all names ending in .xaml).</summary>
    internal static class XamlResources
    {
        static readonly ConcurrentDictionary<Assembly, Dictionary<string, string>> Texts = new();
        static readonly Regex ClassAttr = new(@"\bx:Class\s*=\s*""([^""]+)""");

        public static Dictionary<string, string> All(Assembly a) => Texts.GetOrAdd(a, asm =>
        {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var n in asm.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
            {
                using var s = asm.GetManifestResourceStream(n)!;
                d[n] = new StreamReader(s).ReadToEnd();
            }
            return d;
        });

        public static (string Name, string Text) ForType(Type t)
        {
            var all = All(t.Assembly);
            foreach (var a in t.Assembly.GetCustomAttributes<XamlResourceIdAttribute>())
                if (a.Type == t && all.TryGetValue(a.ResourceId, out var text)) return (a.ResourceId, text);
            foreach (var kv in all)
                if (ClassAttr.Match(kv.Value) is { Success: true } m && m.Groups[1].Value == t.FullName) return (kv.Key, kv.Value);
            throw new XamlParseException($"No embedded XAML resource found for {t.FullName}");
        }

        /// <summary>ResourceDictionary Source: relative to the current file's folder, "/..." from the project folder, else by file name.</summary>
        public static (string Name, string Text) ForSource(Assembly a, string? current, string source)
        {
            var all = All(a);
            var src = source.Split(';')[0].Replace('\\', '/');
            var dir = current != null && current.Contains('/') ? current[..current.LastIndexOf('/')] : "";
            var path = src.StartsWith("/") ? src.TrimStart('/') : dir.Length > 0 ? dir + "/" + src : src;
            var parts = new List<string>();
            foreach (var p in path.Split('/'))
                if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (p != "." && p != "") parts.Add(p);
            path = string.Join("/", parts);
            if (all.TryGetValue(path, out var text)) return (path, text);
            var tail = src.TrimStart('/', '.');
            var hit = all.Keys.FirstOrDefault(k => k == tail || k.EndsWith("/" + tail) || k.EndsWith("." + tail.Replace('/', '.')));
            return hit != null ? (hit, all[hit]) : throw new XamlParseException($"ResourceDictionary Source \"{source}\" not found");
        }
    }

    internal sealed class XamlLoader
    {
        public const string MauiNs = "http://schemas.microsoft.com/dotnet/2021/maui";
        public const string X2009 = "http://schemas.microsoft.com/winfx/2009/xaml";
        public const string X2006 = "http://schemas.microsoft.com/winfx/2006/xaml";
        const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        const BindingFlags Stat = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        static readonly Assembly StubAsm = typeof(BindableObject).Assembly;
        static readonly (Assembly Asm, string Ns)[] DefaultNamespaces =
        {
            (StubAsm, "Microsoft.Maui.Controls"), (StubAsm, "Microsoft.Maui.Controls.Shapes"), (StubAsm, "Microsoft.Maui"),
            (typeof(Color).Assembly, "Microsoft.Maui.Graphics"), (StubAsm, "Microsoft.Maui.Layouts"), (StubAsm, "Microsoft.Maui.Controls.Xaml"),
        };
        static readonly string[] KnownContentProperties = { "Content", "Children", "Setters", "Spans", "GradientStops", "Figures", "Segments", "Items", "Conditions", "View", "Text" };
        static readonly ConcurrentDictionary<(Assembly, string, string, string?), Type?> TypeCache = new();

        readonly Assembly _asm;
        readonly string? _resource;
        readonly object _root;
        readonly INameScope _scope;
        readonly List<object> _stack;

        XamlLoader(Assembly asm, string? resource, object root, INameScope scope, List<object> stack)
        { _asm = asm; _resource = resource; _root = root; _scope = scope; _stack = stack; }

        public static XDocument Parse(string xaml)
        {
            try { return XDocument.Parse(xaml, LoadOptions.SetLineInfo); }
            catch (XmlException e) { throw new XamlParseException(e.Message, new LineInfo(e.LineNumber, e.LinePosition), e); }
        }

        sealed class LineInfo(int line, int pos) : IXmlLineInfo
        {
            public bool HasLineInfo() => true;
            public int LineNumber => line;
            public int LinePosition => pos;
        }

        public static void LoadInto(object root, string xaml, Assembly asm, string? resource)
        {
            var doc = Parse(xaml);
            INameScope scope = root is BindableObject b ? NameScope.GetNameScope(b) ?? new NameScope() : new NameScope();
            if (root is BindableObject bo) NameScope.SetNameScope(bo, scope);
            new XamlLoader(asm, resource, root, scope, new List<object>()).Fill(root, doc.Root!);
        }

        // ---------------------------------------------------------------- objects

        object? CreateObject(XElement e)
        {
            var type = FindType(e.Name, e) ?? throw Error($"Type {e.Name.LocalName} not found in xmlns {e.Name.NamespaceName}", e);
            if (e.Name.NamespaceName is X2009 or X2006 && e.Name.LocalName == "Null") return null;
            if (typeof(ElementTemplate).IsAssignableFrom(type)) return MakeTemplate(type, e);
            var text = e.Nodes().OfType<XText>().Aggregate("", (s, n) => s + n.Value).Trim();
            if (!e.HasElements && text.Length > 0 && !typeof(Element).IsAssignableFrom(type) && !e.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name.NamespaceName is not (X2009 or X2006)))
                return XamlConvert.To(text, type, null, n => ResolveTypeName(n, e));
            if (type == typeof(string) || type.IsPrimitive) return XamlConvert.To(text, type, null, null);
            object obj;
            var factory = XAttr(e, "FactoryMethod");
            var argsEl = e.Elements().FirstOrDefault(c => c.Name.NamespaceName is X2009 or X2006 && c.Name.LocalName == "Arguments");
            try
            {
                if (factory != null || argsEl != null)
                {
                    var args = argsEl?.Elements().Select(CreateObject).ToArray() ?? Array.Empty<object?>();
                    var cands = factory != null
                        ? type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == factory).Cast<MethodBase>()
                        : type.GetConstructors();
                    var m = cands.FirstOrDefault(m => m.GetParameters().Length == args.Length && m.GetParameters().Zip(args).All(p => p.Second == null || p.First.ParameterType.IsInstanceOfType(p.Second)))
                        ?? cands.First(m => m.GetParameters().Length == args.Length);
                    var conv = m.GetParameters().Zip(args).Select(p => XamlConvert.To(p.Second, p.First.ParameterType, null, null)).ToArray();
                    obj = m is ConstructorInfo ci ? ci.Invoke(conv) : m.Invoke(null, conv)!;
                }
                else if (type.GetConstructor(Inst, Type.EmptyTypes) != null) obj = Activator.CreateInstance(type, true)!;
                else if (XAttrPlain(e, "TargetType") is { } tt && type.GetConstructor(new[] { typeof(Type) }) is { } tctor) obj = tctor.Invoke(new object[] { ResolveTypeName(tt, e) });
                else throw Error($"Cannot create {type.FullName}: no parameterless constructor", e);
            }
            catch (TargetInvocationException ex) { throw Error($"Creating {type.FullName} failed: {ex.InnerException?.Message}", e, ex.InnerException); }
            Fill(obj, e);
            return obj;
        }

        ElementTemplate MakeTemplate(Type type, XElement e)
        {
            var content = e.Elements().FirstOrDefault(c => !c.Name.LocalName.Contains('.'));
            var stack = _stack.ToList();
            Func<object> factory = () =>
            {
                if (content == null) return null!;
                var scope = new NameScope();
                var l = new XamlLoader(_asm, _resource, _root, scope, stack.ToList());
                var o = l.CreateObject(content)!;
                if (o is BindableObject bo && NameScope.GetNameScope(bo) == null) NameScope.SetNameScope(bo, scope);
                return o;
            };
            var t = (ElementTemplate)Activator.CreateInstance(type, factory)!;
            _stack.Add(t);
            foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.NamespaceName is not (X2009 or X2006) && a.Name.LocalName != "TargetType"))
                SetAttribute(t, e, a);
            _stack.RemoveAt(_stack.Count - 1);
            return t;
        }

        void Fill(object obj, XElement e)
        {
            _stack.Add(obj);
            try
            {
                var name = XAttr(e, "Name");
                if (name != null)
                {
                    // If RegisterName throws ArgumentException for a name already registered, this
                    // stub swallows it and the object that took the name first keeps it. MAUI
                    // instead stops loading with a XamlParseException saying an element with that
                    // name already exists in the NameScope.
                    try { _scope.RegisterName(name, obj); } catch (ArgumentException) { }
                    if (obj is Element el && string.IsNullOrEmpty(el.StyleId)) el.StyleId = name;
                }
                var children = e.Elements().Where(c => !(c.Name.NamespaceName is X2009 or X2006 && c.Name.LocalName == "Arguments")).ToList();
                // Resources first, so that attributes can use them.
                foreach (var c in children.Where(c => c.Name.LocalName.EndsWith(".Resources")).ToList()) { PropertyElement(obj, c); children.Remove(c); }
                foreach (var a in e.Attributes().OrderBy(a => a.Name.LocalName is "TargetType" or "Property" ? 0 : 1))
                {
                    if (a.IsNamespaceDeclaration || a.Name.NamespaceName is X2009 or X2006) continue;
                    if (a.Name.NamespaceName != "" && a.Name.NamespaceName != MauiNs && !a.Name.LocalName.Contains('.')) continue;
                    if (obj is ResourceDictionary rd && a.Name.LocalName == "Source")
                    {
                        var (srcName, srcText) = XamlResources.ForSource(_asm, _resource, a.Value);
                        // As MAUI: a StaticResource in the Source dictionary also finds keys of the dictionaries it is loaded into.
                        new XamlLoader(_asm, srcName, rd, new NameScope(), new List<object>(_stack)).Fill(rd, Parse(srcText).Root!);
                        continue;
                    }
                    if (a.Name.LocalName == "TargetType" && obj.GetType().GetProperty("TargetType")?.CanWrite != true) continue;
                    SetAttribute(obj, e, a);
                }
                var content = new List<XElement>();
                foreach (var c in children)
                    if (c.Name.LocalName.Contains('.')) PropertyElement(obj, c);
                    else content.Add(c);
                var text = e.Nodes().OfType<XText>().Aggregate("", (s, n) => s + n.Value).Trim();
                if (content.Count > 0 || text.Length > 0 && obj is Element) AddContent(obj, e, content, text);
            }
            finally { _stack.RemoveAt(_stack.Count - 1); }
        }

        void AddContent(object obj, XElement e, List<XElement> content, string text)
        {
            if (obj is ResourceDictionary)
            {
                foreach (var c in content) AddToCollection(obj, CreateObject(c), c);
                return;
            }
            var m = ContentMember(obj.GetType());
            if (m != null)
            {
                if (content.Count == 0) Assign(obj, m, text, e);
                else SetPropertyElementValues(obj, m, content, e);
                return;
            }
            if (obj is IList || FindAdd(obj.GetType()) != null)
            {
                foreach (var c in content) AddToCollection(obj, CreateObject(c), c);
                return;
            }
            throw Error($"{obj.GetType().Name} has no content property", e);
        }

        static Member? ContentMember(Type t)
        {
            var cp = t.GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;
            if (cp != null) return FindMember(t, cp, false);
            foreach (var n in KnownContentProperties)
                if (FindMember(t, n, false) is { } m && (m.Pi != null || m.Bp != null)) return m;
            return null;
        }

        void PropertyElement(object obj, XElement c)
        {
            var dot = c.Name.LocalName.LastIndexOf('.');
            var ownerName = c.Name.LocalName[..dot];
            var prop = c.Name.LocalName[(dot + 1)..];
            var owner = FindType(c.Name.Namespace + ownerName, null) ?? throw Error($"Type {ownerName} not found", c);
            var m = FindMember(owner.IsInstanceOfType(obj) ? obj.GetType() : owner, prop, !owner.IsInstanceOfType(obj))
                ?? throw Error($"No property {prop} found on {owner.Name}", c);
            var items = c.Elements().ToList();
            if (items.Count == 0) Assign(obj, m, c.Value.Trim(), c);
            else SetPropertyElementValues(obj, m, items, c);
        }

        void SetPropertyElementValues(object obj, Member m, List<XElement> items, XElement ctx)
        {
            var collType = IsCollection(m.Type);
            if (!collType)
            {
                if (items.Count > 1) throw Error($"Property {m.Name} of {obj.GetType().Name} takes a single value", items[1]);
                Assign(obj, m, CreateObject(items[0]), items[0]);
                return;
            }
            var current = m.Get(obj);
            if (items.Count == 1 && collType && current == null)
            {
                var only = CreateObject(items[0]);
                if (only == null || m.Type.IsInstanceOfType(only)) { Assign(obj, m, only, items[0]); return; }
            }
            if (current == null)
            {
                current = Activator.CreateInstance(m.Type.IsInterface ? typeof(List<>).MakeGenericType(m.Type.GetGenericArguments().FirstOrDefault() ?? typeof(object)) : m.Type)!;
                Assign(obj, m, current, ctx);
            }
            foreach (var i in items)
            {
                var v = CreateObject(i);
                if (items.Count == 1 && m.Type.IsInstanceOfType(v) && v is not Element && !(current is ResourceDictionary && v is ResourceDictionary)) { Assign(obj, m, v, i); return; }
                if (v is IMarkupExtension mx) v = Provide(mx, obj, m);
                AddToCollection(current, v, i);
            }
        }

        static bool IsCollection(Type t) => t != typeof(string) && (typeof(IList).IsAssignableFrom(t) || typeof(ResourceDictionary).IsAssignableFrom(t)
            || t.GetInterfaces().Append(t).Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>)));

        static MethodInfo? FindAdd(Type t) => t.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1)
            ?? t.GetInterfaces().SelectMany(i => i.GetMethods()).FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);

        void AddToCollection(object coll, object? item, XElement e)
        {
            if (coll is ResourceDictionary rd)
            {
                var key = XAttr(e, "Key");
                if (key != null) rd[key] = item!;
                else if (item is Style s) rd.Add(s);
                else if (item is ResourceDictionary merged) rd.MergedDictionaries.Add(merged);
                else throw Error("Resources in a ResourceDictionary need an x:Key", e);
                return;
            }
            var add = coll.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == "Add" && m.GetParameters().Length == 1)
                .Concat(coll.GetType().GetInterfaces().SelectMany(i => i.GetMethods()).Where(m => m.Name == "Add" && m.GetParameters().Length == 1))
                .OrderBy(m => m.GetParameters()[0].ParameterType.IsInstanceOfType(item) ? 0 : 1).FirstOrDefault()
                ?? throw Error($"{coll.GetType().Name} is not a collection", e);
            var pt = add.GetParameters()[0].ParameterType;
            add.Invoke(coll, new[] { item == null || pt.IsInstanceOfType(item) ? item : XamlConvert.To(item, pt, null, n => ResolveTypeName(n, e)) });
        }

        // ---------------------------------------------------------------- members

        internal sealed class Member
        {
            public string Name = "";
            public Type Type = typeof(object);
            public BindableProperty? Bp;
            public PropertyInfo? Pi;
            public EventInfo? Ev;
            public MethodInfo? Setter, Getter;
            public object? Get(object o) => Bp != null && o is BindableObject b ? b.GetValue(Bp) : Pi?.CanRead == true ? Pi.GetValue(o) : Getter?.Invoke(null, new[] { o });
            public object Target => (object?)Bp ?? Pi!;
        }

        static readonly ConcurrentDictionary<(Type, string, bool), Member?> MemberCache = new();

        internal static Member? FindMember(Type t, string name, bool attached) => MemberCache.GetOrAdd((t, name, attached), k =>
        {
            var m = new Member { Name = name };
            m.Bp = t.GetField(name + "Property", Stat) is { } f && typeof(BindableProperty).IsAssignableFrom(f.FieldType) ? (BindableProperty?)f.GetValue(null) : null;
            if (attached)
            {
                m.Setter = t.GetMethod("Set" + name, Stat, null, new[] { typeof(BindableObject), typeof(object) }, null)
                    ?? t.GetMethods(Stat).FirstOrDefault(x => x.Name == "Set" + name && x.GetParameters().Length == 2);
                m.Getter = t.GetMethods(Stat).FirstOrDefault(x => x.Name == "Get" + name && x.GetParameters().Length == 1);
                if (m.Bp == null && m.Setter == null) return null;
                m.Type = m.Bp?.ReturnType ?? m.Setter!.GetParameters()[1].ParameterType;
                return m;
            }
            for (var bt = t; bt != null && m.Pi == null; bt = bt.BaseType)
                m.Pi = bt.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            m.Ev = m.Pi == null ? t.GetEvent(name, BindingFlags.Public | BindingFlags.Instance) : null;
            if (m.Bp == null && m.Pi == null && m.Ev == null) return null;
            m.Type = m.Bp?.ReturnType ?? m.Pi?.PropertyType ?? typeof(object);
            return m;
        });

        void SetAttribute(object obj, XElement e, XAttribute a)
        {
            var local = a.Name.LocalName;
            Member? m;
            if (local.Contains('.'))
            {
                var dot = local.LastIndexOf('.');
                var ns = a.Name.NamespaceName == "" ? e.GetDefaultNamespace() : a.Name.Namespace;
                var owner = FindType(ns + local[..dot], null) ?? throw Error($"Type {local[..dot]} not found", a);
                var isOwn = owner.IsInstanceOfType(obj);
                m = FindMember(isOwn ? obj.GetType() : owner, local[(dot + 1)..], !isOwn);
            }
            else m = FindMember(obj.GetType(), local, false);
            if (m == null) throw Error($"No property, BindableProperty, or event found for \"{local}\" on {obj.GetType().Name}", a);
            if (m.Ev != null) { WireEvent(obj, m.Ev, a.Value, a); return; }
            var raw = a.Value;
            object? value = raw.StartsWith("{}") ? raw[2..] : raw.StartsWith("{") ? EvalMarkup(raw, obj, m, e) : raw;
            Assign(obj, m, value, a);
        }

        void WireEvent(object obj, EventInfo ev, string handler, IXmlLineInfo li)
        {
            MethodInfo? mi = null;
            for (var t = _root.GetType(); t != null && mi == null; t = t.BaseType)
                mi = t.GetMethods(Inst | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == handler);
            if (mi == null) throw Error($"No method {handler} with correct signature found on type {_root.GetType()}", li);
            var d = Delegate.CreateDelegate(ev.EventHandlerType!, _root, mi, false) ?? throw Error($"Method {handler} does not match event {ev.Name}", li);
            ev.AddEventHandler(obj, d);
        }

        static readonly object Skip = new();

        internal static Type? TargetType(object? target, object? property) =>
            target is Setter s && (property == null || property is BindableProperty { PropertyName: "Value" } || property is PropertyInfo { Name: "Value" }) ? s.Property?.ReturnType
            : property is BindableProperty bp ? bp.ReturnType : property is PropertyInfo pi ? pi.PropertyType : null;

        void Assign(object obj, Member m, object? value, IXmlLineInfo li)
        {
            try
            {
                if (value is IMarkupExtension mx) value = Provide(mx, obj, m);
                if (value == Skip) return;
                if (value is DynamicResourceRef dr)
                {
                    if (m.Bp != null && obj is BindableObject db) db.SetDynamicResource(m.Bp, dr.Key);
                    else m.Pi?.SetValue(obj, Activator.CreateInstance(StubAsm.GetType("Microsoft.Maui.Controls.Internals.DynamicResource")!, dr.Key));
                    return;
                }
                if (value is BindingBase b && m.Bp != null && obj is BindableObject bb && !typeof(BindingBase).IsAssignableFrom(m.Type)) { bb.SetBinding(m.Bp, b); return; }
                var type = m.Type;
                if (m.Name == "Value" && (obj is Setter || obj is Trigger)) type = obj is Setter st ? st.Property?.ReturnType ?? typeof(object) : ((Trigger)obj).Property?.ReturnType ?? typeof(object);
                if (type == typeof(BindableProperty) && value is string pname) value = ResolveBindableProperty(pname, li as XObject);
                var v = value is BindingBase && m.Type == typeof(object) ? value : XamlConvert.To(value, type, m.Name, n => ResolveTypeName(n, li as XObject));
                if (m.Bp != null && obj is BindableObject bo && !m.Bp.IsReadOnly) bo.SetValue(m.Bp, v);
                else if (m.Pi != null && m.Pi.SetMethod is { IsPublic: true }) m.Pi.SetValue(obj, v);
                else if (m.Setter != null) m.Setter.Invoke(null, new[] { obj, v });
                else if (m.Get(obj) is { } coll && IsCollection(coll.GetType()) && v is IEnumerable items and not string)
                    foreach (var i in items.Cast<object>().ToList()) AddToCollection(coll, i, li as XElement ?? new XElement("x"));
                else throw new XamlParseException($"Property {m.Name} is read-only");
            }
            catch (XamlParseException ex) when (ex.XmlInfo == null) { throw Error(ex.Message, li, ex); }
            catch (Exception ex) when (ex is not XamlParseException) { throw Error($"Cannot assign property \"{m.Name}\": {(ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message}", li, ex); }
        }

        BindableProperty ResolveBindableProperty(string name, XObject? ctx)
        {
            Type? owner = null;
            var prop = name;
            if (name.Contains('.'))
            {
                owner = ResolveTypeName(name[..name.LastIndexOf('.')], ctx);
                prop = name[(name.LastIndexOf('.') + 1)..];
            }
            else
                for (var i = _stack.Count - 1; i >= 0 && owner == null; i--)
                    owner = _stack[i].GetType().GetProperty("TargetType")?.GetValue(_stack[i]) as Type;
            if (owner == null) throw new XamlParseException($"No TargetType to resolve property {name}");
            return FindMember(owner, prop, false)?.Bp ?? FindMember(owner, prop, true)?.Bp ?? throw new XamlParseException($"No BindableProperty {prop} on {owner.Name}");
        }

        object? Provide(IMarkupExtension mx, object target, Member? m)
        {
            var sp = new XamlServiceProvider();
            sp.Add(typeof(IProvideValueTarget), new ValueTargetProvider(target, m == null ? null : m.Target));
            sp.Add(typeof(IRootObjectProvider), new XamlRootObjectProvider(_root));
            return mx.ProvideValue(sp);
        }

        // ---------------------------------------------------------------- markup extensions

        sealed record DynamicResourceRef(string Key);

        sealed class Node
        {
            public string Name = "";
            public List<object> Positional = new();
            public List<(string Key, object Value)> Named = new();
        }

        static Node ParseNode(string s, ref int i)
        {
            var n = new Node();
            i++; // '{'
            var start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '}') i++;
            n.Name = s[start..i];
            while (i < s.Length)
            {
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ',')) i++;
                if (i >= s.Length || s[i] == '}') { i++; break; }
                string? key = null;
                var j = i;
                while (j < s.Length && s[j] != '=' && s[j] != ',' && s[j] != '}' && s[j] != '{' && s[j] != '\'') j++;
                if (j < s.Length && s[j] == '=') { key = s[i..j].Trim(); i = j + 1; while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
                object value;
                if (i < s.Length && s[i] == '{') value = ParseNode(s, ref i);
                else if (i < s.Length && s[i] == '\'')
                {
                    var end = s.IndexOf('\'', i + 1);
                    value = s[(i + 1)..end];
                    i = end + 1;
                }
                else
                {
                    var sb = new System.Text.StringBuilder();
                    while (i < s.Length && s[i] != ',' && s[i] != '}') { if (s[i] == '\\' && i + 1 < s.Length) i++; sb.Append(s[i++]); }
                    value = sb.ToString().Trim();
                }
                if (key != null) n.Named.Add((key, value)); else n.Positional.Add(value);
            }
            return n;
        }

        object? EvalMarkup(string raw, object target, Member? m, XElement ctx)
        {
            var i = 0;
            return Eval(ParseNode(raw, ref i), target, m, ctx);
        }

        object? Arg(Node n, string name, object? target, XElement ctx, int pos = 0)
        {
            var v = n.Named.FirstOrDefault(x => x.Key == name).Value ?? (pos >= 0 && n.Positional.Count > pos ? n.Positional[pos] : null);
            return v is Node nn ? Eval(nn, target, null, ctx) : v;
        }

        object? Eval(Node n, object? target, Member? m, XElement ctx)
        {
            var colon = n.Name.IndexOf(':');
            var prefix = colon > 0 ? n.Name[..colon] : "";
            var local = n.Name[(colon + 1)..];
            var ns = (prefix == "" ? ctx.GetDefaultNamespace() : ctx.GetNamespaceOfPrefix(prefix))?.NamespaceName ?? throw Error($"Undeclared prefix {prefix}", ctx);
            if (ns is X2009 or X2006)
                switch (local)
                {
                    case "Null": return null;
                    case "Type": return ResolveTypeName((string)Arg(n, "TypeName", null, ctx)!, ctx);
                    case "Static": return ResolveStatic((string)Arg(n, "Member", null, ctx)!, ctx);
                    case "Reference":
                        var rn = (string)Arg(n, "Name", null, ctx)!;
                        return _scope.FindByName(rn) ?? (_root is BindableObject rb ? NameScope.GetNameScope(rb)?.FindByName(rn) : null) ?? throw Error($"x:Reference {rn} not found", ctx);
                }
            if (ns == MauiNs)
                switch (local)
                {
                    case "StaticResource": return FindResource((string)Arg(n, "Key", null, ctx)!, ctx);
                    case "DynamicResource": return new DynamicResourceRef((string)Arg(n, "Key", null, ctx)!);
                    case "TemplateBinding":
                    case "Binding":
                    {
                        var b = new Binding((string?)Arg(n, "Path", null, ctx) ?? Binding.SelfPath);
                        if (local == "TemplateBinding") b.Source = RelativeBindingSource.TemplatedParent;
                        foreach (var (k, v) in n.Named.Where(x => x.Key != "Path"))
                            SetPlain(b, k, v is Node vn ? Eval(vn, null, null, ctx) : v, ctx);
                        return b;
                    }
                    case "RelativeSource":
                    {
                        var modeArg = Arg(n, "Mode", null, ctx) as string;
                        var at = Arg(n, "AncestorType", null, ctx, -1) as Type;
                        var level = Arg(n, "AncestorLevel", null, ctx, -1) is string ls ? int.Parse(ls) : 1;
                        var mode = modeArg != null ? Enum.Parse<RelativeBindingSourceMode>(modeArg) : at == null ? RelativeBindingSourceMode.Self
                            : typeof(Element).IsAssignableFrom(at) ? RelativeBindingSourceMode.FindAncestor : RelativeBindingSourceMode.FindAncestorBindingContext;
                        return mode == RelativeBindingSourceMode.Self ? RelativeBindingSource.Self : new RelativeBindingSource(mode, at, level);
                    }
                    case "OnIdiom":
                    case "OnPlatform":
                    {
                        // This stub picks the value from a fixed order of keys, not from the
                        // running device. OnIdiom takes Tablet, then Desktop, then Default, and
                        // OnPlatform takes WinUI, then Default, so keys such as Phone, Android or
                        // iOS are never chosen here. MAUI itself chooses by the current device
                        // idiom and platform.
                        var keys = local == "OnIdiom" ? new[] { "Tablet", "Desktop", "Default" } : new[] { "WinUI", "Default" };
                        foreach (var k in keys)
                            if (n.Named.Any(x => x.Key == k) || k == "Default" && n.Positional.Count > 0)
                                return Arg(n, k, target, ctx, k == "Default" ? 0 : -1);
                        return Skip;
                    }
                    case "DataTemplate": return new DataTemplate(ResolveTypeName((string)Arg(n, "TypeName", null, ctx)!, ctx));
                    case "AppThemeBinding":
                    {
                        var ext = new AppThemeBindingExtension();
                        foreach (var (k, v) in n.Named) SetPlain(ext, k, v is Node vn ? Eval(vn, null, null, ctx) : v, ctx);
                        if (n.Positional.Count > 0) ext.Default = n.Positional[0] is Node pn ? Eval(pn, null, null, ctx) : n.Positional[0];
                        return target == null ? ext : Provide(ext, target, m);
                    }
                }
            var type = FindType(XName.Get(local, ns), null) ?? throw Error($"Markup extension {n.Name} not found", ctx);
            var obj = Activator.CreateInstance(type)!;
            if (n.Positional.Count > 0)
            {
                var cp = type.GetCustomAttribute<ContentPropertyAttribute>(true)?.Name
                    ?? type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).Select(p => p.Name).SingleOrDefault()
                    ?? throw Error($"{type.Name} takes no positional argument", ctx);
                SetPlain(obj, cp, n.Positional[0] is Node pn ? Eval(pn, null, null, ctx) : n.Positional[0], ctx);
            }
            foreach (var (k, v) in n.Named) SetPlain(obj, k, v is Node vn ? Eval(vn, null, null, ctx) : v, ctx);
            return obj is IMarkupExtension mx && target != null ? Provide(mx, target, m) : obj;
        }

        void SetPlain(object obj, string name, object? value, XElement ctx)
        {
            var p = obj.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance) ?? throw Error($"No property {name} on {obj.GetType().Name}", ctx);
            p.SetValue(obj, XamlConvert.To(value, p.PropertyType, name, s => ResolveTypeName(s, ctx)));
        }

        object? FindResource(string key, XElement ctx)
        {
            for (var i = _stack.Count - 1; i >= 0; i--)
                if (_stack[i] is ResourceDictionary rd && rd.TryGetValue(key, out var v)) return v;
                else if (_stack[i] is Element el && el._resources != null && el._resources.TryGetValue(key, out var ev)) return ev;
            for (var p = (_root as Element)?.Parent; p != null; p = p.Parent)
                if (p._resources != null && p._resources.TryGetValue(key, out var pv)) return pv;
            if (Application.Current?.Resources is { } ar && ar.TryGetValue(key, out var av)) return av;
            throw Error($"StaticResource not found for key {key}", ctx);
        }

        object? ResolveStatic(string member, XObject? ctx)
        {
            var dot = member.LastIndexOf('.');
            var t = ResolveTypeName(member[..dot], ctx);
            var name = member[(dot + 1)..];
            var f = t.GetField(name, Stat);
            if (f != null) return f.GetValue(null);
            var p = t.GetProperty(name, Stat) ?? throw new XamlParseException($"x:Static {member} not found");
            return p.GetValue(null);
        }

        // ---------------------------------------------------------------- types

        Type ResolveTypeName(string name, XObject? ctx)
        {
            var el = ctx as XElement ?? ctx?.Parent ?? throw new XamlParseException($"Cannot resolve type {name}");
            var colon = name.IndexOf(':');
            var ns = colon > 0 ? el.GetNamespaceOfPrefix(name[..colon]) : el.GetDefaultNamespace();
            if (ns == null) throw Error($"Undeclared prefix in {name}", ctx);
            return FindType(ns + name[(colon + 1)..], null) ?? throw Error($"Type {name} not found", ctx);
        }

        internal Type? FindType(XName name, XElement? e)
        {
            var args = e == null ? null : XAttr(e, "TypeArguments");
            return TypeCache.GetOrAdd((_asm, name.NamespaceName, name.LocalName, args), k =>
            {
                var typeArgs = args?.Split(',').Select(a => ResolveTypeName(a.Trim(), e)).ToArray();
                var n = k.Item3 + (typeArgs != null ? "`" + typeArgs.Length : "");
                Type? t = null;
                if (k.Item2 is X2009 or X2006)
                    t = k.Item3 switch
                    {
                        "String" => typeof(string), "Object" => typeof(object), "Boolean" => typeof(bool), "Int32" => typeof(int), "Int64" => typeof(long),
                        "Double" => typeof(double), "Single" => typeof(float), "Decimal" => typeof(decimal), "Char" => typeof(char), "Byte" => typeof(byte),
                        "Int16" => typeof(short), "TimeSpan" => typeof(TimeSpan), "Uri" => typeof(Uri), "Array" => typeof(Array), "Null" => typeof(object),
                        "Type" => typeof(Type), _ => null,
                    };
                else if (k.Item2 == MauiNs)
                    t = StubAsm.GetType("Microsoft.Maui.Controls.Xaml." + n + "Extension")
                        ?? DefaultNamespaces.Select(d => d.Asm.GetType(d.Ns + "." + n)).FirstOrDefault(x => x != null && x.IsPublic);
                else if (k.Item2.StartsWith("clr-namespace:") || k.Item2.StartsWith("using:"))
                {
                    var parts = k.Item2[(k.Item2.IndexOf(':') + 1)..].Split(';');
                    var asmName = parts.Skip(1).Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("assembly="))?["assembly=".Length..];
                    var asms = new List<Assembly>();
                    if (asmName != null) try { asms.Add(Assembly.Load(asmName)); } catch (Exception) { }
                    asms.Add(k.Item1);
                    asms.Add(StubAsm);
                    asms.AddRange(AppDomain.CurrentDomain.GetAssemblies());
                    foreach (var a in asms)
                        if ((t = a.GetType(parts[0] + "." + n) ?? a.GetType(parts[0] + "." + k.Item3 + "Extension")) != null) break;
                }
                return t != null && typeArgs != null ? t.MakeGenericType(typeArgs) : t;
            });
        }

        static string? XAttr(XElement e, string local) => (string?)e.Attribute(XName.Get(local, X2009)) ?? (string?)e.Attribute(XName.Get(local, X2006));
        static string? XAttrPlain(XElement e, string local) => (string?)e.Attribute(local);

        static XamlParseException Error(string message, IXmlLineInfo? li, Exception? inner = null) => new(message, li is { } l && l.HasLineInfo() ? new LineInfo(l.LineNumber, l.LinePosition) : null, inner);
    }
}
