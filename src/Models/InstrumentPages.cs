namespace Seltabex.Display.Models;

/// <summary>
/// Instrumentbilledets sider.
/// </summary>
public static class InstrumentPages
{
    /// <summary>
    /// Entries with exactly this Type, compared case-sensitively, are pages rather than cards.
    /// InstrumentCardIds.Ensure skips them.
    /// </summary>
    public const string PageType = "Page";

    /// <summary>Hovedsiden.</summary>
    public const string MainId = "";

    /// <summary>Farverne et kort kan få.</summary>
    public static readonly (string Key, string Hex)[] Colors =
    [
        ("", "#8A9AB8"), ("blue", "#3A6FD8"), ("teal", "#1FA39E"), ("green", "#3FAF6A"),
        ("amber", "#D99A1C"), ("red", "#D2504A"), ("purple", "#8A5CD6")
    ];

    public static bool IsPageEntry(InstrumentCardSetting c) => c.Type == PageType;

    /// <summary>Farvekoden til en nøgle; null for tom eller ukendt nøgle.</summary>
    public static string? HexFor(string? key) =>
        string.IsNullOrEmpty(key) ? null : Colors.FirstOrDefault(c => c.Key == key).Hex;
}
