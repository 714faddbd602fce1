/*
 * Immutable records carrying a card's headline value and its caption/value rows with accents.
 */
namespace Seltabex.Display.Controls;

public sealed record BusCardHero(
    string Caption,
    string Value,
    string Unit = "",
    string? Sub = null,
    double FontSize = 34);

public sealed record BusCardRow(
    string Caption,
    string Value,
    BusCardAccent Accent = BusCardAccent.None);
