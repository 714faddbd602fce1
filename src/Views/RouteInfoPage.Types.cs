namespace Seltabex.Display.Views;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui.Graphics;

#pragma warning disable RCS1079, IL2026, IL3051

/// <summary>Sejlrutepanelets indhold.</summary>
public partial class RouteInfoPage : ContentPage
{
    /// <summary>Persists a changed speed shortly after the last value change.</summary>
    private static readonly System.TimeSpan SpeedSaveDelay = System.TimeSpan.FromMilliseconds(900);

    /// <summary>Route colour.</summary>
    private static readonly Color RouteColour = Color.FromArgb("#D63384");

    /// <summary>Warning colour.</summary>
    private static readonly Color WarnColour = Color.FromArgb("#E59A3A");

    /// <summary>Note colour.</summary>
    private static readonly Color NoteColour = Color.FromArgb("#1E6FD9");

    /// <summary>Sight kinds that are recognised.</summary>
    private static readonly HashSet<string> KendteSevaerdigheder = new()
    {
        "memorial", "sculpture", "artwork", "attraction", "viewpoint", "statue",
        "archaeological_site", "tumulus", "ruines", "building", "castle",
        "wayside_cross", "monument", "boundary_stone", "ship", "mural", "manor",
        "windmill", "wreck", "square", "peak", "historic", "locomotive", "chapel",
        "monastery", "aircraft", "city_gate", "church", "battlefield", "fort",
        "mine", "tower", "sights", "tourism",
    };

    /// <summary>Converts SVG path data string to a MAUI <see cref="Geometry"/>.</summary>
    private static readonly Microsoft.Maui.Controls.Shapes.PathGeometryConverter GeometryConverter = new();

    /// <summary>
    /// These wrappers start async work and discard the returned Task, so exceptions after its first
    /// await never reach the caller.
    /// </summary>
    private void Tilbage() =>
        CloseAndAsync(NavigateRequested);

    private void Sejl() =>
        CloseAndAsync(SailRequested);

    private void Rediger() =>
        CloseAndAsync(EditRequested);

    private void Eksporter() =>
        ExportAsync();

    private void Del() =>
        ShareTripAsync();

    private void Slet() =>
        CloseAndAsync(DeleteRequested);

    /// <summary>Remembered panel scroll position and expanded destination groups.</summary>
    /// <param name="ScrollY">Vertical panel scroll position in pixels.</param>
    /// <param name="Expanded">Expanded destination groups keyed by tab + destination + section.</param>
    /// <param name="DepartureLocal">Changed departure time of the trip; <see langword="null"/> keeps the journey data value.</param>
    public sealed record ViewState(double ScrollY, IReadOnlyDictionary<string, bool> Expanded, DateTime? DepartureLocal = null);

    /// <summary>One destination group: count in the title, arrow and list with all items.</summary>
    private sealed class DestinationGroup
    {
        /// <summary>Title and list together.</summary>
        public required View View { get; init; }

        /// <summary>Number of entries in the title.</summary>
        public required Label Count { get; init; }

        /// <summary>List with all items.</summary>
        public required VerticalStackLayout Items { get; init; }

        /// <summary>Title arrow turned with the list.</summary>
        public required View Arrow { get; init; }

        /// <summary>Whether the list is open.</summary>
        public bool Expanded;

        /// <summary>Write the list's items and the number of entries in the title.</summary>
        public void Fill(List<View> items, string tom)
        {
            // The count is written first. An empty list shows 0 even though the placeholder row
            // below is added.
            Count.Text = items.Count.ToString(CultureInfo.CurrentCulture);
            Items.Children.Clear();
            if (items.Count is 0)
            {
                // The placeholder row is not counted.
                Items.Children.Add(RouteInfoPage.Muted(tom, new Thickness(56, 10, 16, 12)));
            }

            foreach (View item in items)
            {
                Items.Children.Add(item);
            }
        }

        /// <summary>Toggle the list and rotate its title arrow along.</summary>
        public void Toggle()
        {
            // The flag is flipped first, and visibility and the arrow follow it. The rotation is
            // not awaited, so a quick second tap starts a new rotation from the arrow's current
            // angle.
            this.Expanded = !this.Expanded;
            this.Items.IsVisible = this.Expanded;
            _ = this.Arrow.RotateToAsync(this.Expanded ? 90 : 0, 120, Easing.CubicOut);
        }
    }

    /// <summary>Geometry for the SVG icon paths used in the panel.</summary>
    private static class Icons
    {
        /// <summary>Path to a person.</summary>
        public const string Person = "F1 M12 2.5 A4 4 0 1 1 11.99 2.5 Z M4.5 17.5 C4.5 13.6 7.9 11.4 12 11.4 C16.1 11.4 19.5 13.6 19.5 17.5 Z M2 20 C4 18.6 6 18.6 8 20 C10 21.4 12 21.4 14 20 C16 18.6 18 18.6 20 20 L22 20 L22 21.8 L20 21.8 C18 20.4 16 20.4 14 21.8 C12 23.2 10 23.2 8 21.8 C6 20.4 4 20.4 2 21.8 Z";

