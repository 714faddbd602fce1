namespace Seltabex.Display.Controls;

/// <summary>
/// What one Bus-Data instrument prepares for its card to display.
/// <c>Hero</c> is the large value; <c>Rows</c> are Caption/Value pairs.
/// </summary>
public sealed record BusCardContent(
    BusCardHero? Hero,
    IReadOnlyList<BusCardRow> Rows,
    string? Footer = null,
    bool HorizontalRows = false);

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
