/*
 * Defines two fixed durations, 2.5 and 4 seconds, shared across the partial overlay class.
 */
namespace Seltabex.Display.Views;

public partial class WelcomeOverlay : ContentView
{
    private static readonly TimeSpan SplashMin = TimeSpan.FromSeconds(2.5);
    private static readonly TimeSpan SplashMax = TimeSpan.FromSeconds(4.0);
}
