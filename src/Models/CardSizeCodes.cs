/*
 * Converts between CardSize values and their short text codes, in both directions.
 */
namespace Seltabex.Display.Models;

public static class CardSizeCodes
{
    /// <summary>
    /// Any value not listed, ExtraLarge included, maps to "XL".
    /// </summary>
    public static string Code(CardSize size) => size switch
    {
        CardSize.Small => "S",
        CardSize.Medium => "M",
        CardSize.Large => "L",
        CardSize.Fill => "FILL",
        _ => "XL"
    };

    /// <summary>
    /// The code is trimmed and upper-cased first, so " xl " parses to ExtraLarge; null or an
    /// unknown code returns null.
    /// </summary>
    public static CardSize? Parse(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "S" => CardSize.Small,
        "M" => CardSize.Medium,
        "L" => CardSize.Large,
        "XL" => CardSize.ExtraLarge,
        "FILL" => CardSize.Fill,
        _ => null
    };
}
