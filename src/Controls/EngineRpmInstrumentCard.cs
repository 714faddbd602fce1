/*
 * Shows engine speed for the engines in a LiveDataStore, limited to the one whose instance matches
 * SourceKey when it is set. Each Refresh call sets a compact summary from the first engine. It
 * then fills RowsContainer with either a strip of arc gauges or a list of text rows. The strip is
 * reset before rows are reused or rebuilt, and _builtCompact records which row layout currently
 * fills the container.
 */
#nullable enable
using System.Linq;
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Controls;

[XamlProcessing(XamlInflator.SourceGen, XamlCompilationOptions.Compile)]
public partial class EngineRpmInstrumentCard : ContentView, IInstrumentCard, ISourceFilterable
{
    public string? SourceKey { get; set; }
    public double MaxGaugeSize { get; set; } = 260;
    private const double CompactCardWidth = 240;
    private bool _builtCompact;
    /// <summary>
    /// Gauge defaults run from 0 to 4000 with labels divided by 1000, so the 2000 tick reads 2;
    /// Refresh may raise the maximum.
    /// </summary>
    private readonly EngineGaugeStrip _gauges = new(g =>
    {
        g.MinValue = 0;
        g.MaxValue = 4000;
        g.MajorStep = 1000;
        g.MinorStep = 250;
        g.LabelDivisor = 1000;
        g.Unit = "o/min";
        g.SetAppThemeColor(ArcGaugeView.GaugeColorProperty, Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
    });

    public EngineRpmInstrumentCard() { InitializeComponent(); }

    public CompactReading? Compact { get; private set; }

    public void Refresh(LiveDataStore store)
    {
        var engines = store.Engines
            .Where(e => SourceKey == null || e.Instance.ToString() == SourceKey)
            .OrderBy(e => e.Instance).ToList();
        // A width of 0, before the first layout, counts as wide.
        bool narrow = Width > 0 && Width < CompactCardWidth;
        string mirror = Strings.Get("EngineRpmInstrumentCard_MOTOR");
        double? compactRpm = engines.FirstOrDefault()?.Rapid?.Rpm;
        Compact = new CompactReading(mirror, compactRpm?.ToString("0") ?? "--", "o/min", null);
        if (engines.Count == 0 && EngineCardText.MissingEngineName(store, SourceKey) is { } missing)
        {
            // With no matching engine but a known missing name, a single gauge with no value is
            // shown.
            _gauges.Show(this, RowsContainer, [(missing, (double?)null)], null, MaxGaugeSize);
            return;
        }
        var rows = engines.Count == 0
            ? new[] { (Name: "Motor", Value: "--") }
            : engines.Select(e => (Name: store.FindSensorName("engine", e.Instance.ToString()) ?? (store.Engines.Count > 1 ? $"Motor {e.Instance + 1}" : "Motor"), Value: e.Rapid?.Rpm.ToString("0") ?? "--")).ToArray();
        if (engines.Count > 0 && EngineGaugeStrip.Fits(engines.Count, narrow))
        {
            // Shared max per card: two motors that look 500 rpm apart as text
            // must still be compared on the same scale.
            double observed = engines.Max(e => e.Rapid?.Rpm ?? 0);
            // The highest reading picks the band for the shared scale: 4200 rpm gives 5000 and
            // 5000 rpm gives 6000. The callback only raises MaxValue and never lowers it.
            int max = observed > 4800 ? 6000 : observed > 3800 ? 5000 : 4000;
            _gauges.Show(this, RowsContainer,
                engines.Select((e, i) => (rows[i].Name, e.Rapid?.Rpm)).ToList(),
                g => { if (max > g.MaxValue) g.MaxValue = max; }, MaxGaugeSize);
            return;
        }
        _gauges.Reset();
        // Rows are updated in place only when the count and layout mode match and every TryUpdate
        // succeeds; otherwise all rows are rebuilt.
        if (RowsContainer.Children.Count == rows.Length && narrow == _builtCompact)
        {
            bool ok = true;
            for (int i = 0; i < rows.Length && ok; i++)
                ok = EngineRowFactory.TryUpdate(RowsContainer.Children[i], rows[i].Name, rows[i].Value);
            if (ok) return;
        }
        RowsContainer.Children.Clear();
        _builtCompact = narrow;
        foreach (var row in rows)
            RowsContainer.Children.Add(EngineRowFactory.Build(row.Name, row.Value, "rpm", narrow));
    }
}
