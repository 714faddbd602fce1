// Stand-in: MAUI hosting (MauiApp, MauiAppBuilder, fonts, lifecycle events, UseMauiApp) — headless replacement for MAUI, not MAUI itself.
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Maui.Hosting
{
    public sealed partial class MauiApp : IDisposable, IAsyncDisposable
    {
        readonly ServiceProvider _services;
        internal MauiApp(ServiceProvider services, Type? applicationType) { _services = services; ApplicationType = applicationType; }
        public IServiceProvider Services => _services;
        /// <summary>Not MAUI: the type given to UseMauiApp, resolved by the host at launch.</summary>
        internal Type? ApplicationType { get; }
        /// <summary>
        /// The useDefaults argument is ignored and the builder starts empty; in MAUI, true
        /// registers the default services and handlers.
        /// </summary>
        public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();
        public void Dispose() => _services.Dispose();
        public ValueTask DisposeAsync() => _services.DisposeAsync();
    }

    public sealed partial class MauiAppBuilder
    {
        internal MauiAppBuilder() { }
        public IServiceCollection Services { get; } = new ServiceCollection();
        internal Type? ApplicationType { get; set; }
        internal FontCollection Fonts { get; } = new();
        internal List<Action<Microsoft.Maui.LifecycleEvents.ILifecycleBuilder>> LifecycleEvents { get; } = new();
        public MauiApp Build()
        {
            Services.AddSingleton<Microsoft.Maui.IFontCollection>(Fonts);
            return new MauiApp(Services.BuildServiceProvider(), ApplicationType);
        }
    }

    public static partial class FontsMauiAppBuilderExtensions
    {
        /// <summary>Fonts are recorded (no text is drawn headless).</summary>
        public static MauiAppBuilder ConfigureFonts(this MauiAppBuilder builder, Action<Microsoft.Maui.IFontCollection>? configureDelegate)
        {
            configureDelegate?.Invoke(builder.Fonts);
            return builder;
        }
    }
}

namespace Microsoft.Maui
{
    public partial record FontDescriptor(string Filename, string? Alias);
    public partial interface IFontCollection : IList<FontDescriptor> { }
    internal sealed class FontCollection : List<FontDescriptor>, IFontCollection { }

    public static partial class FontCollectionExtensions
    {
        public static IFontCollection AddFont(this IFontCollection fontCollection, string filename, string? alias = null)
        {
            fontCollection.Add(new FontDescriptor(filename, alias));
            return fontCollection;
        }
    }
}

namespace Microsoft.Maui.LifecycleEvents
{
    public partial interface ILifecycleBuilder { void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate; }

    sealed class LifecycleBuilder : ILifecycleBuilder
    {
        public readonly List<(string Name, Delegate Action)> Events = new();
        public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => Events.Add((eventName, action));
    }

    public static partial class LifecycleEventsMauiAppBuilderExtensions
    {
        /// <summary>Lifecycle events are stored and ignored: there is no platform window to raise them.</summary>
        public static Microsoft.Maui.Hosting.MauiAppBuilder ConfigureLifecycleEvents(this Microsoft.Maui.Hosting.MauiAppBuilder builder, Action<ILifecycleBuilder>? configureDelegate)
        {
            // The delegate runs once against a throwaway LifecycleBuilder, so whatever it
            // registers is dropped; in MAUI those handlers are kept and raised on platform
            // lifecycle events.
            if (configureDelegate != null) { builder.LifecycleEvents.Add(configureDelegate); configureDelegate(new LifecycleBuilder()); }
            return builder;
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    public static partial class AppHostBuilderExtensions
    {
        /// <summary>Registers the MAUI application class; the host resolves it at launch and opens its window.</summary>
        public static Microsoft.Maui.Hosting.MauiAppBuilder UseMauiApp<TApp>(this Microsoft.Maui.Hosting.MauiAppBuilder builder) where TApp : class
        {
            // TApp is registered under its own type, not as IApplication as MAUI does; Launch
            // finds it later through ApplicationType.
            builder.Services.AddSingleton<TApp>();
            builder.ApplicationType = typeof(TApp);
            return builder;
        }

        public static Microsoft.Maui.Hosting.MauiAppBuilder UseMauiApp<TApp>(this Microsoft.Maui.Hosting.MauiAppBuilder builder, Func<IServiceProvider, TApp> implementationFactory) where TApp : class
        {
            builder.Services.AddSingleton(implementationFactory);
            builder.ApplicationType = typeof(TApp);
            return builder;
        }
    }
}
