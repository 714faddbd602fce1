/*
 * Shows the current depth and a drawn depth history, and lets the user drag across the chart to
 * read one sample. Refresh feeds store data into the drawable and redraws, touches set a scrub
 * position and badge, and release clears both.
 */
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

public partial class DepthFullscreenView : ContentView, IInstrumentCard
{
    readonly DepthHistoryDrawable _drawable = new();

    public DepthFullscreenView()
    {
        InitializeComponent();
        Canvas.Drawable = _drawable;
        // Start and drag share one handler, so the readout follows the finger from first contact.
        Canvas.StartInteraction += OnCanvasTouch;
        Canvas.DragInteraction += OnCanvasTouch;
        Canvas.EndInteraction += OnCanvasReleased;
    }

    public void Refresh(LiveDataStore store)
    {
        // Shows "--" when Depth or its DepthMeters is null.
        DepthValueLabel.Text = store.Depth?.DepthMeters?.ToString("0.0") ?? "--";

        _drawable.History = store.DepthHistory;
        _drawable.IsDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme
            == Microsoft.Maui.ApplicationModel.AppTheme.Dark;

        Canvas.Invalidate();
    }

    void OnCanvasTouch(object? sender, Microsoft.Maui.Controls.TouchEventArgs e)
    {
        if (e.Touches.Length == 0) return;
        var point = e.Touches[0];
        var size = new Microsoft.Maui.Graphics.RectF(0, 0, (float)Canvas.Width, (float)Canvas.Height);
        var target = _drawable.FindNearest(point.X, size);
        // With no nearest sample, the previous scrub line and badge stay as they were.
        if (target is not (var ts, var meters)) return;

        _drawable.ScrubX = point.X;
        Canvas.Invalidate();

        // The colons are escaped so the custom time format prints them literally.
        ScrubValueLabel.Text = $"{ts.ToLocalTime():HH\\:mm\\:ss} · {meters:0.0} m";
        ScrubValueBadge.IsVisible = true;
    }

    void OnCanvasReleased(object? sender, Microsoft.Maui.Controls.TouchEventArgs e)
    {
        _drawable.ScrubX = null;
        Canvas.Invalidate();
        ScrubValueBadge.IsVisible = false;
    }
}
