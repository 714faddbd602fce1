/*
 * Maps a signal reading to a level from 1 to 4 and builds four rising bars, lighting the first
 * bars up to that level in one colour set by the level.
 */
namespace Seltabex.Display.Controls;

/// <summary>The WiFi-signal style 1–4 bars, bottom-aligned so taller bars read as stronger.
/// Below -80 dBm still draws one lit bar.</summary>
public static class SignalBars
{
    /// <summary>
    /// For example, -65 is below -60 but at least -70, so it gives 3.
    /// </summary>
    public static int Level(int rssi) => rssi >= -60 ? 4 : rssi >= -70 ? 3 : rssi >= -80 ? 2 : 1;

    public static View Create(int rssi)
    {
        int level = Level(rssi);
        var bars = new HorizontalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, HeightRequest = 16 };
        for (int i = 1; i <= 4; i++)
        {
            // Bar heights are 7, 10, 13 and 16, so the tallest fills the stack's 16 height.
            bars.Add(new BoxView
            {
                WidthRequest = 4,
                HeightRequest = 4 + i * 3,
                CornerRadius = 1,
                VerticalOptions = LayoutOptions.End,
                Color = i <= level
                    ? Color.FromArgb(level >= 3 ? "#6FCF97" : level == 2 ? "#F2C230" : "#E08A8A")
                    : Color.FromArgb("#34406A")
            });
        }
        return bars;
    }
}
