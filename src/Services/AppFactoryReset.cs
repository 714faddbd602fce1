namespace Seltabex.Display.Services;


public static class AppFactoryReset
{
    /// <summary>Sletter alle gemte indstillinger, så appen starter på ny.</summary>
    public static void ClearEverything()
    {
        try
        {
            Microsoft.Maui.Storage.Preferences.Default.Clear();
        }
        catch
        {
        }
    }

    /// <summary>Beder Windows om at genstarte appen; <c>true</c> når genstarten er sat i gang.</summary>
    public static bool Restart()
    {
#if WINDOWS
        try
        {
            return Microsoft.Windows.AppLifecycle.AppInstance.Restart(
                string.Empty) == Windows.ApplicationModel.Core.AppRestartFailureReason.RestartPending;
        }
        catch
        {
            return false;
        }
#else
        return false;
#endif
    }
}
