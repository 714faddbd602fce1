/*
 * Immutable row and group types for a grouped trip list. Each TripGroup is itself the list of its
 * rows and also carries a header name, summary text and a flag for whether a header is shown.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Views;

public sealed class TripRowItem
{
    public required TripSummary Trip          { get; init; }
    public required string      Title         { get; init; }
    public required string      Subtitle      { get; init; }
    public required bool        IsOpen        { get; init; }
    public required string      NotePreview   { get; init; }
    public required bool        HasNote       { get; init; }
}

public sealed class TripGroup : List<TripRowItem>
{
    /// <summary>
    /// The List copy constructor copies the given rows, so later changes to the passed list don't
    /// reach the group.
    /// </summary>
    public TripGroup(List<TripRowItem> trips) : base(trips) { }
    public required string Name       { get; init; }
    public required string Summary    { get; init; }
    public required bool   HasHeader  { get; init; }
}
