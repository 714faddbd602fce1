namespace Seltabex.Display.Services;

/// <summary>
/// Skærmens strøm på Windows-tavlen: sluk, dæmp og tænd. Andre steder kan skærmen ikke
/// slukkes herfra (IsSupported = false); så dækker MainPage den med et sort overlay.
/// </summary>
public static class ScreenPower
{
#if WINDOWS
    private const int HwndBroadcast = 0xFFFF, WmSysCommand = 0x0112, ScMonitorPower = 0xF170;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern void mouse_event(int flags, int dx, int dy, int data, IntPtr extra);

    public static bool IsSupported => true;
#else
    public static bool IsSupported => false;
#endif

    /// <summary>Dæmpet (det sorte overlay er fremme).</summary>
    public static bool IsDimmed { get; private set; }

    public static Task<bool> TryTurnOffAsync()
    {
#if WINDOWS
        // 2 = sluk skærmen; det sker i baggrunden, så UI-tråden ikke venter.
        return Task.Run(() => { SendMessage(HwndBroadcast, WmSysCommand, ScMonitorPower, 2); return true; });
#else
        return Task.FromResult(false);
#endif
    }

    public static void SetDimmed(bool dimmed) => IsDimmed = dimmed;

    public static void WakeUp()
    {
        IsDimmed = false;
#if WINDOWS
        // En lille musebevægelse tænder skærmen igen.
        mouse_event(0x0001, 0, 1, 0, IntPtr.Zero);
        mouse_event(0x0001, 0, -1, 0, IntPtr.Zero);
#endif
    }
}
