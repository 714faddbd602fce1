using Microsoft.Maui.Devices;

namespace Seltabex.Display.Services;

/// <summary>
/// Nattetilstand til mørke omgivelser. Slås til og fra med Set; Changed
/// fortæller UI'et om ændringen.
/// </summary>
public static class NightMode
{
    /// <summary>
    /// Only Set changes this value.
    /// </summary>
    public static bool IsOn { get; private set; }

    /// <summary>Kortet farves selv på alle platforme undtagen Android.</summary>
    public static bool MapShouldTint
        => DeviceInfo.Platform != DevicePlatform.Android;

    /// <summary>Overlay bruges på alle platforme undtagen Android.</summary>
    public static bool UsesOverlay
        => DeviceInfo.Platform != DevicePlatform.Android;

    /// <summary>Udløses, når nattetilstanden ændres.</summary>
    public static event EventHandler? Changed;

    public static void Set(bool on)
    {
        // IsOn is assigned before Changed fires, so handlers read the new value. Changed fires
        // even when the value is unchanged.
        IsOn = on;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
