/*
 * Paints a full-canvas vignette and, when the app's requested theme is dark, three translucent
 * sine-wave bands along the bottom edge beneath it. Draw reads the theme on every call, lays the
 * waves back to front, then covers everything with a radial gradient. _phase is the only state,
 * and AdvancePhase shifts it so that successive Draw calls move the waves; animation depends on a
 * caller invoking it between redraws.
 */
using System;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>
/// Vignette plus subtle moving water-specular highlights, the waves drawn only in the dark theme.
/// </summary>
internal class VignetteDrawable : IDrawable
{
    /// <summary>
    /// Phase accumulator in radians. Each layer scales it by its own factor (0.5, 0.75 or 1.0), so
    /// the front band drifts twice as fast as the back one.
    /// </summary>
    private float _phase;

    public void AdvancePhase() => _phase += 0.028f;

    public void Draw(ICanvas canvas, RectF rect)
    {
        var app = Microsoft.Maui.Controls.Application.Current;
        // A null Application gives false here, so only the light vignette is drawn.
        var isDark = app?.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;

        if (isDark)
        {
            // Layers are drawn back to front, and each later one sits lower, swings wider and is
            // more opaque. The added 1.7 and 3.1 offset the crests so the bands don't line up.
            DrawWaveLayer(canvas, rect, baseYFraction: 0.92f, amplitude: 8f, wavelength: 260f,
                          phase: _phase * 0.5f,
                          color: Color.FromArgb("#1A2E44").WithAlpha(0.100f),
                          highlightColor: Color.FromArgb("#9FD8FF").WithAlpha(0.070f));

            DrawWaveLayer(canvas, rect, baseYFraction: 0.96f, amplitude: 10f, wavelength: 200f,
                          phase: _phase * 0.75f + 1.7f,
                          color: Color.FromArgb("#16273A").WithAlpha(0.16f),
                          highlightColor: Color.FromArgb("#B7E4FF").WithAlpha(0.10f));

            DrawWaveLayer(canvas, rect, baseYFraction: 1.0f, amplitude: 13f, wavelength: 170f,
                          phase: _phase * 1.0f + 3.1f,
                          color: Color.FromArgb("#0E1A28").WithAlpha(0.24f),
                          highlightColor: Color.FromArgb("#D3F0FF").WithAlpha(0.15f));
        }

        // Drawn after the waves so the darkened edges also dim them.
        var vignetteEdge = isDark
            ? Color.FromArgb("#99000000")
            : Color.FromArgb("#33101826");
        // Coordinates are relative to the rect. The centre stays clear out to 30% of the radius,
        // then ramps to the edge color at 0.7 of the rect size.
        var vignette = new RadialGradientPaint
        {
            Center = new Point(0.5, 0.5),
            Radius = 0.7,
            GradientStops = new[]
            {
                new PaintGradientStop(0.3f, Colors.Transparent),
                new PaintGradientStop(1.0f, vignetteEdge),
            },
        };
        canvas.SetFillPaint(vignette, rect);
        canvas.FillRectangle(rect);
    }

    private static void DrawWaveLayer(ICanvas canvas, RectF rect, float baseYFraction, float amplitude, float wavelength,
                                      float phase, Color color, Color highlightColor)
    {
        // For example, a height of 800 with fraction 0.92 gives a baseline of 736. At fraction 1.0
        // the lower half of the wave falls below the rect.
        var baseY = rect.Height * baseYFraction;
        var step = 5f;

        var curvePath = new PathF();
        curvePath.MoveTo(0, baseY + amplitude * (float)Math.Sin(phase));

        // Samples every 5 px. If the width isn't a multiple of 5, the last point stops short of
        // the right edge.
        for (float x = step; x <= rect.Width; x += step)
        {
            var y = baseY + amplitude * (float)Math.Sin(x / wavelength + phase);
            curvePath.LineTo(x, y);
        }

        // Same curve as curvePath, closed down to the bottom corners so the area below the wave is
        // filled.
        var fillPath = new PathF();
        fillPath.MoveTo(0, rect.Height);
        fillPath.LineTo(0, baseY + amplitude * (float)Math.Sin(phase));

        for (float x = step; x <= rect.Width; x += step)
        {
            var y = baseY + amplitude * (float)Math.Sin(x / wavelength + phase);
            fillPath.LineTo(x, y);
        }

        fillPath.LineTo(rect.Width, rect.Height);
        fillPath.Close();

        // The fade runs from the crest top, which is transparent, to 3.5 amplitudes below the
        // baseline, capped at the bottom, as fractions of height. For baseline 736 and amplitude 8
        // it runs from 728 to 764.
        var fadeTo = Math.Min(rect.Height, baseY + amplitude * 3.5f);
        var gradient = new LinearGradientPaint
        {
            StartPoint = new Point(0, (baseY - amplitude) / rect.Height),
            EndPoint = new Point(0, fadeTo / rect.Height),
            GradientStops = new[]
            {
                new PaintGradientStop(0.0f, color.WithAlpha(0.0f)),
                new PaintGradientStop(1.0f, color),
            },
        };
        canvas.SetFillPaint(gradient, rect);
        canvas.FillPath(fillPath);

        canvas.StrokeColor = highlightColor;
        // Stroke width is 30% of amplitude with a floor of 1.5, so 8 gives 2.4 and 13 gives 3.9.
        canvas.StrokeSize = Math.Max(1.5f, amplitude * 0.3f);
        canvas.StrokeLineCap = LineCap.Round;
        canvas.DrawPath(curvePath);
    }
}
