/*
 * Shows the coolant temperature of each engine, read in kelvin and shown in whole degrees Celsius.
 * Refresh picks the engines matching SourceKey in instance order and publishes the first one's
 * reading as Compact. It then draws one of three layouts: a placeholder gauge when the filtered
 * engine is missing, arc gauges when they fit, or otherwise text rows.
 */
using System.Linq;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

// TEMPERATURE card: one motor coolant temperature per engine.
// The arc gauges sweep 40-120 C.
public partial class EngineTempInstrumentCard : ContentView, IInstrumentCard, ISourceFilterable
{
    /// <summary>
    /// A card narrower than this but with a positive width uses the compact text layout; a width of
    /// zero or less never does.
    /// </summary>
    private const double CompactCardWidth = 240;
    /// <summary>
    /// Remembers the layout the current text rows were built in, so switching layout forces a
    /// rebuild.
    /// </summary>
    private bool _builtCompact;

    // Optional engine instance filter; null shows every engine.
    public string? SourceKey { get; set; }
    // Per-card cap on each gauge's diameter.
    public double MaxGaugeSize { get; set; } = 260;

    private readonly EngineGaugeStrip _gauges = new(g =>
    {
        g.MinValue = 40;
        g.MaxValue = 120;
        g.MajorStep = 20;
        g.MinorStep = 10;
        g.Unit = "\u00b0C";   // °
        g.SetAppThemeColor(ArcGaugeView.GaugeColorProperty,
            Color.FromArgb("#2E7EA8"), Color.FromArgb("#7EB8D4"));
    });
    public CompactReading? Compact { get; private set; }

    public EngineTempInstrumentCard()
    {
        InitializeComponent();
    }

    public void Refresh(LiveDataStore store)
    {
        var engines = store.Engines
            .Where(e => SourceKey == null || e.Instance.ToString() == SourceKey)
            .OrderBy(e => e.Instance).ToList();
        bool compact = Width > 0 && Width < CompactCardWidth;
        Compact = new CompactReading(Strings.Get("EngineTempInstrumentCard_MOTOR"),
            engines.FirstOrDefault()?.Dynamic?.CoolantTempK is { } k0 ? (k0 - 273.15).ToString("0") : "--",
            "\u00b0", null);   // °
        if (engines.Count == 0 && EngineCardText.MissingEngineName(store, SourceKey) is { } mt)
        {
            _gauges.Show(this, RowsContainer, [(mt, null)], g =>
                g.Zones = InstrumentZones.Coolant(), MaxGaugeSize);
            return;
        }
        var rows = engines.Count == 0
            ? new[] { ("Motor", "--") }
            : engines.Select(e =>
            {
                string name = store.FindSensorName("engine", e.Instance.ToString()) ??
                    (store.Engines.Count > 1 ? $"Motor {e.Instance+1}" : "Motor");
                return (name,
                    e.Dynamic?.CoolantTempK is { } k ? (k - 273.15).ToString("0") : "--");
            }).ToArray();
        if (engines.Count > 0 && EngineGaugeStrip.Fits(engines.Count, compact))
        {
            var zones = InstrumentZones.Coolant();
            _gauges.Show(this, RowsContainer,
                engines.Select((e, i) => (rows[i].Item1, e.Dynamic?.CoolantTempK is { } k ? k - 273.15 : (double?)null)).ToList(),
                g => g.Zones = zones, MaxGaugeSize);
            return;
        }
        _gauges.Reset();
        // Same name/value pairs -> mutate the existing rows in place rather
        // than rebuilding them every tick; this removes the flicker.
        bool unchanged = RowsContainer.Children.Count == rows.Length && compact == _builtCompact;
        // The check stops at the first row that cannot be updated in place.
        for (int i = 0; unchanged && i < rows.Length; i++)
            unchanged = EngineRowFactory.TryUpdate(RowsContainer.Children[i],
                rows[i].Item1, rows[i].Item2);
        if (unchanged) return;

        RowsContainer.Children.Clear();
        _builtCompact = compact;
        foreach (var (name, value) in rows)
            RowsContainer.Children.Add(EngineRowFactory.Build(name, value, "\u00b0C", compact));
    }
}
