/*
 * Draws the weather scale as a horizontal gradient bar with fully rounded ends, placing each color
 * at its stop position divided by the last stop's position.
 */
using System.Text.Json;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System.Net;
using System.Net.Http;
using System.Web;
using Microsoft.Maui.Platform;
using Seltabex.Display.Core;
using Seltabex.Display.Controls;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

public partial class MapPage : ContentView
{
    private sealed partial class WeatherScaleDrawable : IDrawable
    {
        public void Draw(ICanvas canvas, RectF rect)
        {
            float maks = _stops[^1].Position;
            // A zero or negative maximum would break the offset division, so nothing is drawn.
            if (maks <= 0) return;
            var paint = new LinearGradientPaint { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // For example, positions 0, 25 and 50 become offsets 0, 0.5 and 1.
            foreach (var (t, cr) in _stops) paint.AddOffset(t / maks, cr);
            canvas.SetFillPaint(paint, rect);
            // A radius of half the height makes the ends semicircular.
            canvas.FillRoundedRectangle(rect, rect.Height / 2);
        }
    }
}
