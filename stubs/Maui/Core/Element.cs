// Stand-in: element tree (Element, name scopes, handlers, visual tree) — headless replacement for MAUI, not MAUI itself.
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Headless;

namespace Microsoft.Maui
{
    public partial interface IElement { }
    public partial interface IView : IElement { }
    public partial interface IVisualTreeElement
    {
        IReadOnlyList<IVisualTreeElement> GetVisualChildren();
        IVisualTreeElement? GetVisualParent();
    }
    public partial interface IElementHandler
    {
        object? PlatformView { get; }
        IElement? VirtualView { get; }
        void DisconnectHandler();
    }
    public partial interface IViewHandler : IElementHandler
    {
        object? ContainerView { get; }
        bool HasContainer { get; set; }
    }
    public static partial class VisualTreeElementExtensions
    {
        public static IReadOnlyList<IVisualTreeElement> GetVisualTreeDescendants(this IVisualTreeElement visualElement)
        {
            var list = new List<IVisualTreeElement>();
            void Walk(IVisualTreeElement e) { list.Add(e); foreach (var c in e.GetVisualChildren()) Walk(c); }
            Walk(visualElement);
            return list;
        }
        public static IVisualTreeElement? GetVisualParent(this IVisualTreeElement e) => e.GetVisualParent();
    }
}

namespace Microsoft.Maui.Headless
{
    // The dummy handler an element gets when it joins a window's tree.
    public sealed partial class HeadlessHandler : IViewHandler
    {
        public HeadlessHandler(IElement view) => VirtualView = view;
        public object? PlatformView => null;
        public object? ContainerView => null;
        public bool HasContainer { get; set; }
        public IElement? VirtualView { get; private set; }
        public void DisconnectHandler() => VirtualView = null;
    }
}

namespace Microsoft.Maui.Controls.Internals
{
    public partial interface INameScope
    {
        object? FindByName(string name);
        void RegisterName(string name, object scopedElement);
        void UnregisterName(string name);
    }

    public partial class NameScope : INameScope
    {
        public static readonly BindableProperty NameScopeProperty = BindableProperty.CreateAttached("NameScope", typeof(INameScope), typeof(NameScope), null);
        readonly Dictionary<string, object> _names = new();
        public object? FindByName(string name) => _names.TryGetValue(name, out var o) ? o : null;
        /// <summary>
        /// A duplicate name silently replaces the earlier element in this stub. MAUI throws an
        /// ArgumentException when the name is already registered.
        /// </summary>
        public void RegisterName(string name, object scopedElement) => _names[name] = scopedElement;
        public void UnregisterName(string name) => _names.Remove(name);
        public static INameScope? GetNameScope(BindableObject bindable) => (INameScope?)bindable.GetValue(NameScopeProperty);
        public static void SetNameScope(BindableObject bindable, INameScope value) => bindable.SetValue(NameScopeProperty, value);
    }
}

