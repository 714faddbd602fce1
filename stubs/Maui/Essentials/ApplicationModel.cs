// Stand-in: Essentials application model (MainThread, AppInfo, AppTheme, Launcher, Browser, Permissions) — headless replacement for MAUI, not MAUI itself.
using Microsoft.Maui.Headless;

namespace Microsoft.Maui.ApplicationModel;

public enum AppTheme { Unspecified, Light, Dark }
public enum AppPackagingModel { Packaged, Unpackaged }

/// <summary>Posts to the headless UI loop; like MAUI, work asked for on the main thread runs at once.</summary>
public static partial class MainThread
{
    public static bool IsMainThread => UiLoop.IsUiThread;

    public static void BeginInvokeOnMainThread(Action action)
    {
        if (IsMainThread) action(); else Post(action);
    }

    static void Post(Action action) { UiLoop.Start(); UiLoop.Post(action); }

    public static Task InvokeOnMainThreadAsync(Action action) =>
        InvokeOnMainThreadAsync(() => { action(); return true; });

    public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
    {
        if (IsMainThread) { try { return Task.FromResult(func()); } catch (Exception e) { return Task.FromException<T>(e); } }
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() => { try { tcs.SetResult(func()); } catch (Exception e) { tcs.SetException(e); } });
        return tcs.Task;
    }

    public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) =>
        InvokeOnMainThreadAsync(async () => { await funcTask(); return true; });

    public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask) =>
        InvokeOnMainThreadAsync<Task<T>>(() => funcTask()).Unwrap();

    public static Task<SynchronizationContext> GetMainThreadSynchronizationContextAsync() =>
        InvokeOnMainThreadAsync(() => SynchronizationContext.Current!);
}

public partial interface IAppInfo
{
    string PackageName { get; }
    string Name { get; }
    string VersionString { get; }
    Version Version { get; }
    string BuildString { get; }
    AppTheme RequestedTheme { get; }
    AppPackagingModel PackagingModel { get; }
    void ShowSettingsUI();
}

public static partial class AppInfo
{
    sealed class Impl : IAppInfo
    {
        /// <summary>
        /// Every value here is fixed in this stub, including RequestedTheme, which is always Light,
        /// whereas MAUI reads these from the app's package data and the system theme.
        /// </summary>
        public string PackageName => "com.seltabex.display";
        public string Name => "Seltabex Display";
        public string VersionString => "1.0.0";
        public Version Version => new(1, 0, 0);
        public string BuildString => "1";
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        /// <summary>
        /// This only prints a line, where MAUI opens the app's settings page.
        /// </summary>
        public void ShowSettingsUI() => Console.WriteLine("[appinfo] show settings");
    }
    public static IAppInfo Current { get; } = new Impl();
    public static string PackageName => Current.PackageName;
    public static string Name => Current.Name;
    public static string VersionString => Current.VersionString;
    public static Version Version => Current.Version;
    public static string BuildString => Current.BuildString;
    public static AppTheme RequestedTheme => Current.RequestedTheme;
    public static void ShowSettingsUI() => Current.ShowSettingsUI();
}

public partial interface ILauncher
{
    Task<bool> CanOpenAsync(Uri uri);
    Task<bool> OpenAsync(Uri uri);
    Task<bool> TryOpenAsync(Uri uri);
}

public static partial class Launcher
{
    sealed class Impl : ILauncher
    {
        /// <summary>
        /// CanOpenAsync always answers true, and OpenAsync only prints the URI and reports true,
        /// unlike MAUI, which asks the system whether an app can handle the URI and then launches
        /// it.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
        public Task<bool> OpenAsync(Uri uri) { Console.WriteLine($"[launcher] open {uri}"); return Task.FromResult(true); }
        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
    }
    public static ILauncher Default { get; } = new Impl();
    public static Task<bool> CanOpenAsync(string uri) => Default.CanOpenAsync(new Uri(uri));
    public static Task<bool> CanOpenAsync(Uri uri) => Default.CanOpenAsync(uri);
    public static Task<bool> OpenAsync(string uri) => Default.OpenAsync(new Uri(uri));
    public static Task<bool> OpenAsync(Uri uri) => Default.OpenAsync(uri);
    public static Task<bool> TryOpenAsync(string uri) => Default.TryOpenAsync(new Uri(uri));
    public static Task<bool> TryOpenAsync(Uri uri) => Default.TryOpenAsync(uri);
}