        /// <summary>Path to a chevron pointing right.</summary>
        public const string Chevron = "F1 M7.6 3.8 L9.8 1.6 L20.2 12 L9.8 22.4 L7.6 20.2 L15.8 12 Z";

        /// <summary>Pencil path used by edit buttons.</summary>
        public const string Pencil = "F1 M3 17.2 V21 H6.8 L18 9.8 L14.2 6 Z M20.7 7.1 C21.1 6.7 21.1 6.1 20.7 5.7 L18.3 3.3 C17.9 2.9 17.3 2.9 16.9 3.3 L15.1 5.1 L18.9 8.9 Z";

        /// <summary>Path to a navigation arrow.</summary>
        public const string Navigate = "F1 M12 2 L19.5 21 L12 16.6 L4.5 21 Z";

        /// <summary>Path to a play triangle.</summary>
        public const string Play = "F1 M7 4 L20 12 L7 20 Z";

        /// <summary>Path to a share glyph.</summary>
        public const string Share = "F1 M11 3.6 H13 V14.4 H11 Z M12 1.6 L17.2 6.8 L15.8 8.2 L12 4.4 L8.2 8.2 L6.8 6.8 Z M4 11 H6 V20 H18 V11 H20 V22 H4 Z";

        /// <summary>Path to a trash bin.</summary>
        public const string Trash = "F0 M9 2.6 H15 V4.4 H20.4 V6.6 H3.6 V4.4 H9 Z M5.4 7.6 H18.6 L17.4 22 H6.6 Z M9 10 H10.6 V19.4 H9 Z M13.4 10 H15 V19.4 H13.4 Z";

        /// <summary>Path to a warning triangle.</summary>
        public const string Warning = "F0 M12 2.4 L22.6 20.8 H1.4 Z M11 9 H13 V14.6 H11 Z M11 16.2 H13 V18.2 H11 Z";

        /// <summary>Path to an information circle.</summary>
        public const string Info = "F0 M12 2 A10 10 0 1 1 11.99 2 Z M11 10 H13 V17.6 H11 Z M11 6.4 H13 V8.4 H11 Z";

        /// <summary>Path to a bridge.</summary>
        public const string Bridge = "F1 M1.6 8.4 H22.4 V10.6 H20.4 V19 H18 V15.2 A6 6 0 0 0 6 15.2 V19 H3.6 V10.6 H1.6 Z";

        /// <summary>Path to an anchor.</summary>
        public const string Anchor = "F0 M11.1 7.4 H12.9 V21.4 H11.1 Z M12 2.2 A2.6 2.6 0 1 1 11.99 2.2 Z M12 4 A0.8 0.8 0 1 0 12.01 4 Z M7.6 8.4 H16.4 V10.1 H7.6 Z M3.2 13.2 H5 C5 17 8.1 20.1 11.9 20.1 V21.9 C7.1 21.9 3.2 18 3.2 13.2 Z M19 13.2 H20.8 C20.8 18 16.9 21.9 12.1 21.9 V20.1 C15.9 20.1 19 17 19 13.2 Z";

        /// <summary>Path to a shopping cart.</summary>
        public const string Cart = "F1 M1.6 2.6 H5.4 L6.2 5.6 H21.4 L19.2 14.2 H8 L8.5 16.2 H19.4 V18.2 H7 L4 4.6 H1.6 Z M8.6 19 A1.6 1.6 0 1 1 8.59 19 Z M17.2 19 A1.6 1.6 0 1 1 17.19 19 Z";

        /// <summary>Path to a five-pointed star.</summary>
        public const string Star = "F1 M12 2 L14.9 8.6 L22 9.3 L16.6 14 L18.2 21 L12 17.3 L5.8 21 L7.4 14 L2 9.3 L9.1 8.6 Z";

        /// <summary>Path to a telephone handset.</summary>
        public const string Phone = "F1 M6.6 10.8 C8 13.6 10.4 16 13.2 17.4 L15.4 15.2 C15.7 14.9 16.1 14.8 16.4 14.9 C17.5 15.3 18.7 15.5 20 15.5 C20.6 15.5 21 15.9 21 16.5 V20 C21 20.6 20.6 21 20 21 C10.6 21 3 13.4 3 4 C3 3.4 3.4 3 4 3 H7.5 C8.1 3 8.5 3.4 8.5 4 C8.5 5.3 8.7 6.5 9.1 7.6 C9.2 7.9 9.1 8.3 8.8 8.6 Z";

        /// <summary>Path to route legs: three points joined by lines.</summary>
        public const string Legs = "F1 M4.74 19.52 L11.74 9.52 L10.26 8.48 L3.26 18.48 Z M11.4 9.8 L20.4 5.3 L19.6 3.7 L10.6 8.2 Z M4 16.9 A2.4 2.4 0 1 1 3.99 16.9 Z M11 7 A2 2 0 1 1 10.99 7 Z M20 2.3 A2.2 2.2 0 1 1 19.99 2.3 Z";
    }

    /// <summary>Part of a row in the route timeline.</summary>
    private enum Node
    {
        Start,
        Icon,
        End,
    }
}
