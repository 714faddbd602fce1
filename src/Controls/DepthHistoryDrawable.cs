using Seltabex.Display.Core;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

// ─── 30-Minute Depth History Drawable ────────────────────────────────────────
// Draws a filled area chart showing depth over the last 30 minutes.
// Deeper = top, shallow = bottom. Current depth pinned at right edge.
// X axis is wall-clock time.

/// <summary>
/// Draws a filled depth-over-time area chart for the last 30 minutes.
/// Deeper depth is at the top, shallow at the bottom. Current depth is at the right edge.
/// </summary>
public class DepthHistoryDrawable : IDrawable
{
    private const float LeftMargin = 40f; // room for Y axis labels
    private const float BottomMargin = 18f; // room for X axis time labels

    /// <summary>
    /// Sorted list of (time, depth) samples to plot. Most recent last.
    /// </summary>
    public IReadOnlyList<(DateTime time, double depth)> History { get; set; } = [];

    /// <summary>
    /// When non-null, renders a scrub cursor line and dot snapped to the nearest
    /// sample to this X coordinate (in canvas pixels).
    /// </summary>
    public float? ScrubX { get; set; }

    /// <summary>
    /// Whether the current scheme context is dark — drives grid and label
    /// colours so the chart reads correctly regardless of the active resource
    /// dictionary.
    /// </summary>
    public bool IsDark { get; set; } = true;

    /// <summary>
    /// Returns the nearest sample to the given canvas X coordinate, or null if
    /// History is empty. Matches the same plotting geometry used in Draw().
    /// </summary>
    public (DateTime time, double depth)? FindNearest(float touchX, RectF rect)
    {
        if (History.Count == 0)
        {
            return null;
        }

        // This clock is read separately from Draw's, so the snapped time can differ from Draw's
        // geometry by the gap between the two reads.
        var now = DateTime.UtcNow;
        var windowStart = now - TimeSpan.FromMinutes(30);
        // This is always 1800 seconds. The floor only guards the division below.
        var totalSeconds = Math.Max(1.0, (now - windowStart).TotalSeconds);
        var plotWidth = rect.Width - LeftMargin;

        // With no plot width the X mapping would divide by zero, so the most recent sample is
        // returned instead.
        if (plotWidth <= 0)
        {
            return History[^1];
        }

        // Touches outside the plot clamp to the window ends, so the result is always some sample
        // and never null.
        var normalizedX = Math.Clamp((touchX - LeftMargin) / plotWidth, 0f, 1f);
        var touchTime = windowStart.AddSeconds(normalizedX * totalSeconds);

        // Every sample is compared, including any outside the window. Ties go to the earlier
        // sample in History because OrderBy is stable.
        return History.OrderBy(p => Math.Abs((p.time - touchTime).TotalSeconds)).First();
    }

