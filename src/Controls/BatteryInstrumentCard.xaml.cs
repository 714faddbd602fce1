/*
 * Shows battery voltage and charge rows on a card. Refresh filters the store's batteries by
 * SourceKey, orders them by source then instance, and exposes the first voltage as a compact
 * reading. Existing row views are updated in place when the row count and compact layout still
 * match; otherwise the rows are rebuilt. BatteryLabel picks a configured sensor name or a numbered
 * fallback.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

public partial class BatteryInstrumentCard : ContentView, IInstrumentCard, ISourceFilterable
{
public string? SourceKey { get; set; }  public BatteryInstrumentCard()
    {
        
        InitializeComponent();  }

    const double CompactCardWidth = 240;
    bool _builtCompact;

    public CompactReading? Compact { get; private set; }

    public void Refresh(LiveDataStore store)
    {
        // A null SourceKey shows every battery in the store.
        var rows = store.Batteries.Where(b => SourceKey == null || b.Key == SourceKey)
            .OrderBy(b => b.Source).ThenBy(b => b.Instance).ToList();
        // Width is not positive before layout, so the card counts as non-compact until it has a
        // real width.
        var compact = Width > 0 && Width < CompactCardWidth;
        Compact = new CompactReading(Strings.Get("BatteryInstrumentCard_BATTERIER"), rows.FirstOrDefault()?.VoltageV?.ToString("0.0") ?? "--", "V", null);
        var model = rows.Count == 0
            ? new[] { ("Batteri", "--", (string?)null) }
            : rows.Select(b => (BatteryLabel.For(store, b, store.Batteries.Count),
                b.VoltageV?.ToString("0.0") ?? "--", b.SocPercent is { } soc ? $"{soc:0}%" : null)).ToArray();
        // Kept index-aligned with model, including the single null for the placeholder row, so
        // voltages[i] matches model[i].
        var voltages = rows.Count == 0 ? [(double?)null] : rows.Select(b => b.VoltageV).ToArray();
        // Any TryUpdate that returns false stops the loop and falls through to a full rebuild.
        if (RowsContainer.Children.Count == model.Length && compact == _builtCompact)
        {
            var ok = true;
            for (var i = 0; i < model.Length && ok; i++)
                ok = BatteryRowFactory.TryUpdate(RowsContainer.Children[i], model[i].Item1, model[i].Item2, model[i].Item3, voltages[i]);
            if (ok) return;
        }

        RowsContainer.Children.Clear();
        _builtCompact = compact;
        if (rows.Count == 0)
        {
            RowsContainer.Children.Add(BatteryRowFactory.Build("Batteri", "--", null, null, compact));
            return;
        }
        // Three or more rows get tighter spacing.
        RowsContainer.Spacing = rows.Count > 2 ? 4 : 10;
        foreach (var bat in rows)
        {
            var label = BatteryLabel.For(store, bat, store.Batteries.Count);
            var volt = bat.VoltageV?.ToString("0.0") ?? "--";
            var soc = bat.SocPercent is { } s ? $"{s:0}%" : null;
            RowsContainer.Children.Add(BatteryRowFactory.Build(label, volt, soc, bat.VoltageV, Width > 0 && Width < CompactCardWidth));
        }
    }
}

static class BatteryLabel
{
    public static string For(LiveDataStore store, BatteryValue battery, int totalBatteries)
    {
        // Looks up a name by battery key first, then by instance number.
        var named = store.FindSensorName("battery", battery.Key) ?? store.FindSensorName("battery", battery.Instance.ToString());
        if (!string.IsNullOrWhiteSpace(named)) return named!;
        // Shows instance plus one, so instance 0 reads "Batteri 1". The source is added when
        // several batteries share that instance.
        if (store.Batteries.Count(b => b.Instance == battery.Instance) > 1) return $"Batteri {battery.Instance + 1} (kilde {battery.Source})";
        return totalBatteries > 1 ? $"Batteri {battery.Instance + 1}" : "Batteri";
    }
}
