/*
 * Hosts the position card full-screen: Refresh passes the store straight to that card, and a tap
 * on the safety element raises SafetyRequested.
 */
namespace Seltabex.Display.Controls;

public partial class PositionFullscreenView : global::Microsoft.Maui.Controls.ContentView, global::Seltabex.Display.Controls.IInstrumentCard
{
    public event global::System.EventHandler SafetyRequested;

    public PositionFullscreenView()
    {
        InitializeComponent();
    }

    public void Refresh(global::Seltabex.Display.Services.LiveDataStore store) { PositionCard.Refresh(store); }

    /// <summary>
    /// The guard is marked before any subscriber runs.
    /// </summary>
    private void OnSafetyRequestedTapped(object sender, global::Microsoft.Maui.Controls.TappedEventArgs e) { FullscreenTapGuard.Mark(); SafetyRequested?.Invoke(this, System.EventArgs.Empty); }
}
