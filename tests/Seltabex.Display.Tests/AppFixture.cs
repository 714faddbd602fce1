using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Headless;
using Microsoft.Maui.Storage;
using Seltabex.Box;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seltabex.Display.Tests;

/// <summary>Before anything reads them: the app's data folder (Preferences) in a temp folder of the test run.</summary>
static class TestEnvironment
{
    /// <summary>
    /// One folder per test process, so two runs at once never share preferences or box data.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "seltabex-tests-" + Environment.ProcessId);

    /// <summary>
    /// Runs when the test assembly loads, before any fixture or test, so the data folder is set
    /// before the first Preferences call reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }
}

/// <summary>The box stand-in on 127.0.0.1 with its own temp copy of the sample data.</summary>
public sealed class BoxFixture : IDisposable
{
    public string DataDir { get; }
    public string BaseUrl { get; }
    public WebApplication Server { get; }

    public BoxFixture()
    {
        // Eight hex digits of a new Guid keep every fixture's copy apart, so no fixture writes
        // into another's data.
        DataDir = Path.Combine(TestEnvironment.Root, "box-" + Guid.NewGuid().ToString("N")[..8]);
        CopyDir(BoxServer.SampleDir(), DataDir);
        (Server, BaseUrl) = BoxServer.Start(DataDir);
    }

    /// <summary>Replaces what the box answers on GET path.</summary>
    public void Serve(string path, string json)
    {
        var file = Path.Combine(DataDir, path + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file + ".tmp", json);   // whole, as the app may be reading it
        // Overwrite is on, so serving a path again replaces the earlier answer in one step.
        File.Move(file + ".tmp", file, true);
    }

    /// <summary>Puts the sample data's file for path back.</summary>
    public void ServeSample(string path) => Serve(path, File.ReadAllText(Path.Combine(BoxServer.SampleDir(), path + ".json")));

    /// <summary>
    /// File.Delete does not throw when the file is already gone, so removing twice is harmless.
    /// </summary>
    public void Remove(string path) => File.Delete(Path.Combine(DataDir, path + ".json"));

    public string Stored(string path) => File.ReadAllText(Path.Combine(DataDir, path + ".json"));

    public IReadOnlyList<string> Requests => Server.RequestLog().Lines.ToList();

    public void ClearRequests() => Server.RequestLog().Lines.Clear();

    /// <summary>
    /// A prefix match: "GET", "api/x" also counts "GET /api/x?key=1" and "GET /api/xyz".
    /// </summary>
    public bool Received(string method, string path) =>
        Requests.Any(l => l.StartsWith(method + " /" + path, StringComparison.OrdinalIgnoreCase));

    public void Dispose() => Server.StopAsync().GetAwaiter().GetResult();

    static void CopyDir(string from, string to)
    {
        // Replace swaps every occurrence of the source path in the name. Directories are made
        // first so the file copies below have somewhere to go.
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        // Made even when the source has no subfolders, because the loop above would then create
        // nothing.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to), true);
    }
}

/// <summary>The app started once per test run through its own chain (WinUI App → MauiProgram → App → window →
/// MainPage) against one box stand-in, with the box address stored in the settings first (no discovery).</summary>
public sealed class AppFixture : IDisposable
{
    /// <summary>
    /// Static, so the app launches only once per process. Every later AppFixture finds _app set and
    /// returns without a second box or launch.
    /// </summary>
    static readonly object Gate = new();
    static BoxFixture? _box;
    static Microsoft.Maui.MauiWinUIApplication? _app;

    public BoxFixture Box => _box!;
    public IServiceProvider Services => _app!.Services;

    public AppFixture()
    {
        lock (Gate)
        {
            if (_app != null) return;
            _box = new BoxFixture();
            Preferences.Default.Set("ApiBaseUrl", _box.BaseUrl);
            Preferences.Default.Set("RemoteBaseUrl", _box.BaseUrl); // the cloud addresses stay on this machine too
            // The loop must run before Invoke, because the app is created and launched on it.
            UiLoop.Start();
            // The WinUI host class (Platforms/Windows/App.xaml.cs), as Program.cs starts it.
            var host = typeof(Seltabex.Display.Core.Strings).Assembly.GetType("Seltabex.Display.WinUI.App", true)!;
            UiLoop.Invoke(() => { _app = (Microsoft.Maui.MauiWinUIApplication)Activator.CreateInstance(host)!; _app.Launch(); });
            // Gives startup work queued on the UI loop time to finish before any test renders.
            UiLoop.Settle(TimeSpan.FromSeconds(3));
        }
    }

    /// <summary>MainPage, the page AppShell shows.</summary>
    public Page Main => UiLoop.Invoke(() => ((Shell)Application.Current!.Windows[0].Page!).CurrentPage);

