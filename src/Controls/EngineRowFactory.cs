using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Controls;

/// <summary>
/// Række-bygger for navn/værdi-rækker. Navn og værdi er Label'e markeret med StyleId, og de kan
/// sidde nestet (VerticalStackLayout i kompakt form), så de findes ved at gennemløbe hele rækken.
/// </summary>
internal static class EngineRowFactory
{
    private static readonly Color TekstDaempetLys = Color.FromArgb("#5A6480");
    private static readonly Color TekstDaempetMoerk = Color.FromArgb("#8A9AB8");
    private static readonly Color TekstStaerkLys = Color.FromArgb("#0F1A2E");
    private static readonly Color TekstStaerkMoerk = Color.FromArgb("#E8EDF5");

    private const string NameId = "row-name";
    private const string ValueId = "row-value";

    /// <summary>
    /// Opdaterer navn og værdi i en EKSISTERENDE række i stedet for at bygge en ny.
    /// Returnerer false hvis rækken ikke har den forventede struktur, og så bør kalderen opbygge rigtigt.
    /// </summary>
    public static bool TryUpdate(IView row, string label, string valueText)
    {
        Label? nameLabel = null, valueLabel = null;
        // Searches the whole tree because compact rows nest the labels one level deeper; with
        // duplicate ids the last label found wins.
        foreach (var l in Walk(row))
        {
            if (l is Label x)
            {
                if (x.StyleId == NameId) nameLabel = x;
                else if (x.StyleId == ValueId) valueLabel = x;
            }
        }
        // Nothing changes unless both labels are found; labels without these ids, like the unit
        // label, are never updated here.
        if (nameLabel is null || valueLabel is null) return false;
        // Assigns only on change, so unchanged rows raise no property-change notifications.
        if (nameLabel.Text != label) nameLabel.Text = label;
        if (valueLabel.Text != valueText) valueLabel.Text = valueText;
        return true;
    }

    private static IEnumerable<IView> Walk(IView view)
    {
        // Pre-order and lazy; only Controls.Layout children are descended, so labels inside other
        // containers are not found.
        yield return view;
        if (view is Microsoft.Maui.Controls.Layout layout)
        {
            foreach (var child in layout.Children)
                foreach (var d in Walk(child))
                    yield return d;
        }
    }

    /// <summary>
    /// En tal-række: et navn til venstre, den metriske værdi med sin enhed til højre.
    /// I kompakt form stables navn og værdi lodret. Værdien bruger DM Mono Light.
    /// </summary>
    public static View Build(string label, string valueText, string unit, bool compact = false)
    {
        // Star gives the name the remaining width, where it truncates at the tail; Auto keeps the
        // value at its full size.
        var row = new Microsoft.Maui.Controls.Grid { ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        var name = new Label
        {
            StyleId = NameId,
            Text = label,
            FontFamily = "Outfit",
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        name.SetAppThemeColor(Label.TextColorProperty, TekstDaempetLys, TekstDaempetMoerk);
        // Column settings only matter in the Grid; the compact stack ignores them.
        Microsoft.Maui.Controls.Grid.SetColumn(name, 0);
        var metric = new HorizontalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        var value = new Label { StyleId = ValueId, Text = valueText, FontFamily = "DMMonoLight", FontSize = compact ? 20 : 26, LineHeight = 1.0 };
        value.SetAppThemeColor(Label.TextColorProperty, TekstStaerkLys, TekstStaerkMoerk);
        metric.Children.Add(value);
        var unitLabel = new Label { Text = unit, FontFamily = "Outfit", FontSize = 12, VerticalOptions = LayoutOptions.End, Margin = new Thickness(0, 0, 0, 3) };
        unitLabel.SetAppThemeColor(Label.TextColorProperty, TekstDaempetLys, TekstDaempetMoerk);
        metric.Children.Add(unitLabel);
        Microsoft.Maui.Controls.Grid.SetColumn(metric, 1);
        if (!compact)
        {
            row.Children.Add(name);
            row.Children.Add(metric);
            return row;
        }
        // Keeps the value left-aligned under the name in the stack.
        metric.HorizontalOptions = LayoutOptions.Start;
        var stack = new VerticalStackLayout { Spacing = 0 };
        stack.Children.Add(name);
        stack.Children.Add(metric);
        return stack;
    }
}
