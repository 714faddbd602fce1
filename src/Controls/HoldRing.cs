/*
 * Shows a circular progress ring at a press point after a short delay, fills it over a fixed time,
 * and hides it when stopped. Start sizes and places the view, waits DelayMs, then animates the
 * drawable's Progress from 0 to 1. Stop cancels the pending wait and aborts that animation, and
 * after a completed hold it plays a grow-and-fade before hiding.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

// Circular hold-to-activate indicator: once a card has been pressed for
// DelayMs a ring anchored to the press point appears and fills over FillMs;
// stopping early just hides it. It is InputTransparent so it never steals
// touches or double-taps.
public sealed class HoldRing : GraphicsView
{
    public const int DelayMs = 150;
    public const int FillMs = 1200;
    /// <summary>
    /// Delay plus fill, 150 + 1200 = 1350 ms, the length of a full hold.
    /// </summary>
    public static TimeSpan Total => TimeSpan.FromMilliseconds(DelayMs + FillMs);

    private const string AnimationName = "HoldRingFill";

    private readonly RingDrawable _drawable = new();
    private CancellationTokenSource? _cts;

    public HoldRing()
    {
        Drawable = _drawable;
        InputTransparent = true;
        IsVisible = false;
        HorizontalOptions = LayoutOptions.Start;
        VerticalOptions = LayoutOptions.Start;
        BackgroundColor = Colors.Transparent;
    }

    // (x, y) is the center of the ring.
    public async void Start(double x, double y, double size)
    {
        // Cancels any earlier run, whose pending delay then ends so it returns without showing or
        // hiding anything.
        Stop();
        var cts = _cts = new CancellationTokenSource();
        WidthRequest = HeightRequest = size;
        TranslationX = x - size / 2;
        TranslationY = y - size / 2;
        _drawable.Progress = 0;
        // Reset because a completed Stop leaves the view scaled to 1.12 and faded to 0.
        Scale = 1;
        Opacity = 1;
        try { await Task.Delay(DelayMs, cts.Token); } catch (TaskCanceledException) { return; }
        IsVisible = true;
        Invalidate();
        this.Animate(AnimationName, p =>
        {
            _drawable.Progress = (float)p;
            Invalidate();
        }, 0, 1, 16, (uint)FillMs, Easing.Linear);
        try { await Task.Delay(2000, cts.Token); } catch (TaskCanceledException) { return; }
        // The ring is hidden automatically 2000 ms after the fill starts; the reference check
        // skips this when a newer Start has replaced the token source.
        if (ReferenceEquals(_cts, cts)) Stop();
    }

    public async void Stop(bool completed = false)
    {
        _cts?.Cancel();
        _cts = null;
        this.AbortAnimation(AnimationName);
        if (!IsVisible) return;
        if (completed)
        {
            _drawable.Progress = 1;
            Invalidate();
            await Task.WhenAll(
                this.ScaleTo(1.12, 200, Easing.CubicOut),
                this.FadeTo(0, 250));
        }
        IsVisible = false;
    }

    private sealed class RingDrawable : IDrawable
    {
        public float Progress;                       // 0..1 fill
        public void Draw(ICanvas canvas, RectF rect)
        {
            var d = Math.Min(rect.Width, rect.Height);
            if (d < 10) return;
            var cx = rect.Center.X;
            var cy = rect.Center.Y;
            // The 12-wide progress stroke reaches 6 beyond this radius, so its outer edge stays 3
            // units inside the circle.
            var r = d / 2 - 9;

            canvas.FillColor = Color.FromArgb("#470B1020");
            canvas.FillCircle(cx, cy, d / 2);
            canvas.StrokeColor = Color.FromArgb("#99F3ECDD");
            canvas.StrokeSize = 8;
            canvas.DrawCircle(cx, cy, r);
            if (Progress <= 0) return;
            canvas.StrokeColor = Color.FromArgb("#4CB37A");
            canvas.StrokeSize = 12;
            canvas.StrokeLineCap = LineCap.Round;
            var path = new PathF();
            // The arc starts at the top and sweeps 360 * Progress degrees as a polyline of up to
            // 64 segments; Progress 0.5 gives 32 segments ending at the bottom.
            var n = Math.Max(2, (int)(64 * Progress));
            for (var i = 0; i <= n; i++)
            {
                var a = (-90f + 360f * Progress * i / n) * Math.PI / 180;
                var p = new PointF(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a));
                if (i == 0) path.MoveTo(p); else path.LineTo(p);
            }
            canvas.DrawPath(path);
        }
    }
}