namespace Microsoft.Maui.Controls
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) => Name = name;
        public string Name { get; }
    }

    public partial interface IGestureRecognizer : System.ComponentModel.INotifyPropertyChanged { }

    public static partial class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name) => (T)element.FindByName(name)!;
    }

    public partial class Element : BindableObject, IElement, IVisualTreeElement
    {
        public static readonly BindableProperty AutomationIdProperty = BindableProperty.Create(nameof(AutomationId), typeof(string), typeof(Element), null);
        public static readonly BindableProperty ClassIdProperty = BindableProperty.Create(nameof(ClassId), typeof(string), typeof(Element), null);

        Element? _parent;
        IElementHandler? _handler;
        internal ResourceDictionary? _resources;
        internal bool _inWindow;

        public Guid Id { get; } = Guid.NewGuid();
        public string? StyleId { get; set; }
        public string? AutomationId { get => (string?)GetValue(AutomationIdProperty); set => SetValue(AutomationIdProperty, value); }
        public string? ClassId { get => (string?)GetValue(ClassIdProperty); set => SetValue(ClassIdProperty, value); }
        public Element? RealParent => _parent;
        public bool IsLoadedInternal => _inWindow;

        public event EventHandler? ParentChanged;
        public event EventHandler<ParentChangingEventArgs>? ParentChanging;
        public event EventHandler? HandlerChanged;
        public event EventHandler<HandlerChangingEventArgs>? HandlerChanging;

        public Element? Parent
        {
            get => _parent;
            set
            {
                if (_parent == value) return;
                ParentChanging?.Invoke(this, new ParentChangingEventArgs(_parent, value));
                OnParentChanging(new ParentChangingEventArgs(_parent, value));
                _parent = value;
                SetInheritedBindingContext(this, _parent?.BindingContext);
                TreeChanged(this, _parent != null && (_parent is Window || _parent._inWindow));
                OnParentSet();
                ParentChanged?.Invoke(this, EventArgs.Empty);
                OnParentChanged();
            }
        }

        // Not MAUI: the element's direct children (content, children, item views...); containers override it.
        public virtual IEnumerable<Element> ChildElements() => Array.Empty<Element>();

        internal static void SetParent(Element? child, Element? parent) { if (child != null) child.Parent = parent; }
        internal static void ClearParent(Element? child, Element parent) { if (child != null && child.Parent == parent) child.Parent = null; }

        public IElementHandler? Handler
        {
            get => _handler;
            set
            {
                if (_handler == value) return;
                var old = _handler;
                HandlerChanging?.Invoke(this, new HandlerChangingEventArgs(old, value));
                OnHandlerChanging(new HandlerChangingEventArgs(old, value));
                _handler = value;
                HandlerChanged?.Invoke(this, EventArgs.Empty);
                OnHandlerChanged();
            }
        }

        protected virtual void OnHandlerChanging(HandlerChangingEventArgs args) { }
        protected virtual void OnHandlerChanged() { }
        protected virtual void OnParentSet() { }
        protected virtual void OnParentChanging(ParentChangingEventArgs args) { }
        protected virtual void OnParentChanged() { }

        // Re-evaluate everything that depends on the ancestry, for this element and its subtree.
        static void TreeChanged(Element e, bool inWindow)
        {
            foreach (var src in e.Sources()) src.OnTreeChanged();
            if (e is StyleableElement se) se.RefreshImplicitStyle();
            if (e._inWindow != inWindow)
            {
                e._inWindow = inWindow;
                e.OnWindowAttachmentChanged(inWindow);
            }
            foreach (var c in e.ChildElements().ToList()) if (c != null && c.Parent == e) TreeChanged(c, inWindow || e is Window);
        }

        internal virtual void OnWindowAttachmentChanged(bool attached)
        {
            if (attached) UiLoop.Defer(() => { if (_inWindow) { Handler ??= new HeadlessHandler(this); OnLoadedCore(); } });
            else UiLoop.Defer(() => { if (!_inWindow) OnUnloadedCore(); });
        }

        internal virtual void OnLoadedCore() { }
        internal virtual void OnUnloadedCore() { }

        internal void PropagateBindingContext()
        {
            var ctx = BindingContext;
            foreach (var c in ChildElements().ToList()) if (c != null) SetInheritedBindingContext(c, ctx);
        }

        // Called after a child is added by containers that do not parent it (kept for symmetry).
        internal void OnChildAddedInternal(Element child) => SetParent(child, this);

        public object? FindByName(string name)
        {
            for (Element? e = this; e != null; e = e._parent)
            {
                var scope = NameScope.GetNameScope(e);
                if (scope != null) return scope.FindByName(name);
            }
            return null;
        }

        // Resource lookup: own dictionaries up the tree, then the application.
        internal bool TryGetResource(string key, out object? value)
        {
            for (Element? e = this; e != null; e = e._parent)
                if (e._resources != null && e._resources.TryGetValue(key, out value)) return true;
            var app = Application.Current;
            if (app != null && app._resources != null && !IsAncestorOrSelf(app) && app._resources.TryGetValue(key, out value)) return true;
            value = null; return false;
        }

        bool IsAncestorOrSelf(Element a) { for (Element? e = this; e != null; e = e._parent) if (e == a) return true; return false; }


        internal void ResourcesChangedInSubtree()
        {
            foreach (var src in Sources()) if (src is DynamicResourceSource d) d.OnTreeChanged();
            if (this is StyleableElement se) se.RefreshImplicitStyle();
            foreach (var c in ChildElements().ToList()) if (c != null) c.ResourcesChangedInSubtree();
        }

        IReadOnlyList<IVisualTreeElement> IVisualTreeElement.GetVisualChildren() => ChildElements().Where(c => c != null).Cast<IVisualTreeElement>().ToList();
        IVisualTreeElement? IVisualTreeElement.GetVisualParent() => _parent;
    }

    public partial class ParentChangingEventArgs : EventArgs
    {
        public ParentChangingEventArgs(Element? oldParent, Element? newParent) { OldParent = oldParent; NewParent = newParent; }
        public Element? OldParent { get; }
        public Element? NewParent { get; }
    }

    public partial class HandlerChangingEventArgs : EventArgs
    {
        public HandlerChangingEventArgs(IElementHandler? oldHandler, IElementHandler? newHandler) { OldHandler = oldHandler; NewHandler = newHandler; }
        public IElementHandler? OldHandler { get; }
        public IElementHandler? NewHandler { get; }
    }

    public partial class NavigableElement : StyleableElement
    {
        public INavigation Navigation => NavigationProxy.For(this);
    }

    internal sealed class DynamicResourceSource : ValueSource
    {
        readonly string _key;
        public DynamicResourceSource(string key) => _key = key;
        public override void Attach() => OnTreeChanged();
        public override void Detach() { }
        public override void OnTreeChanged()
        {
            if (Target is Element e && e.TryGetResource(_key, out var v)) Push(v);
            else if (Target is not Element && Application.Current?.Resources.TryGetValue(_key, out var av) == true) Push(av);
        }
    }
}
