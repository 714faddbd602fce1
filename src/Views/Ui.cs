/*
 * Provides static factory helpers that return preconfigured MAUI views for the screens to combine.
 * Most colors are set with SetAppThemeColor as a light/dark pair, so they switch when the app
 * theme changes instead of being fixed at creation. Felt and Ramme work as a pair: Felt returns a
 * transparent Entry and Ramme draws the themed rounded frame around it. Hoved builds a header row
 * from a drawn round back button and a Tekst title, and calls the supplied async callback when the
 * button is tapped.
 */
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

/// <summary> Fælles byggeklodser (tekst, kort, knapper, felter) og sidehoved for skærmene. </summary>
internal static class Ui
{
    /// <summary>
    /// lys and moerk are hex strings parsed by Color.FromArgb, used as the text color for the light
    /// and dark themes. The label wraps by word, so long text grows in height rather than being cut
    /// off.
    /// </summary>
    public static Label Tekst(string tekst, double str, bool bold = false,
        string lys = "#0F1A2E", string moerk = "#E8EDF5")
    {
        var l = new Label { Text = tekst, FontSize = str,
            FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
            LineBreakMode = LineBreakMode.WordWrap };
        l.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb(lys), Color.FromArgb(moerk));
        return l;
    }

    /// <summary>
    /// The card's background and border follow the theme, white with a pale border in light mode
    /// and dark navy in dark mode. Padding and the 14 corner radius are fixed.
    /// </summary>
    public static Border Kort(View indhold)
    {
        var b = new Border
        {
            Padding = new Thickness(16, 12),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            StrokeThickness = 1,
            Content = indhold,
        };
        b.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb("#FFFFFF"), Color.FromArgb("#0D1024"));
        b.SetAppThemeColor(Border.StrokeProperty,
            Color.FromArgb("#D8DEE9"), Color.FromArgb("#1A2240"));
        return b;
    }

    /// <summary>
    /// With foerstAuto false, the left view fills the remaining width and the right view is sized
    /// to its content, e.g. a label beside a button. With true, the left view is sized to its
    /// content and the right view fills the rest.
    /// </summary>
    public static Grid Raekke(View venstre, View hoejre, bool foerstAuto = false)
    {
        var g = new Grid
        {
            ColumnDefinitions = foerstAuto
                ? new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Auto),
                                                   new ColumnDefinition(GridLength.Star) }
                : new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star),
                                                   new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10,
        };
        // This overwrites any VerticalOptions the caller had set on the right-hand view.
        hoejre.VerticalOptions = LayoutOptions.Center;
        g.Add(venstre, 0, 0); g.Add(hoejre, 1, 0);
        return g;
    }

    /// <summary> Primær = udfyldt grøn (handling), sekundær = outline (valg). </summary>
    public static Button Knap(string tekst, bool primaer = false)
    {
        var b = new Button { Text = tekst, FontSize = 13,
            Padding = new Thickness(14, 0), HeightRequest = 40,
            CornerRadius = 8, BorderWidth = 1 };
        // The primary style uses the same fixed green and white in both themes. The secondary
        // style is transparent, with text and border colors that depend on the theme.
        if (primaer)
        {
            b.BackgroundColor = Color.FromArgb("#10B981");
            b.TextColor = Colors.White;
            b.BorderColor = Color.FromArgb("#10B981");
        }
        else
        {
            b.BackgroundColor = Colors.Transparent;
            b.SetAppThemeColor(Button.TextColorProperty,
                Color.FromArgb("#047857"), Color.FromArgb("#6EE7A8"));
            b.SetAppThemeColor(Button.BorderColorProperty,
                Color.FromArgb("#10B981"), Color.FromArgb("#34D399"));
        }
        return b;
    }

    /// <summary> Gennemsigtigt Entry til brug i en <see cref="Ramme"/>; platformens
    /// understregning fjernes, når håndtaget skiftes. </summary>
    public static Entry Felt(string tekst, string pladsholder)
    {
        var e = new Entry { Text = tekst, Placeholder = pladsholder,
            BackgroundColor = Colors.Transparent, FontSize = 15 };
        e.SetAppThemeColor(Entry.TextColorProperty,
            Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        e.SetAppThemeColor(Entry.PlaceholderColorProperty,
            Color.FromArgb("#7A8699"), Color.FromArgb("#8A9AB8"));
        // HandlerChanged fires each time a platform handler is attached or replaced, so
        // LicenseGateOverlay.RemoveUnderline runs again on every new native control.
        e.HandlerChanged += (_, _) => LicenseGateOverlay.RemoveUnderline(e);
        return e;
    }

    /// <summary>
    /// Only the frame carries the themed background and border, because the Entry inside it is
    /// transparent.
    /// </summary>
    public static Border Ramme(View felt)
    {
        var b = new Border
        {
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            StrokeThickness = 1, Padding = new Thickness(10, 2),
            Content = felt,
        };
        b.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb("#FFFFFF"), Color.FromArgb("#1C2647"));
        b.SetAppThemeColor(Border.StrokeProperty,
            Color.FromArgb("#C8D0E8"), Color.FromArgb("#34406A"));
        return b;
    }

    /// <summary> Sidehoved med rund tilbage-knap og titel. </summary>
    public static View Hoved(string titel, Func<Task> tilbage)
    {
        // A 40×40 border with corner radius 20 renders as a circle.
        var back = new Border
        {
            WidthRequest = 40, HeightRequest = 40, Padding = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            StrokeThickness = 1,
            VerticalOptions = LayoutOptions.Center,
            Content = new Microsoft.Maui.Controls.Shapes.Polyline
            {
                Points = new PointCollection { new(9, 3), new(3, 11), new(9, 19) },
                StrokeThickness = 2.5, StrokeLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, WidthRequest = 12, HeightRequest = 22,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            },
        };
        back.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb("#F5EDD8"), Color.FromArgb("#1F1810"));
        back.SetAppThemeColor(Border.StrokeProperty,
            Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
        ((Microsoft.Maui.Controls.Shapes.Polyline)back.Content).SetAppThemeColor(
            Microsoft.Maui.Controls.Shapes.Shape.StrokeProperty,
            Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
        // The tap runs the caller's callback through a Command. The Command does not await it, so
        // it cannot delay or block the gesture.
        back.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await tilbage()) });
        // The first column is sized to the round button, and the title takes all remaining width.
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto),
                                  new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12, Padding = new Thickness(16, 12),
        };
        header.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb("#FFFFFF"), Color.FromArgb("#0D1024"));
        // The title reuses Tekst, so it wraps and follows the theme's text colors like other
        // labels.
        var title = Ui.Tekst(titel, 20, bold: true);
        title.VerticalOptions = LayoutOptions.Center;
        header.Add(back, 0, 0);
        header.Add(title, 1, 0);
        return header;
    }
}
