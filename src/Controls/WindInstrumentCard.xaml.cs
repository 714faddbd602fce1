/*
 * Shows a wind reading pulled from a LiveDataStore in a speed label, a gauge and a mode label, and
 * keeps a compact version for smaller layouts.
 */
using Seltabex.Display.Services;
using Seltabex.Display.Core;
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Controls;

public partial class WindInstrumentCard : ContentView, IInstrumentCard
{
    public WindInstrumentCard()
    {
        InitializeComponent();
    }

    public void Refresh(LiveDataStore store)
    {
        var (display, aws, isTrue) = WindReading.Get(store);

        // A null speed shows "--" rather than a number.
        SpeedValueLabel.Text = display?.ToString("0.0") ?? "--";

        WindGauge.SpeedKnots = display;
        WindGauge.AngleDegrees = aws;

        var mode = WindReading.Label(isTrue);
        // The label text is set only when the mode differs from what is shown.
        if (ModeLabel.Text != mode) ModeLabel.Text = mode;

        // Uses the label's text, so a missing speed also shows "--" here.
        Compact = new CompactReading(Strings.Get("WindInstrumentCard_VIND"), SpeedValueLabel.Text, "kn");
    }

    public CompactReading? Compact { get; private set; }
}
