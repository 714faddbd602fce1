using Microsoft.Maui.Controls;

namespace Seltabex.Display.Controls;

// Suppresses the page's fullscreen toggle for a short time after any child
// control handled a press. Buttons are marked from their Pressed event, any
// other view through a PointerGestureRecognizer.
internal static class FullscreenTapGuard
{
    private static long _lastTicks;

    public static void Mark() => _lastTicks = Environment.TickCount64;
    /// <summary>
    /// Window is 1000 ms. Before any Mark, _lastTicks is zero, so this is false once system uptime
    /// passes one second.
    /// </summary>
    public static bool RecentlyHandled => Environment.TickCount64 - _lastTicks < 1000;

    public static T Guard<T>(this T view) where T : View
    {
        if (view is Button b) b.Pressed += (_, _) => Mark();
        else
        {
            var pointer = new PointerGestureRecognizer();
            pointer.PointerPressed += (_, _) => Mark();
            view.GestureRecognizers.Add(pointer);
        }
        return view;
    }
}
