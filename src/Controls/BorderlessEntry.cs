using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Single-line entry with a transparent background and theme-aware text
/// and placeholder colours, so the field's chrome is owned by its
/// surrounding Border.
/// </summary>
public class BorderlessEntry : Entry
{
    public BorderlessEntry()
    {
        // The typed value sits against the trailing edge of the field.
        HorizontalTextAlignment = TextAlignment.End;
        BackgroundColor         = Colors.Transparent;
        FontSize                = 15;
        // The first colour applies in the light theme and the second in the dark theme.
        this.SetAppThemeColor(TextColorProperty,        Color.FromArgb("#3A4458"), Color.FromArgb("#C8CEDA"));
        this.SetAppThemeColor(PlaceholderColorProperty, Color.FromArgb("#A0A7B4"), Color.FromArgb("#5A6480"));
    }
}
