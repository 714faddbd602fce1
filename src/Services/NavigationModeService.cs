using Seltabex.Shared;

namespace Seltabex.Display.Services;

/// <summary>
/// Holder pc'en vågen, mens der sejles: så søvn og strømsparetilstand
/// ikke lukker kortet eller radaren ned midt i en passage.
///
/// Sejlads tælles, når hastigheden over grunden er over 2 knob, og
/// slutter først ti minutter efter sidste gang over – eller senere, så
/// længe der er aktive alarmer.
/// </summary>
public sealed class NavigationModeService
{
    private const double StartKnots = 2d;

    /// <summary>Hvor længe båden skal have ligget under fartgrænsen, før
    /// navigationstilstanden slipper.</summary>
    private static readonly TimeSpan StopAfter = TimeSpan.FromMinutes(10);

    private readonly LiveDataStore _store;
    private bool _active;
    private DateTime _lastUnderwayUtc = DateTime.MinValue;

    public NavigationModeService(LiveDataStore store)
    {
        _store = store;
        // Alle pakker kommer på baggrundstråden.
        _store.Updated += (_, _) => MainThread.BeginInvokeOnMainThread(Check);
        // Aktive alarmer holder tilstanden, også uden nye fartdata.
        _store.AlarmsUpdated += (_, _) => MainThread.BeginInvokeOnMainThread(Check);
    }

    /// <summary>Sejladstilstand er aktiv.</summary>
    public bool IsActive => _active;

    private void Check()
    {
        var now = DateTime.UtcNow;
        if (_store.Speed?.SpeedOverGroundKnots is double speed
            && speed > StartKnots)
        {
            _lastUnderwayUtc = now;
        }

        var want = now - _lastUnderwayUtc < StopAfter || _active && _store.ActiveAlarms.Count > 0;
        if (want == _active) return;

        _active = want;
        DebugLog.Write("Navigation", want
            ? "til (over 2 kn)"
            : "fra (under 2 kn i 10 min)");
        NavigationModePlatform.SetActive(want);
    }
}

/// <summary>
/// Selve håndhævelsen: Windows bedes holde systemet vågent
/// (SetThreadExecutionState).
/// </summary>
public static class NavigationModePlatform
{
    /// <summary>Sejladstilstand fra NavigationModeService.</summary>
    public static bool NavigationOn { get; private set; }

    /// <summary>Vagt med slukket skærm.</summary>
    public static bool StandbyOn { get; private set; }

    /// <summary>Noget af det, som kræver at enheden holdes vågen.</summary>
    public static bool Desired => NavigationOn || StandbyOn;

    public static void SetActive(bool on)
    {
        NavigationOn = on;
        Apply();
    }

    public static void SetStandby(bool on)
    {
        if (StandbyOn == on) return;
        StandbyOn = on;
        DebugLog.Write("Skærm", on ? "vagt med slukket skærm: til" : "vagt med slukket skærm: fra");
        Apply();
    }

    /// <summary>Anvender tilstanden igen, hvis enheden skal holdes vågen.</summary>
    public static void Reapply()
    {
        if (Desired) Apply();
    }

    private static void Apply()
    {
        try
        {
            WindowsNavigation.Apply(Desired);
        }
        catch (Exception ex)
        {
            // Funktionen virker bare ikke - kortet og skærmen må ikke gå i
            // stykker under sejlads.
            DebugLog.Write("Navigation", $"kunne ikke {(Desired ? "starte" : "stoppe")}: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static class WindowsNavigation
    {
        // Win32-værdier til SetThreadExecutionState; de er bits og lægges
        // sammen.
        private const uint EsContinuous = 0x80000000;
        private const uint EsSystemRequired = 0x00000001;

#if WINDOWS
        // Kun systemet holdes vågent; skærmen følger sine egne indstillinger.
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);
#endif

        public static void Apply(bool on)
        {
#if WINDOWS
            MainThread.BeginInvokeOnMainThread(() =>
            {
                SetThreadExecutionState(on ? EsContinuous | EsSystemRequired : EsContinuous);
            });
#endif
        }
    }
}
