using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Seltabex.Display.Models;

namespace Seltabex.Display.Controls;

/// <summary>
/// Helpers for rendering the shore-power recency dot consistently across
/// pages: turn the dot amber (with no pulse) once the snapshot is older
/// than <see cref="StaleAfter"/>, otherwise pulse briefly on every fresh
/// reading so the user has an at-a-glance "still alive" cue.
/// </summary>
public static class ShorePowerAge
{
    /// <summary>A reading older than this is rendered as stale.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    private static readonly SolidColorBrush StaleBrush = new(Color.FromArgb("#D9A13B"));
    private static readonly SolidColorBrush FreshDark  = new(Color.FromArgb("#5FB98A"));
    private static readonly SolidColorBrush FreshLight = new(Color.FromArgb("#2E9C66"));

    /// <summary>
    /// A null snapshot or a missing MeasuredUtc counts as fresh, not stale.
    /// </summary>
    public static bool IsStale(ShorePowerInfo? sp)
        => sp?.MeasuredUtc is { } t && DateTime.UtcNow - t > StaleAfter;

    /// <summary>Updates <paramref name="dot"/>'s fill + pulse based on the snapshot age.</summary>
    public static void ShowDot(Ellipse dot, ShorePowerInfo sp, ref DateTime? lastSeen, bool isDark)
    {
        if (IsStale(sp))
        {
            // Stop any running fade so it cannot keep dimming the amber dot.
            dot.CancelAnimations();
            dot.Fill    = StaleBrush;
            dot.Opacity = 1;
            return;
        }

        dot.Fill = isDark ? FreshDark : FreshLight;
        // Pulse only when LastSeenUtc changes; the caller keeps lastSeen per dot, so repeat calls
        // with the same reading leave the fade alone.
        if (sp.LastSeenUtc == lastSeen) return;

        lastSeen = sp.LastSeenUtc;
        dot.CancelAnimations();
        // Reset first, because the previous fade left opacity at 0.25 and would show no pulse.
        dot.Opacity = 1;
        _ = dot.FadeToAsync(0.25, 900, Easing.CubicOut);
    }
}
