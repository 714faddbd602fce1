/*
 * Shows the latest depth in meters on a label, to one decimal place or "--" when missing, and
 * copies that text into a compact reading on each refresh.
 */
using System.Diagnostics.CodeAnalysis;
using Seltabex.Display.Core;
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Controls;

public partial class DepthInstrumentCard : ContentView, IInstrumentCard
{
    public DepthInstrumentCard()
    {
        InitializeComponent();
        DepthSonar.Drawable = new DepthSonarDrawable();
    }

    /// <summary>
    /// Stays null until Refresh first runs; null! only silences the nullable warning.
    /// </summary>
    public CompactReading Compact { get; private set; } = null!;

    public void Refresh(Services.LiveDataStore store)
    {
        DepthValueLabel.Text = store.Depth?.DepthMeters?.ToString("0.0") ?? "--";
        Compact = new CompactReading(Core.Strings.Get("DepthInstrumentCard_DYBDE"), DepthValueLabel.Text, "m", null);
    }
}
