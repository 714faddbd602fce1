using System.Security.Cryptography;
using System.Text;

namespace Seltabex.Shared;

/// <summary>
/// Koden på boksens mærkat: 12 tegn (a-z, 0-9), skrevet i tre grupper á fire. Den er kode til boksens
/// hotspot og til bluetooth. Boksens navn (SELTABEX-xxxx) er afledt af koden, så en forkert
/// indtastet kode kendes uden at spørge boksen.
/// </summary>
public static class HotspotCode
{
    private const string Prefix = "SELTABEX-";

    /// <summary>Koden med kun små bogstaver og cifre; <see langword="null"/> hvis det ikke er 12 tegn.</summary>
    public static string? Normalize(string? text)
    {
        var clean = new string((text ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return clean.Length == 12 ? clean : null;
    }

    /// <summary>Som på mærkaten: "abcd-efgh-ijkl". Det er også hotspottets wifi-kode.</summary>
    public static string Format(string code)
    {
        var c = Normalize(code) ?? code;
        return c.Length == 12 ? $"{c[..4]}-{c[4..8]}-{c[8..]}" : c;
    }

    /// <summary>Hører koden til boksen med dette navn (= hotspottets ssid)?</summary>
    public static bool IsValid(string ssid, string code)
    {
        if (Normalize(code) is not { } c || !ssid.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("seltabex-hotspot|" + c));
        return string.Equals(ssid[Prefix.Length..], Convert.ToHexString(hash, 0, 2), StringComparison.OrdinalIgnoreCase);
    }
}
