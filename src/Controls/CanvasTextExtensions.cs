using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

/// <summary>Text-drawing helpers for canvases.</summary>
public static class CanvasTextExtensions
{
    /// <summary>Draws text centred on <paramref name="centerX"/>/<paramref name="centerY"/>, clipped to a box <paramref name="maxWidth"/> wide and two font sizes high. Does nothing for empty text or a non-positive box.</summary>
    public static void DrawTextCentered(this ICanvas canvas, string text, float centerX, float centerY, float fontSize, float maxWidth)
    {
        // The box is two font sizes tall so the line has room above and below when vertically
        // centred.
        float lineHeight = fontSize * 2;
        if (maxWidth <= 0 || lineHeight <= 0 || string.IsNullOrEmpty(text)) return;
        // The box's left edge sits half its width left of centerX. Text wider than the box is
        // clipped.
        canvas.DrawString(text, centerX - maxWidth / 2, centerY - lineHeight / 2, maxWidth, lineHeight, HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
    }
}
