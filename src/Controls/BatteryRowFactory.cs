/*
 * Builds and refreshes a battery readout as a two-row grid. The top row holds a name label, a
 * voltage value with a "V" unit label and a state-of-charge label, and the bottom row holds a
 * ZoneBarView filled from InstrumentZones.Battery. Build creates the tree once. TryUpdate later
 * walks that same tree, finds the labels by StyleId and the bar by type, and changes only text
 * that differs. The StyleId constants are the contract between the two paths, so changing one on
 * the Build side makes TryUpdate return false and forces a rebuild.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Factory til batteri-readout-rækken: en navngivet <see cref="ZoneBarView"/> under en label-række med
/// navn-label (venstre), spændings-readout og SoC-celle til højre.
/// </summary>
internal static class BatteryRowFactory
{
    /// <summary>
    /// These light/dark pairs are applied with SetAppThemeColor, so the labels follow theme
    /// switches on their own, while the bar fill in SetBar is chosen once per call.
    /// </summary>
    private static readonly Color TekstDaempetLys = Color.FromArgb("#5A6480");
    private static readonly Color TekstDaempetMoerk = Color.FromArgb("#8A9AB8");
    private static readonly Color TekstStaerkLys = Color.FromArgb("#0F1A2E");
    private static readonly Color TekstStaerkMoerk = Color.FromArgb("#E8EDF5");
    private static readonly Color SocLys = Color.FromArgb("#D97706");
    private static readonly Color SocMoerk = Color.FromArgb("#C8A96E");

    /// <summary>
    /// These are lookup keys set on the labels in BuildRow and matched in TryUpdate; the unit label
    /// gets none, so the search skips it.
    /// </summary>
    private const string NameId = "bat-name";
    private const string VoltageId = "bat-volt";
    private const string SocId = "bat-soc";

    /// <summary>
    /// Opdaterer en allerede oprettet <see cref="Build"/>-række inline i stedet for at genbygge hele grafen:
    /// finder de navngivne elementer via StyleId og opdaterer kun det der faktisk skifter. Returnerer
    /// <c>false</c> hvis et af de nødvendige elementer ikke findes — kalderen kan da bygge rækken på ny.
    /// </summary>
    public static bool TryUpdate(IView row, string label, string voltageText, string socText, double? volts)
    {
        Label? nameLabel = null, voltageLabel = null, socLabel = null;
        ZoneBarView? bar = null;

        // The search is depth-first and pre-order and includes the row itself, and when several
        // views match one key the last one found wins. It works for both normal and compact
        // layouts because every container used there is a Layout.
        foreach (IView child in Walk(row))
        {
            if (child is ZoneBarView b)
                bar = b;
            else if (child is Label l)
            {
                if (l.StyleId == NameId) nameLabel = l;
                else if (l.StyleId == VoltageId) voltageLabel = l;
                else if (l.StyleId == SocId) socLabel = l;
            }
        }

        // The SoC label is optional, but name, voltage and bar are required; on a miss nothing has
        // been changed yet, so the caller can rebuild from a clean state.
        if (nameLabel is null || voltageLabel is null || bar is null) return false;

        // SetBar is called every time so the bar picks up the current theme and zone set on each
        // update, not only when text changes.
        SetBar(bar, volts);
        if (nameLabel.Text != label) nameLabel.Text = label;
        if (voltageLabel.Text != voltageText) voltageLabel.Text = voltageText;
        if (socLabel is not null)
        {
            // A null SoC text is normalized to an empty string, as BuildRow does, so null against
            // an empty label does not count as a change.
            string st = socText ?? "";
            if (socLabel.Text != st) socLabel.Text = st;
        }
        return true;
    }

    private static IEnumerable<IView> Walk(IView view)
    {
        yield return view;
        // Only Layout children are searched; a view nested inside a non-Layout container would not
        // be found.
        if (view is not Layout layout) yield break;
        foreach (IView child in layout.Children)
        {
            foreach (IView inner in Walk(child))
                yield return inner;
        }
    }

    /// <summary>
    /// Grøn default-bar med batteriets zoner; uden måling bruges 12 V til zone-opslaget.
    /// </summary>
    private static void SetBar(ZoneBarView bar, double? volts)
    {
        bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        Color defaultFill = dark ? Color.FromArgb("#6BC97A") : Color.FromArgb("#2E9A4A");
        // A missing reading uses 12.0 V only to pick min, max and zones, and the null itself still
        // reaches Set; for example, volts = null looks up zones for 12.0 and passes Set a null
        // value.
        var (min, max, zones) = InstrumentZones.Battery(volts ?? 12.0);
        bar.Set(volts, min, max, zones, defaultFill);
    }

    public static View Build(
        string label, string voltageText, string socText, double? volts, bool compact = false)
    {
        ZoneBarView bar = new()
        {
            Margin = new Thickness(0, 2, 0, 0),
        };
        SetBar(bar, volts);

        Grid grid = new();
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.RowSpacing = 2;
        grid.HorizontalOptions = LayoutOptions.Fill;

        // The labels go in row 0 and the bar in row 1, both auto-height, inside one star column so
        // the bar spans the full width.
        grid.Add(BuildRow(label, voltageText, socText, compact), 0, 0);
        grid.Add(bar, 0, 1);
        return grid;
    }

    private static View BuildRow(string label, string voltageText, string socText, bool compact)
    {
        // Normal form: navn venstre, spænding+V midt, SoC højre. I compact-form lægges navnet ovenover,
        // og spænding og SoC står side om side i en række under det.
        Grid row = new()
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto), // spænding + V
                new ColumnDefinition(GridLength.Auto), // SoC
            },
            ColumnSpacing = 8,
            HorizontalOptions = LayoutOptions.Fill,
        };

        Label name = new()
        {
            StyleId = NameId,
            Text = label,
            FontFamily = "Outfit",
            FontSize = 13,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center,
        };
        name.SetAppThemeColor(Label.TextColorProperty, TekstDaempetLys, TekstDaempetMoerk);
        Grid.SetColumn(name, 0);

        HorizontalStackLayout voltageStack = new() { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        Label voltageValue = new()
        {
            StyleId = VoltageId,
            Text = voltageText,
            FontFamily = "DMMonoLight",
            FontSize = 22,
            LineHeight = 1.0,
        };
        voltageValue.SetAppThemeColor(Label.TextColorProperty, TekstStaerkLys, TekstStaerkMoerk);
        voltageStack.Children.Add(voltageValue);
        Label voltageUnit = new()
        {
            Text = "V",
            FontFamily = "Outfit",
            FontSize = 12,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 0, 2),
        };
        voltageUnit.SetAppThemeColor(Label.TextColorProperty, TekstDaempetLys, TekstDaempetMoerk);
        voltageStack.Children.Add(voltageUnit);
        Grid.SetColumn(voltageStack, 1);

        // A fixed width of 40 with end alignment keeps the SoC column from shifting as the
        // percentage text changes length.
        Label socLabel = new()
        {
            StyleId = SocId,
            Text = socText ?? "",
            FontFamily = "Outfit",
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
            WidthRequest = 40,
            HorizontalTextAlignment = TextAlignment.End,
        };
        socLabel.SetAppThemeColor(Label.TextColorProperty, SocLys, SocMoerk);
        Grid.SetColumn(socLabel, 2);

        if (!compact)
        {
            row.Children.Add(name);
            row.Children.Add(voltageStack);
            row.Children.Add(socLabel);
            return row;
        }

        // Compact form reuses the same voltage and SoC views but moves them to columns 0 and 1 of
        // a new two-column grid under the name. Their StyleIds stay the same, so TryUpdate still
        // finds them.
        Grid.SetColumn(voltageStack, 0);
        Grid.SetColumn(socLabel, 1);
        Grid analogous = new()
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        analogous.Children.Add(voltageStack);
        analogous.Children.Add(socLabel);
        name.LineBreakMode = LineBreakMode.TailTruncation;
        VerticalStackLayout stacked = new() { Spacing = 0 };
        stacked.Children.Add(name);
        stacked.Children.Add(analogous);
        return stacked;
    }
}
