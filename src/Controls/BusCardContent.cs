using System.Collections.Generic;

namespace Seltabex.Display.Controls;

/// <summary>
/// Everything a <see cref="BusCard"/> needs to render its settled state, as
/// pure data. The control declares what it needs and the caller adapts to it.
/// </summary>
/// <param name="Hero">The card's headline section.</param>
/// <param name="Rows">The card's rows, in order.</param>
/// <param name="Badge">Optional right-hand count badge (e.g. "×0").</param>
/// <param name="Pills">
/// When true, row labels are drawn as separate pills rather than one line.
/// </param>
public sealed record BusCardContent(
    BusCardHero? Hero,
    IReadOnlyList<BusCardRow> Rows,
    string? Badge = null,
    bool Pills = false);
