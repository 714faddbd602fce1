/*
 * Starts the Windows app and hooks three crash handlers: WinUI unhandled exceptions, AppDomain
 * unhandled exceptions and unobserved task exceptions. All three append to one crash log together
 * with the tail of the in-app debug log, and the MAUI app itself is built by MauiProgram.
 */
using Microsoft.UI.Xaml;
using Seltabex.Display.Services;

namespace Seltabex.Display.WinUI;

public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
        // Sidste nødnet op mod appens egen log: uden den kan en undtagelse udenfor try/catch
        // (fx i en async void-handler) lukke appen helt stille. Sti matcher DebugLog i appens datamappe.
        UnhandledException += (_, e) => CrashLog.Write("WinUI", e.Exception, e.Message);
        // ExceptionObject may not be an Exception; in that case the log gets the "(ingen
        // undtagelse)" line in place of a stack trace.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashLog.Write("AppDomain", e.ExceptionObject as Exception, null);
        TaskScheduler.UnobservedTaskException += (_, e) => CrashLog.Write("Task", e.Exception, null);
    }
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}

internal static class CrashLog
{
    /// <summary>
    /// Stored in a Seltabex subfolder of the local application data folder; the directory is
    /// created on each write if it is missing.
    /// </summary>
    public static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seltabex", "crash.log");

    public static void Write(string source, Exception? exception, string? message)
    {
        // Every failure, including one from the debug-log snapshot, is swallowed, so writing the
        // log never throws from inside a crash handler.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var lines = new List<string>
            {
                $"===== {DateTime.Now:yyyy-MM-dd HH:mm:ss} {source} =====",
                message ?? "",
                exception?.ToString() ?? "(ingen undtagelse)",
                "--- DebugLog (sidste 60) ---",
            };
            // Only the last 60 debug lines are added, followed by a blank line that separates
            // entries.
            lines.AddRange(DebugLog.Snapshot().TakeLast(60));
            lines.Add("");
            File.AppendAllLines(FilePath, lines);
        }
        catch { }
    }
}
