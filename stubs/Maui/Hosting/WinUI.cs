// Stand-in: WinUI's Application start and MauiWinUIApplication launch — headless replacement for MAUI/WinUI, not MAUI itself.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Headless;
using Microsoft.Maui.Hosting;

namespace Microsoft.UI.Xaml
{
    public partial class ApplicationInitializationCallbackParams { }
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);
    public partial class LaunchActivatedEventArgs { public string Arguments { get; init; } = ""; }

    public partial class UnhandledExceptionEventArgs
    {
        public UnhandledExceptionEventArgs(Exception exception) { Exception = exception; Message = exception.Message; }
        public Exception Exception { get; }
        public string Message { get; }
        public bool Handled { get; set; }
    }
    public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);

    /// <summary>WinUI's application object: Start creates it and launches it; Start returns when the app ends.</summary>
    public partial class Application
    {
        public static Application Current { get; private set; } = null!;
        public Application() => Current = this;
        public event UnhandledExceptionEventHandler? UnhandledException;

        public static void Start(ApplicationInitializationCallback callback)
        {
            callback(new ApplicationInitializationCallbackParams());
            Current.OnLaunched(new LaunchActivatedEventArgs { Arguments = string.Join(' ', Environment.GetCommandLineArgs().Skip(1)) });
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }

        /// <summary>Not WinUI: raises UnhandledException; true if a handler marked it handled.</summary>
        internal bool RaiseUnhandledException(Exception exception)
        {
            var e = new UnhandledExceptionEventArgs(exception);
            UnhandledException?.Invoke(this, e);
            return e.Handled;
        }

        public void Exit() => Environment.Exit(0);
    }
}

namespace Microsoft.Maui
{
    /// <summary>The WinUI host of a MAUI app. Launch: build the MauiApp, resolve the MAUI Application, open its
    /// window, then run the text screen on stdin/stdout until end of input.</summary>
    public abstract partial class MauiWinUIApplication : Microsoft.UI.Xaml.Application, IPlatformApplication
    {
        protected abstract MauiApp CreateMauiApp();

        /// <summary>Stands in for what WinUI's XAML build generates from App.xaml (which declares nothing).</summary>
        protected void InitializeComponent() { }

        public IServiceProvider Services { get; protected set; } = null!;
        public Microsoft.Maui.Controls.Application Application { get; protected set; } = null!;

        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // WinUI raises UnhandledException for errors on the UI thread; unhandled ones are printed and the app goes on.
            UiLoop.UnhandledException += e => { if (!RaiseUnhandledException(e)) Console.Error.WriteLine("[ui] unhandled exception: " + e); };
            UiLoop.Start();
            UiLoop.Invoke(Launch);
            ScreenHost.Run(Console.In, Console.Out);
        }

        /// <summary>Not MAUI: the launch without the screen, for hosts and tests that drive ScreenHost themselves.</summary>
        public void Launch()
        {
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            IPlatformApplication.Current = this;
            Application = (Microsoft.Maui.Controls.Application)mauiApp.Services.GetRequiredService(mauiApp.ApplicationType
                ?? throw new InvalidOperationException("UseMauiApp<TApp>() was not called"));
            Application.OpenWindowHeadless();
            Application.SendStart();
        }
    }
}
