using System;
using System.Linq;

namespace Seltabex.Display.Services;

/// <summary>
/// Who is on the other end of the current connection: the boat name and the device name.
///
/// Either or both may be null.
/// </summary>
public static class ConnectionIdentity
{
    /// <summary>
    /// Raised when the boat or device name changes.
    /// </summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// The connected boat's name.
    /// </summary>
    public static string? BoatName { get; private set; }

    /// <summary>
    /// The connected device's name.
    /// </summary>
    public static string? DeviceName { get; private set; }

    /// <summary>
    /// Set by whichever transport connects.
    /// Blank values are stored as null.
    /// </summary>
    public static void Set(string? boatName, string? deviceName)
    {
        boatName = string.IsNullOrWhiteSpace(boatName) ? null : boatName.Trim();
        deviceName = string.IsNullOrWhiteSpace(deviceName) ? null : deviceName.Trim();

        // Compared after trimming, so setting the same names with other padding, or blank for
        // null, raises nothing.
        if (boatName == BoatName && deviceName == DeviceName)
            return;

        // Both names are stored before Changed fires, so handlers reading Text see the new pair.
        BoatName = boatName;
        DeviceName = deviceName;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// The boat name and the device name joined, with whichever of the two isn't known yet simply omitted.
    /// </summary>
    public static string Text =>
        string.Join(" · ", new[] { BoatName, DeviceName }.Where(s => s is not null));
}
