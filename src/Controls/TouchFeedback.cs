using Microsoft.Maui.Devices;

namespace Seltabex.Display.Controls;

/// <summary>
/// Fire a short haptic tick on interactive elements so the glanceable UI feels responsive.
/// Does nothing on devices without haptic support.
/// </summary>
static class TouchFeedback
{
    public static void Tick()
    {
        // Swallows any haptic exception so feedback can never break the tap handler.
        try
        {
            if (HapticFeedback.Default.IsSupported)
                HapticFeedback.Default.Perform(HapticFeedbackType.Click);
        }
        catch { }
    }
}
