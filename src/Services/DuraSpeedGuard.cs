/*
 * Holds a static Restored event, which RaiseRestored fires when any handler is attached.
 */
namespace Seltabex.Display.Services;

public static class DuraSpeedGuard
{
    public static event Action? Restored;

    static void RaiseRestored() => Restored?.Invoke();
}
