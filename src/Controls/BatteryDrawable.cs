/*
 * Draws a battery gauge in a column 54 units wide, centred in the rect: a small terminal cap above
 * a rounded outline, then five stacked segments filled according to Percent and tinted with
 * BatteryColor. IsDark swaps the cap, outline and empty-segment colours.
 */
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Battery bird's-eye: rectangular body at top with terminal bump,
/// 5 segmented bars that fill bottom→top based on SOC.
/// </summary>
public class BatteryDrawable : IDrawable
{
    public double Percent { get; set; } = 100;
    public Color BatteryColor { get; set; } = Color.FromArgb("#6BC97A");
    public bool IsDark { get; set; } = true;

    const int Segments = 5;

    public void Draw(ICanvas canvas, RectF rect)
    {
        float cx = rect.Width / 2;
        float bw = 54, bh = rect.Height - 16;
        float bx = cx - bw / 2;
        float by = 14;

        float termW = 22, termH = 8;
        canvas.FillColor = IsDark ? Color.FromArgb("#28324A") : Color.FromArgb("#D0D8E8");
        canvas.FillRoundedRectangle(cx - termW / 2, 4, termW, termH, 3);

        canvas.StrokeColor = IsDark ? Color.FromArgb("#28324A") : Color.FromArgb("#8090C0");
        canvas.StrokeSize = 2;
        canvas.DrawRoundedRectangle(bx, by, bw, bh, 8);

        float segH = (bh - 14) / Segments;
        // Fill is measured in whole segments and Percent is not clamped. For example, Percent 50
        // gives 2.5: the two bottom segments fill fully, the middle one fills half its width from
        // the left, and the top two stay empty.
        float filled = (float)(Percent / 100.0 * Segments);

        float segRx = 2, segGap = 2f;
        for (int i = 0; i < Segments; i++)
        {
            // The loop index runs from the top down, while visIdx counts from the bottom, so the
            // fill starts at the lowest segment.
            int visIdx = Segments - 1 - i;
            float segY = by + segRx + (segGap + segH) * i;

            bool isFull = visIdx < (int)filled;
            float partial = (visIdx == (int)filled && filled % 1 > 0)
                ? filled % 1
                : (isFull ? 1f : 0f);

            if (partial > 0)
            {
                canvas.FillColor = BatteryColor.WithAlpha(0.8f);
                canvas.FillRoundedRectangle(bx + segRx, segY, (bw - segRx * 2) * partial, segH, 3);
            }
            else
            {
                canvas.FillColor = IsDark ? Color.FromArgb("#10162A") : Color.FromArgb("#DDE0E8");
                canvas.FillRoundedRectangle(bx + segRx, segY, bw - segRx * 2, segH, 3);
            }
        }
    }
}
