// Stand-in: MAUI handlers and platform glue (IPlatformApplication, handler mappers, disconnect policy) — headless replacement for MAUI, not MAUI itself.
namespace Microsoft.Maui
{
    public partial interface IPlatformApplication
    {
        static IPlatformApplication? Current { get; set; }
        IServiceProvider Services { get; }
        Microsoft.Maui.Controls.Application Application { get; }
    }

    public partial interface IMauiContext { IServiceProvider Services { get; } }

    public partial class MauiContext : IMauiContext
    {
        public MauiContext(IServiceProvider services) => Services = services;
        public IServiceProvider Services { get; }
    }

    public partial interface IElementHandler
    {
        /// <summary>Headless: every handler shares the app's services (the handler itself is Core's HeadlessHandler).</summary>
        IMauiContext? MauiContext => IPlatformApplication.Current is { } app ? new MauiContext(app.Services) : null;
    }

    public partial interface IPropertyMapper { IEnumerable<string> GetKeys(); }

    /// <summary>Mapping actions are stored and never run: no platform view exists to apply them to.</summary>
    public partial class PropertyMapper<TVirtualView, TViewHandler> : IPropertyMapper
    {
        readonly Dictionary<string, List<Delegate>> _map = new();
        void Store(string key, Delegate action) { if (!_map.TryGetValue(key, out var l)) _map[key] = l = new(); l.Add(action); }
        public IEnumerable<string> GetKeys() => _map.Keys;
        public void Add(string key, Action<TViewHandler, TVirtualView> method) => Store(key, method);
        public void AppendToMapping(string key, Action<TViewHandler, TVirtualView> method) => Store(key, method);
        public void PrependToMapping(string key, Action<TViewHandler, TVirtualView> method) => Store(key, method);
        public void ModifyMapping(string key, Action<TViewHandler, TVirtualView, Action<IElementHandler, IElement>?> method) => Store(key, method);
    }
}

namespace Microsoft.Maui.Handlers
{
    /// <summary>Headless: there is no platform view behind a handler, so PlatformView is always null.</summary>
    public abstract partial class ViewHandler : IViewHandler
    {
        public object? PlatformView => null;
        public object? ContainerView => null;
        public bool HasContainer { get; set; }
        public IElement? VirtualView { get; protected set; }
        public virtual void DisconnectHandler() => VirtualView = null;
    }

    public partial class EntryHandler : ViewHandler { public static PropertyMapper<IView, EntryHandler> Mapper { get; } = new(); }
    public partial class EditorHandler : ViewHandler { public static PropertyMapper<IView, EditorHandler> Mapper { get; } = new(); }
    public partial class SearchBarHandler : ViewHandler { public static PropertyMapper<IView, SearchBarHandler> Mapper { get; } = new(); }
    public partial class PickerHandler : ViewHandler { public static PropertyMapper<IView, PickerHandler> Mapper { get; } = new(); }
}

namespace Microsoft.Maui.Platform
{
    /// <summary>MAUI's namespace of platform helpers; the app imports it without using anything from it.</summary>
    public static partial class ElementExtensions { }
}

namespace Microsoft.Maui.Controls
{
    public static partial class HandlerProperties
    {
        public static readonly BindableProperty DisconnectPolicyProperty = BindableProperty.CreateAttached(
            "DisconnectPolicy", typeof(HandlerDisconnectPolicy), typeof(HandlerProperties), HandlerDisconnectPolicy.Automatic);
        public static HandlerDisconnectPolicy GetDisconnectPolicy(BindableObject target) => (HandlerDisconnectPolicy)target.GetValue(DisconnectPolicyProperty);
        public static void SetDisconnectPolicy(BindableObject target, HandlerDisconnectPolicy value) => target.SetValue(DisconnectPolicyProperty, value);
    }
}
