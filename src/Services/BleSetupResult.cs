using System.Text.Json.Nodes;

namespace Seltabex.Display.Services;

/// <summary>
/// Hvor en boks står efter opsætningen over bluetooth: på et wifi (Mode "client", med Ssid og Ip)
/// eller kun med sit eget hotspot, som appen så kan forbinde til med koden.
/// </summary>
public sealed record BleSetupResult(
    string BoxName, string Mode, string? Ssid, string? Ip, bool HasInternet,
    string HotspotSsid, string? HotspotPassword, bool Activated)
{
    /// <summary>
    /// Læser boksens status-svar. Hotspottets kode kommer forseglet og åbnes med samtalens nøgle;
    /// mangler den, bruges koden fra mærkaten.
    /// </summary>
    public static BleSetupResult? FromStatus(string boxName, JsonNode? status, SeltabexBleSession session, string? code = null)
    {
        // A missing status gives no result at all rather than a result full of defaults.
        if (status is null) return null;
        var wifi = status["wifi"];
        var hotspot = status["hotspot"];
        // If the password is missing or Unseal yields null, the sticker code is used instead.
        var sealedPassword = hotspot?["password"]?.GetValue<string>();
        // HasInternet is true when either the wifi or the cellular link reports cloud access. The
        // hotspot SSID falls back to the box name.
        return new BleSetupResult(
            boxName,
            wifi?["mode"]?.GetValue<string>() ?? "none",
            wifi?["ssid"]?.GetValue<string>(),
            wifi?["ip"]?.GetValue<string>(),
            wifi?["cloud"]?.GetValue<bool>() == true || status["cellular"]?["cloud"]?.GetValue<bool>() == true,
            hotspot?["ssid"]?.GetValue<string>() ?? boxName,
            (sealedPassword is null ? null : session.Unseal(sealedPassword)) ?? code,
            status["activated"]?.GetValue<bool>() == true);
    }
}
