/*
 * Shows a table of engine readings, with one column per engine and one row per measurement that at
 * least one engine reports. Refresh is the only entry point. It formats each reading through the
 * static Rows table and builds a shape key from the shown row keys and the engine names. When that
 * key matches the previous one, only the texts of the cells cached in _cells are rewritten.
 * Otherwise the grid's columns, rows and labels are rebuilt and _cells is refilled. With no
 * engines the card hides itself.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using Font = Microsoft.Maui.Graphics.Font;
using Microsoft.Maui.Dispatching;
using Plugin.Maui.Audio;

namespace Seltabex.Display.Controls;

public sealed class EngineDetailsCard : ContentView
{
    /// <summary>
    /// Each entry pairs a label key with a formatter that returns null when the reading is missing.
    /// For example, 250 kPa becomes "2.50 bar", 353.15 K becomes "80 °C", and 7200 engine-hour
    /// seconds become "2 t".
    /// </summary>
    private static readonly (string Key, Func<EngineSummary, string?> Value)[] Rows =
    {
        ("EngineDetails_Load", e => e.Dynamic?.EngineLoadPercent is { } x ? $"{x} %" : null),
        ("EngineDetails_Torque", e => e.Dynamic?.EngineTorquePercent is { } x ? $"{x} %" : null),
        ("EngineDetails_Boost", e => e.Rapid?.BoostPressureKpa is { } x ? $"{x / 100.0:0.00} bar" : null),
        ("EngineDetails_OilPressure", e => e.Dynamic?.OilPressureKpa is { } x ? $"{x / 100.0:0.0} bar" : null),
        ("EngineDetails_OilTemp", e => e.Dynamic?.OilTempK is { } x ? $"{x - 273.15:0} °C" : null),
        ("EngineDetails_CoolantPressure", e => e.Dynamic?.CoolantPressureKpa is { } x ? $"{x / 100.0:0.00} bar" : null),
        ("EngineDetails_FuelPressure", e => e.Dynamic?.FuelPressureKpa is { } x ? $"{x / 100.0:0.00} bar" : null),
        ("EngineDetails_Alternator", e => e.Dynamic?.AlternatorVoltage is { } x ? $"{x:0.0} V" : null),
        ("EngineDetails_FuelRate", e => e.Dynamic?.FuelRateLh is { } x ? $"{x:0.0} l/t" : null),
        ("EngineDetails_Hours", e => e.Dynamic?.EngineHoursSeconds is { } x ? $"{x / 3600.0:0} t" : null),
        ("EngineDetails_Trim", e => e.Rapid?.TiltTrimPercent is { } x ? $"{x} %" : null),
    };

    private readonly Grid _table;
    // Form der zuletzt gebauten Tabelle: ausser den Messwerten können sich
    // auch die Namen der Motoren ändern.
    private string _shape = "";
    /// <summary>
    /// Cells are keyed by row key and by the engine's column index in instance order. Header and
    /// row labels are not kept because they change only with the shape.
    /// </summary>
    private readonly Dictionary<(string Key, int Column), Label> _cells = new();

    public EngineDetailsCard()
    {
        _table = new Grid { ColumnSpacing = 18, RowSpacing = 8 };

        Content = new Border
        {
            Style = (Style)Application.Current!.Resources["CardBorder"],
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Label { Text = Strings.Get("EngineDetails_Title"), Style = (Style)Application.Current!.Resources["SectionLabel"], FontSize = 18 },
                    _table,
                },
            },
        };
    }

    // Wertzellen bleiben erhalten, solange sich die Form nicht ändert.
    // Motoren erscheinen nach Instanz geordnet; fehlende Werte zeigen "--".
    public void Refresh(LiveDataStore store)
    {

        // Sorting by instance keeps column i tied to the same engine across refreshes while the
        // engine set is unchanged.
        List<EngineSummary> engines = store.Engines.OrderBy(e => e.Instance).ToList();
        if (engines.Count == 0)
        {
            IsVisible = false;
            return;
        }

        IsVisible = true;
        // Rows where every engine returns null are dropped; for example, if no engine reports
        // trim, the trim row disappears.
        var shownRows = Rows
            .Select(r => (r.Key, Values: engines.Select(r.Value).ToList()))
            .Where(r => r.Values.Any(v => v != null))
            .ToList();

        // A stored sensor name takes precedence. Otherwise the instance plus one is passed to the
        // format, so instance 0 is numbered 1.
        List<string> names = engines.Select(e => store.FindSensorName("engine", e.Instance.ToString())
            ?? Strings.Format("EngineDetails_Engine", e.Instance + 1)).ToList();

        // Die Form bestimmen ausschliesslich vorhandene Motoren und Messwertzeilen,
        // nicht ihre Werte. Bei gleicher Form reicht es, die Texte zu setzen.
        string shape = string.Join("|", shownRows.Select(v => v.Key)) + "#" + string.Join("|", names);
        // When the shape is unchanged, only the cell texts are rewritten and the grid structure is
        // left in place.
        if (shape == _shape)
        {
            foreach ((string key, List<string?> values) in shownRows)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    if (_cells.TryGetValue((key, i), out Label? cell))
                    {
                        // A null reading shows as "--", so a reading can drop out of its cell
                        // without changing the shape.
                        cell.Text = values[i] ?? "--";
                    }
                }
            }
            return;
        }
        // The shape is stored before rebuilding, so the next call with the same engines and rows
        // takes the fast path.
        _shape = shape;

        _cells.Clear();
        _table.Children.Clear();
        _table.RowDefinitions.Clear();
        _table.ColumnDefinitions.Clear();
        // Column 0 is star-sized for the measurement names, followed by one auto-sized column per
        // engine.
        _table.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        foreach (EngineSummary _ in engines)
        {
            _table.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }

        // The text colours are taken from the current theme once per rebuild.
        bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        Color value = Color.FromArgb(dark ? "#E8EDF5" : "#0F1A2E");
        Color secondary = Color.FromArgb(dark ? "#8A9AB8" : "#5A6480");

        // Row 0 is the header, with engine names in columns 1 to n and column 0 left empty.
        _table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int column = 0; column < names.Count; column++)
        {
            _table.Add(new Label { Text = names[column], FontFamily = "Outfit", FontSize = 12, TextColor = secondary, HorizontalTextAlignment = TextAlignment.Center }, column + 1, 0);
        }
        foreach ((string key, List<string?> values) in shownRows)
        {
            // Each measurement row takes the next free index, so rows follow the header in Rows
            // order.
            int row = _table.RowDefinitions.Count;
            _table.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _table.Add(new Label { Text = Strings.Get(key), FontFamily = "Outfit", FontSize = 14, TextColor = secondary, VerticalOptions = LayoutOptions.Center }, 0, row);
            for (int column = 0; column < values.Count; column++)
            {
                Label cell = new() { Text = values[column] ?? "--", FontFamily = "DMMonoLight", FontSize = 17, TextColor = value, HorizontalTextAlignment = TextAlignment.Center };
                _cells[(key, column)] = cell;
                _table.Add(cell, column + 1, row);
            }
        }
    }
}
