using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;

namespace Seltabex.Display.Services;

/// <summary>
/// Finds and joins a box's own Wi-Fi network.
/// </summary>
public static class SeltabexHotspot
{
    /// <summary>The networks a box brings up have a name beginning with this.</summary>
    public const string SsidPrefix = "SELTABEX-";

    /// <summary>Whether this device can scan and join a network by itself. Android only.</summary>
    public static bool CanScan => DeviceInfo.Platform == DevicePlatform.Android;

    /// <summary>Whether this device is currently on a box's own network.</summary>
    public static bool IsOnSeltabexHotspot()
    {
        // Enumerating interfaces can throw on some platforms. Any failure counts as not being on a
        // box's network.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 is checked. Its GetAddressBytes gives 4 bytes, so reading b[0] and
                    // b[1] stays in range.
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var b = unicast.Address.GetAddressBytes();
                    if (b[0] == 10 && b[1] == 42) return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>Whether the network lets traffic through freely: neither gone nor held by a sign-in page.</summary>
    public static bool InternetIsFree() =>
        Connectivity.Current.NetworkAccess is NetworkAccess.Internet or NetworkAccess.Local;

    /// <summary>Looks for a box's network and returns its name; here there is nothing to find.</summary>
    public static async Task<string?> FindAsync(bool askPermission = true)
    {
        await Task.CompletedTask;
        return null;
    }

    /// <summary>Copies the password to the clipboard and opens the Wi-Fi settings,
    /// where the box's network must be picked by hand.</summary>
    public static async Task JoinAsync(string ssid, string password)
    {
        if (!string.IsNullOrWhiteSpace(password))
        {
            // A clipboard failure is swallowed so the Wi-Fi settings still open.
            try { await Clipboard.Default.SetTextAsync(password); } catch { }
        }
        OpenWifiSettings();
    }

    public static void SaveNetworkOnTablet(string ssid, string password) { }

    public static void OpenWifiSettings()
    {
        // ms-settings:network-wifi is the Windows Settings page for Wi-Fi.
        try { Microsoft.Maui.ApplicationModel.Launcher.OpenAsync("ms-settings:network-wifi"); } catch { }
    }
}
