/*
 * Builds the shared look of the automation pages: themed stage colours, path icons chosen by step
 * type, tappable bordered buttons, and the vertical stage layout that chains the sections of a
 * flow. Colours are read from AutomationsPage at the moment a view is built. Views made after a
 * theme switch use the new palette, while views already built keep the old one.
 */
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

/// <summary>Byggeklodser og farver til automatikkens sider (Flows, scener, trineditoren) og Lys-fanens scenebrikker.</summary>
internal static class FlowUi
{
    /// <summary>
    /// These are expression-bodied properties, so AutomationsPage.Dark is checked on every read
    /// rather than once.
    /// </summary>
    public static Color TriggerColor => Color.FromArgb(AutomationsPage.Dark ? "#38BDF8" : "#0284C7");
    public static Color ConditionColor => Color.FromArgb(AutomationsPage.Dark ? "#A78BFA" : "#6D4FC2");
    public static Color ActionColor => Color.FromArgb(AutomationsPage.Dark ? "#4ADE80" : "#15803D");
    public static Color OnAccent => AutomationsPage.Dark ? Color.FromArgb("#12161F") : Colors.White;

    /// <summary>Ikonet (stidata, 24×24) for en trintype.</summary>
    public static string IconFor(string type) => type switch
    {
        "scene" => "M5 3h14v18H5z M9 7h6 M9 11h6 M9 15h4",
        "time" or "delay" => "M12 3a9 9 0 1 0 0.01 0z M12 7v5l3 3",
        "sun" => "M12 8a4 4 0 1 0 0.01 0z M12 2v2 M12 20v2 M2 12h2 M20 12h2",
        "shelly" or "switch" or "switch_count" => "M12 3v9 M6.3 6.3a8 8 0 1 0 11.4 0",
        "engine" or "engine_value" or "engine_hours" => "M4 9h3l2-2h6v3h3v6h-3v3H9l-2-2H4z",
        "notify" or "alert" or "alarm" => "M6 16V11a6 6 0 0 1 12 0v5l2 2H4z M10 20h4",
        _ => "M12 4a8 8 0 1 0 0.01 0z",
    };

    /// <summary>
    /// Parses the path text with the invariant converter, and Stretch.Uniform scales the 24-unit
    /// icon to size while keeping its proportions.
    /// </summary>
    public static View Icon(string data, Color color, int size) => new Microsoft.Maui.Controls.Shapes.Path
    {
        Data = (Geometry)new PathGeometryConverter().ConvertFromInvariantString(data)!,
        Stroke = color, StrokeThickness = 2, Aspect = Stretch.Uniform,
        WidthRequest = size, HeightRequest = size,
        HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
    };

    /// <summary>
    /// Corner radius and icon size scale with the tile. Size 36 gives a radius of 9 and an 18-unit
    /// icon on a faint fill of the same colour.
    /// </summary>
    public static View IconTile(string data, Color color, int size) => new Border
    {
        WidthRequest = size, HeightRequest = size, Padding = 0, StrokeThickness = 0,
        StrokeShape = new RoundRectangle { CornerRadius = size / 4.0 },
        BackgroundColor = color.WithAlpha(AutomationsPage.Dark ? 0.18f : 0.12f),
        Content = Icon(data, color, size / 2),
    };

    /// <summary>En indtastning i en kasse, så felterne ser ens ud.</summary>
    public static View Box(View input) => new Border
    {
        StrokeShape = new RoundRectangle { CornerRadius = 8 }, StrokeThickness = 1,
        Stroke = AutomationsPage.CardStroke, Padding = new Thickness(10, 2), Content = input,
    };

    /// <summary>
    /// Every button in this class goes through here: a rounded bordered box whose tap runs the
    /// given async callback through a command.
    /// </summary>
    static View Tappable(View content, Color bg, Color stroke, Func<Task> tapped)
    {
        var b = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 12 }, StrokeThickness = 1, Stroke = stroke,
            BackgroundColor = bg, Padding = new Thickness(16, 10), Content = content,
        };
        b.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await tapped()) });
        return b;
    }

    static Label Text(string text, Color color) => new()
    {
        Text = text, FontFamily = "Outfit", FontSize = 15, FontAttributes = FontAttributes.Bold,
        TextColor = color, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center,
    };

    /// <summary>
    /// Wraps the synchronous action so it returns an already-completed task, which fits Tappable's
    /// async callback.
    /// </summary>
    public static View AddButton(string text, Color color, Action tapped) =>
        Tappable(new HorizontalStackLayout { Spacing = 8, Children = { Text("+", color), Text(text, color) } },
            Colors.Transparent, color.WithAlpha(0.5f), () => { tapped(); return Task.CompletedTask; });

    public static View Button(string text, bool primary, Func<Task> tapped, string? icon = null)
    {
        // Primary buttons are gold-filled with OnAccent text and icon. Secondary ones are
        // transparent with gold text and a gold border.
        var color = primary ? OnAccent : AutomationsPage.Gold;
        var row = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Center };
        if (icon != null) row.Add(Icon(icon, color, 16));
        row.Add(Text(text, color));
        return Tappable(row, primary ? AutomationsPage.Gold : Colors.Transparent, AutomationsPage.Gold, tapped);
    }

    public static View DeleteButton(string text, Func<Task> tapped) =>
        Tappable(Text(text, AutomationsPage.Bad), Colors.Transparent, AutomationsPage.Bad.WithAlpha(0.5f), tapped);

    /// <summary>Knapperne nederst på en editor, side om side.</summary>
    public static View BottomBar(params View[] buttons)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 10, 16, 16), BackgroundColor = AutomationsPage.CardBg };
        // One star column per button gives equal widths, so three buttons each take a third of the
        // bar after spacing.
        for (var i = 0; i < buttons.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.Add(buttons[i], i, 0);
        }
        return grid;
    }

    /// <summary>Et trin i flowet ("Når", "Hvis", "Så"): ikon og titel, hjælpetekst og indholdet, med en streg ned til det næste.</summary>
    public static View Stage(string title, string? help, Color color, string icon, View content, bool last = false)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            ColumnSpacing = 12,
        };
        grid.Add(IconTile(icon, color, 36), 0, 0);
        // The connecting line sits under the icon in the second row and grows with the content,
        // joining one stage visually to the next. The last stage leaves it out.
        if (!last) grid.Add(new BoxView { WidthRequest = 2, Color = color.WithAlpha(0.4f), HorizontalOptions = LayoutOptions.Center }, 0, 1);
        var head = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        head.Add(new Label { Text = title.ToUpperInvariant(), FontFamily = "Outfit", FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = color });
        // Blank help text adds no label, so the title sits alone beside the icon.
        if (!string.IsNullOrWhiteSpace(help)) head.Add(AutomationsPage.Small(help));
        grid.Add(head, 1, 0);
        // The bottom padding on stages that aren't last leaves room for the line before the next
        // stage's icon.
        grid.Add(new ContentView { Content = content, Padding = new Thickness(0, 8, 0, last ? 0 : 16) }, 1, 1);
        return grid;
    }
}
