/*
 * Shows speed over ground on an arc gauge and speed through water as text. Refresh passes SOG to
 * ApplySpeed and stores a compact SOG reading.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

public partial class SpeedInstrumentCard : ContentView, IInstrumentCard
{
    public SpeedInstrumentCard()
    {
        InitializeComponent();
    }

    /// <summary>One-line card state for compact mode: SOG.</summary>
    public CompactReading? Compact { get; private set; }

    internal static void ApplySpeed(ArcGaugeView gauge, double knots)
    {
        // Picks a scale ceiling: 25 knots exceeds 18 but not 28, giving 30.
        int max = knots > 38 ? 60 : knots > 28 ? 40 : knots > 18 ? 30 : 20;
        // The scale only grows, so it never shrinks back after speed drops.
        if (max > gauge.MaxValue) gauge.MaxValue = max;
        gauge.MajorStep = gauge.MaxValue > 40 ? 10 : 5;
        gauge.Value     = knots;
    }

    public void Refresh(LiveDataStore store)
    {
        var s    = store.Speed;
        var sog  = s?.SpeedOverGroundKnots;
        SpeedGauge.HasValue = sog.HasValue;
        // Missing SOG is drawn as 0, with HasValue already false.
        ApplySpeed(SpeedGauge, sog ?? 0);
        SpeedThroughWaterLabel.Text = s?.SpeedThroughWaterKnots is { } stw ? $"{stw:0.0} kn" : "-- kn";
        Compact = new CompactReading(Strings.Get("SpeedInstrumentCard_FART"),
            sog?.ToString("0.0") ?? "--", "kn", null);
    }
}
