using Seltabex.Display.Services;
using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Controls;

/// <summary>An empty grid position. Drawn as a dashed outline, shown only in edit mode.</summary>
public sealed class SpacerCard : ContentView, IInstrumentCard
{
    private readonly Border _outline;

    public SpacerCard()
    {
        // Hidden outside edit mode so the board reads as seamless.
        _outline = new Border { IsVisible = false, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 4 }, StrokeShape = new RoundRectangle { CornerRadius = 14 }, BackgroundColor = Colors.Transparent };
        // First colour for the light theme, second for the dark.
        _outline.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#B8C2D6"), Color.FromArgb("#3A4A78"));
        Content = _outline;
    }

    /// <summary>
    /// A spacer has no reading to summarise.
    /// </summary>
    public CompactReading? Compact => null;
    /// <summary>
    /// Nothing here depends on live data.
    /// </summary>
    public void Refresh(LiveDataStore store) { }
    public void SetEditMode(bool editing) => _outline.IsVisible = editing;
}
