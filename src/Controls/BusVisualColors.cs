/*
 * Supplies theme-matched colours: each property rereads the requested theme on every access and
 * returns its dark or light hex value, so the results follow theme changes without caching.
 */
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

internal static class BusVisualColors
{
    /// <summary>
    /// With no current application the comparison is false, so the light palette is used.
    /// </summary>
    public static bool Dark =>
        Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;
    public static Color Accent => Color.FromArgb(Dark ? "#7EB8D4" : "#2E7EA8");
    public static Color Gold => Color.FromArgb(Dark ? "#C8A96E" : "#D97706");
    public static Color Port => Color.FromArgb(Dark ? "#E06B6B" : "#C0392B");
    public static Color Starboard => Color.FromArgb(Dark ? "#6BC97A" : "#2E8B45");
    public static Color Track => Color.FromArgb(Dark ? "#1A2240" : "#DCE1EC");
    public static Color Muted => Color.FromArgb(Dark ? "#5A6480" : "#9AA3B8");
    public static Color Text => Color.FromArgb(Dark ? "#E8EDF5" : "#0F1A2E");
    public static Color Label => Color.FromArgb(Dark ? "#8A9AB8" : "#5A6480");
}
