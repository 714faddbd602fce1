using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// Single-line dropdown with a transparent background and theme-aware
/// text and title colours, so the Border owns the chrome and
/// <see cref="Picker.Title"/> renders as an inline placeholder.
/// </summary>
public class BorderlessPicker : Picker
{
    public BorderlessPicker()
    {
        HorizontalTextAlignment = TextAlignment.End;
        BackgroundColor         = Colors.Transparent;
        FontSize                = 15;
        // The title colours match the entry's placeholder colours, so an empty picker and an empty
        // entry look the same.
        this.SetAppThemeColor(TextColorProperty,  Color.FromArgb("#6B7385"), Color.FromArgb("#8A93AB"));
        this.SetAppThemeColor(TitleColorProperty, Color.FromArgb("#A0A7B4"), Color.FromArgb("#5A6480"));
    }
}