    /// <summary>MainPage's own SwitchTab (Boat, Lights, Weather, Marina, Map, Media), as its tab bar calls it.</summary>
    public void SwitchTab(string tab) => UiLoop.Invoke(() =>
    {
        var main = Main;
        // SwitchTab is private and found by name. Enum.Parse throws for a tab name the enum lacks,
        // and the match is case-sensitive.
        var m = main.GetType().GetMethod("SwitchTab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        m.Invoke(main, [Enum.Parse(m.GetParameters()[0].ParameterType, tab), true]);
    });

    public T Get<T>() where T : notnull => (T)Services.GetService(typeof(T))!;

    /// <summary>Runs the action with the box offline (the app's box address on a port where nothing listens), then
    /// points the app back at the box.</summary>
    public void WhileBoxOffline(Action action)
    {
        var api = Get<Seltabex.Display.Services.IApiClient>();
        // Read before the switch so finally can restore it, even when the action throws.
        var box = api.BaseUrl;
        UiLoop.Invoke(() => api.BaseUrl = "http://127.0.0.1:9/");
        try { action(); }
        finally { UiLoop.Invoke(() => api.BaseUrl = box); }
    }

    /// <summary>One poll of the box now, as the poller does every 2 s, and the UI updated.</summary>
    public void PollNow()
    {
        Get<Seltabex.Display.Services.DataPollingService>().RefreshNowAsync().GetAwaiter().GetResult();
        Screen();
    }

    /// <summary>Runs a host command (tap, type, pick, toggle, answer, back, screen ...) and returns the screen after it.</summary>
    public string Do(string command) => ScreenHost.Execute(command);

    /// <summary>
    /// Settles first so UI work queued by a command or poll shows in the render.
    /// </summary>
    public string Screen() { UiLoop.Settle(TimeSpan.FromSeconds(2)); return ScreenHost.Render(); }

    /// <summary>The screen once it shows the text (box answers and timers come off the UI loop), at most ~6 s.</summary>
    public string ScreenWith(string text, double seconds = 6)
    {
        var screen = Screen();
        // Each Screen() may itself settle for up to 2 s, so the wait can run past the deadline by
        // one render.
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !screen.Contains(text) && DateTime.UtcNow < until; screen = Screen()) Thread.Sleep(50);
        return screen;
    }

    /// <summary>Waits (polling every 50 ms) until the condition holds, at most ~6 s.</summary>
    public static bool Eventually(Func<bool> condition, double seconds = 6)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < until;) Thread.Sleep(50);
        // The condition is checked once more after the deadline, so a last-moment success counts.
        // A timeout returns false and does not throw.
        return condition();
    }

    /// <summary>What the stand-ins print (the launcher opening an address ...) while the action runs and the UI settles.</summary>
    public static string Printed(Action action)
    {
        // Console.Out is process-wide. This works because the assembly disables test
        // parallelization, so no other test's output lands in the capture.
        var before = Console.Out; var printed = new StringWriter();
        Console.SetOut(printed);
        try { action(); UiLoop.Settle(TimeSpan.FromSeconds(1)); } finally { Console.SetOut(before); }
        return printed.ToString();
    }

    /// <summary>Opens a page the way MainPage does (modal in a NavigationPage) and lets it load.</summary>
    public string Open(Page page)
    {
        // Pushed on the UI loop; the test thread blocks until the push completes.
        UiLoop.InvokeAsync(() => Application.Current!.Windows[0].Page!.Navigation.PushModalAsync(new NavigationPage(page))).GetAwaiter().GetResult();
        return Screen();
    }

    /// <summary>
    /// Where each lent tab came from, so CloseModals can put it back.
    /// </summary>
    readonly List<(Element Host, View Tab)> _lent = [];

    /// <summary>Opens one of MainPage's tabs or overlays (the app's own view, e.g. Get&lt;MapPage&gt;()) on a page above
    /// the licence gate, which covers MainPage; CloseModals hands it back to its host (or grid) in MainPage.</summary>
    public string OpenTab(View tab)
    {
        UiLoop.Invoke(() =>
        {
            // A view has one parent, so a ContentView host gives up its content before the tab
            // becomes the new page's content.
            if (tab.Parent is ContentView host) { _lent.Add((host, tab)); host.Content = null; }
            else if (tab.Parent is Layout layout) _lent.Add((layout, tab));
        });
        return Open(new ContentPage { Content = tab });
    }

    /// <summary>Closes every modal page and dialog the tests opened and gives lent tabs back to MainPage.</summary>
    public void CloseModals()
    {
        UiLoop.InvokeAsync(async () =>
        {
            var nav = Application.Current!.Windows[0].Page!.Navigation;
            while (nav.ModalStack.Count > 0) await nav.PopModalAsync();
            DialogHost.Open.Clear();
            foreach (var (host, tab) in _lent)
            {
                // Detached from the temporary page first, so the tab can take its old parent back.
                if (tab.Parent is ContentPage page) page.Content = null;
                if (host is ContentView view) view.Content = tab; else tab.Parent = host;
            }
            _lent.Clear();
        }).GetAwaiter().GetResult();
        UiLoop.Settle(TimeSpan.FromSeconds(1));
    }

    public void Dispose() { }
}

/// <summary>
/// The name "app" ties test classes marked [Collection("app")] to one shared AppFixture.
/// </summary>
[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture> { }