public enum BrowserLaunchMode { SystemPreferred, External }

public partial class BrowserLaunchOptions
{
    public BrowserLaunchMode LaunchMode { get; set; } = BrowserLaunchMode.SystemPreferred;
    public Microsoft.Maui.Graphics.Color? PreferredToolbarColor { get; set; }
    public Microsoft.Maui.Graphics.Color? PreferredControlColor { get; set; }
}

public partial interface IBrowser
{
    Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options);
}

public static partial class Browser
{
    sealed class Impl : IBrowser
    {
        public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
        {
            // This only prints the URI and launch mode and reports true, and it ignores the
            // toolbar and control colors. No browser opens, as one would in MAUI.
            Console.WriteLine($"[browser] open {uri} ({options.LaunchMode})");
            return Task.FromResult(true);
        }
    }
    public static IBrowser Default { get; } = new Impl();
    public static Task<bool> OpenAsync(string uri) => Default.OpenAsync(uri);
    public static Task<bool> OpenAsync(string uri, BrowserLaunchMode launchMode) => Default.OpenAsync(uri, launchMode);
    public static Task<bool> OpenAsync(string uri, BrowserLaunchOptions options) => Default.OpenAsync(uri, options);
    public static Task<bool> OpenAsync(Uri uri) => Default.OpenAsync(uri);
    public static Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode) => Default.OpenAsync(uri, launchMode);
    public static Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options) => Default.OpenAsync(uri, options);
}

public static partial class BrowserExtensions
{
    public static Task<bool> OpenAsync(this IBrowser browser, string uri) => browser.OpenAsync(new Uri(uri), new BrowserLaunchOptions());
    public static Task<bool> OpenAsync(this IBrowser browser, string uri, BrowserLaunchMode launchMode) =>
        browser.OpenAsync(new Uri(uri), new BrowserLaunchOptions { LaunchMode = launchMode });
    public static Task<bool> OpenAsync(this IBrowser browser, string uri, BrowserLaunchOptions options) => browser.OpenAsync(new Uri(uri), options);
    public static Task<bool> OpenAsync(this IBrowser browser, Uri uri) => browser.OpenAsync(uri, new BrowserLaunchOptions());
    public static Task<bool> OpenAsync(this IBrowser browser, Uri uri, BrowserLaunchMode launchMode) =>
        browser.OpenAsync(uri, new BrowserLaunchOptions { LaunchMode = launchMode });
}

public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted, Limited }

public partial class PermissionException : UnauthorizedAccessException
{
    public PermissionException(string message) : base(message) { }
}

/// <summary>Every permission is granted on the kiosk.</summary>
public static partial class Permissions
{
    public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
        new TPermission().CheckStatusAsync();
    public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
        new TPermission().RequestAsync();
    public static bool ShouldShowRationale<TPermission>() where TPermission : BasePermission, new() =>
        new TPermission().ShouldShowRationale();

    public abstract partial class BasePermission
    {
        public virtual Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(PermissionStatus.Granted);
        public virtual Task<PermissionStatus> RequestAsync() => Task.FromResult(PermissionStatus.Granted);
        /// <summary>
        /// This is empty here, unlike MAUI, where it throws PermissionException when the permission
        /// is not declared in the app's manifest.
        /// </summary>
        public virtual void EnsureDeclared() { }
        public virtual bool ShouldShowRationale() => false;
    }
    public partial class BasePlatformPermission : BasePermission { }
    public partial class Bluetooth : BasePlatformPermission { }
    public partial class Camera : BasePlatformPermission { }
    public partial class LocationWhenInUse : BasePlatformPermission { }
    public partial class LocationAlways : BasePlatformPermission { }
    public partial class StorageRead : BasePlatformPermission { }
    public partial class StorageWrite : BasePlatformPermission { }
}