    /// <summary>
    /// Maps wall-clock time to X, and depth to Y (deeper = higher on canvas,
    /// shallow = lower). The area below the line is filled.
    /// </summary>
    public void Draw(ICanvas canvas, RectF rect)
    {
        var fillColor = IsDark ? Color.FromArgb("#3A2E1F") : Color.FromArgb("#D8CBA8");
        var fillLightBlue = IsDark ? Color.FromArgb("#7EB8D4") : Color.FromArgb("#2E7EA8");
        var gridColor = IsDark ? Color.FromArgb("#1A2240") : Color.FromArgb("#C8CCE0");
        var labelColor = IsDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6480");

        // Every change to colour, size and dash pattern stays between this call and RestoreState,
        // on both return paths.
        canvas.SaveState();
        // A line path needs at least two points, so one sample shows the placeholder text.
        if (History.Count < 2)
        {
            canvas.FontColor = labelColor;
            canvas.FontSize = 16f;

            canvas.DrawTextCentered(
                Strings.Get("Depth_NoDataYet"),
                rect.Width / 2,
                rect.Height / 2,
                16f,
                rect.Width);

            canvas.RestoreState();
            return;
        }

        var now = DateTime.UtcNow;
        var windowStart = now - TimeSpan.FromMinutes(30);
        var maxDepth = History.Max(p => p.depth);

        // Add 15% headroom above max, then round up to next even number
        var axisMaxDepth = Math.Max(2.0, Math.Ceiling((maxDepth + (maxDepth * 0.15)) / 2.0) * 2.0);

        var plotWidth = rect.Width - LeftMargin;
        var plotHeight = rect.Height - BottomMargin;

        // Maps wall-clock time to X, and depth to Y (deeper = higher)
        var totalSeconds = Math.Max(1.0, (now - windowStart).TotalSeconds);
        // Samples older than windowStart give X left of LeftMargin and are not clipped here.
        float PlotX(DateTime t) => LeftMargin + (float)((t - windowStart).TotalSeconds / totalSeconds) * plotWidth;
        // Depth 0 maps to the top edge (y = 0) and axisMaxDepth maps to plotHeight, so larger
        // depths land lower on the canvas.
        float PlotY(double depth) => (float)(depth / axisMaxDepth) * plotHeight;

        canvas.FontSize = 11f;

        // Grid lines and Y axis labels
        var gridStep = axisMaxDepth <= 10 ? 2.0 : axisMaxDepth <= 40 ? 5.0 : 10.0;

        for (var label = 0.0; label <= axisMaxDepth; label += gridStep)
        {
            var y = PlotY(label);

            canvas.StrokeColor = gridColor;
            canvas.StrokeSize = 1f;
            canvas.DrawLine(LeftMargin, y, rect.Width, y);

            canvas.FontColor = labelColor;
            canvas.DrawString(
                $"{label:0}m",
                0,
                y - 6f,
                34f,
                14f,
                HorizontalAlignment.Right,
                VerticalAlignment.Center,
                TextFlow.ClipBounds,
                0f);
        }

        // Build the area path — fill below the line
        var fillPath = new PathF();
        fillPath.MoveTo(PlotX(History[0].time), PlotY(History[0].depth));

        foreach (var (time, depth) in History.Skip(1))
        {
            fillPath.LineTo(PlotX(time), PlotY(depth));
        }

        // Close path down to plot bottom edge
        fillPath.LineTo(rect.Width, plotHeight);
        // The fill closes along the plotHeight line from the right edge to LeftMargin, whatever X
        // the first and last samples have.
        fillPath.LineTo(LeftMargin, plotHeight);
        fillPath.Close();

        canvas.FillColor = fillColor;
        canvas.FillPath(fillPath);

        // Build the line path — on top of the fill, stroke only
        var linePath = new PathF();
        linePath.MoveTo(PlotX(History[0].time), PlotY(History[0].depth));

        foreach (var (time, depth) in History.Skip(1))
        {
            linePath.LineTo(PlotX(time), PlotY(depth));
        }

        canvas.StrokeColor = fillLightBlue;
        canvas.StrokeSize = 2.5f;
        canvas.StrokeLineJoin = LineJoin.Round;
        canvas.DrawPath(linePath);

        // X axis time labels
        canvas.FontColor = labelColor;
        canvas.FontSize = 11f;

        canvas.DrawString(
            "-30 min",
            LeftMargin,
            plotHeight + 4f,
            rect.Width / 2f,
            16f,
            HorizontalAlignment.Left,
            VerticalAlignment.Top,
            TextFlow.ClipBounds,
            0f);

        canvas.DrawString(
            "nu",
            rect.Width / 2f,
            plotHeight + 4f,
            rect.Width / 2f,
            16f,
            HorizontalAlignment.Right,
            VerticalAlignment.Top,
            TextFlow.ClipBounds,
            0f);

        // Scrub cursor — drawn last so it sits on top of everything
        if (ScrubX.HasValue)
        {
            var nearest = FindNearest(ScrubX.Value, rect);
            if (nearest.HasValue)
            {
                var (time, depth) = nearest.Value;
                var x = PlotX(time);
                var y = PlotY(depth);

                // Vertical cursor line
                canvas.StrokeColor = fillLightBlue;
                canvas.StrokeSize = 1.5f;
                // The dash pattern is set only after every solid stroke, and RestoreState discards
                // it.
                canvas.StrokeDashPattern = [4f, 3f];
                canvas.DrawLine(x, 0f, x, plotHeight);

                // Dot at data point
                canvas.FillColor = fillLightBlue;
                canvas.FillCircle(x, y, 5f);
                canvas.StrokeSize = 2f;
                canvas.StrokeColor = IsDark
                    ? Microsoft.Maui.Graphics.Colors.White
                    : Microsoft.Maui.Graphics.Colors.Black;
                canvas.DrawCircle(x, y, 5f);
            }
        }

        canvas.RestoreState();
    }
}
