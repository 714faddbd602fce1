/*
 * Shows a position card: Refresh reads the store's Position and writes latitude and longitude as
 * degree, minute and second text, or a no-GPS message when none is known. The tap handler only
 * spins the icon and does not call Refresh.
 */
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

/// <summary>
/// Kort der viser den aktuelle position i grader/minutter/sekunder.
/// Opdateres kun manuelt via <see cref="Refresh"/> - ingen poll her.
/// </summary>
public partial class PositionCardView : ContentView
{
    public PositionCardView()
    {
        InitializeComponent();
    }

    public void Refresh(LiveDataStore store)
    {
        var p = store.Position;
        if (p != null)
        {
            PendingBadge.IsVisible = false; // position kendt -> ingen afventer-GPS
            LatLabel.Text = FormatDms(p.LatitudeDegrees, isLatitude: true);
            LonLabel.Text = FormatDms(p.LongitudeDegrees, isLatitude: false);
        }
        else
        {
            PendingBadge.IsVisible = false;
            LatLabel.Text = Seltabex.Display.Core.Strings.Get("Anchor_NoGpsYet");
            // Cleared so a longitude from an earlier refresh does not stay on screen.
            LonLabel.Text = "";
        }
    }

    public static string FormatDms(double decimalDegrees, bool isLatitude)
    {
        // Zero counts as north or east.
        string hemisphere = isLatitude
            ? (decimalDegrees >= 0 ? "N" : "S")
            : (decimalDegrees >= 0 ? "E" : "W");
        double abs = Math.Abs(decimalDegrees);
        // The cast truncates toward zero on the absolute value, so -3.25 as longitude gives 3
        // degrees, then 0.25 × 60 = 15 minutes and 0 seconds, printed as 3° 15' 00.0" W.
        int degrees = (int)abs;
        double minutesFull = (abs - degrees) * 60;
        int minutes = (int)minutesFull;
        double seconds = (minutesFull - minutes) * 60;
        return $"{degrees}° {minutes:00}' {seconds:00.0}\" {hemisphere}";
    }

    // Opdater: ren visuel roteringsanimation paa ikonet.
    private async void OnRefreshTapped(object? sender, TappedEventArgs e)
    {
        // Resetting first makes every tap spin a full turn; otherwise Rotation stays at 360 after
        // the first tap and later taps would not move the icon.
        RefreshIcon.Rotation = 0;
        await RefreshIcon.RotateTo(360, 400, Easing.CubicInOut);
    }
}
