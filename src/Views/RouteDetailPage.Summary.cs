/*
 * Builds trip summary figures from recorded track points and provides style and theme-colour
 * helpers for the page; each aggregate uses only the points that carry its field.
 */
using Seltabex.Display;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using Plugin.Maui.Audio;

namespace Seltabex.Display.Views;

public partial class RouteDetailPage : ContentPage
{
    /// <summary>
    /// Checks the page's own resources before the application's, and returns null if neither has
    /// the key or the entry is not a Style.
    /// </summary>
    private Style? S(string key)
    {
        if (Resources.TryGetValue(key, out var local)) return local as Style;
        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var app) == true)
            return app as Style;
        return null;
    }

    /// <summary>
    /// Read again on every access, so the colours follow a theme change.
    /// </summary>
    private static bool IsDark => Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;
    private static Color Muted   => Color.FromArgb(IsDark ? "#9AA2B8" : "#4A4F5C");
    private static Color Divider => Color.FromArgb(IsDark ? "#1A2545" : "#D0D8E8");

    private static TripSummaryData? SummaryFromPoints(TripSummary trip, List<TripPoint> points)
    {
        var sogPts   = points.Where(p => p.Sog.HasValue).ToList();
        // When no point has a speed, the peak is null, so the maximum speed and its time stay
        // null.
        var peakPt   = sogPts.MaxBy(p => p.Sog);
        var depthPts = points.Where(p => p.Dep.HasValue).ToList();
        var windPts  = points.Where(p => p.Ws.HasValue).ToList();
        // Takes only the first engine's RPM from each point; each value counts as 60 seconds of
        // run time, so 45 values give 2700 seconds.
        var rpms     = points.Select(p => p.Engines is { Count: > 0 } e ? e[0].Rpm : null).Where(v => v.HasValue).Select(v => v!.Value).ToList();

        // Distance and fuel percentages come straight from the trip record.
        return new TripSummaryData {
            DistanceNm  = trip.DistanceNm,
            AvgSogKn    = sogPts.Count   > 0 ? sogPts.Average(p => p.Sog!.Value)        : null,
            MaxSogKn    = peakPt?.Sog,
            MaxSogUtc   = peakPt?.Ts,
            MinDepthM   = depthPts.Count > 0 ? depthPts.Min(p => p.Dep!.Value)       : null,
            AvgDepthM   = depthPts.Count > 0 ? depthPts.Average(p => p.Dep!.Value)   : null,
            AvgWindMs   = windPts.Count  > 0 ? windPts.Average(p => p.Ws!.Value)    : null,
            MaxWindMs   = windPts.Count  > 0 ? windPts.Max(p => p.Ws!.Value)        : null,
            Engines     = rpms.Count > 0
                ? [new TripEngineSummary { RunSeconds = rpms.Count * 60,
                    AvgRpm = rpms.Average(), MaxRpm = rpms.Max() }]
                : null,
            FuelStartPct = trip.StartFuelPercent,
            FuelEndPct   = trip.EndFuelPercent,
        };
    }
}
