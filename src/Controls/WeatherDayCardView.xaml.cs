/*
 * Shows one forecast day as a tappable card. SetData copies preformatted strings into the labels
 * and colours the card from the day's weather code. A tap calls FullscreenTapGuard.Mark and then
 * raises Tapped.
 */
using Microsoft.Maui.Controls.Shapes;
using Seltabex.Display.Models;

namespace Seltabex.Display.Controls;

public partial class WeatherDayCardView : ContentView
{
    /// <summary>
    /// Holds the values last passed to SetData, so Tapped handlers can read them from the sender.
    /// </summary>
    public WeatherDay Day { get; private set; }
    public string DateLabelText { get; private set; } = "";
    public event EventHandler? Tapped;

    public WeatherDayCardView()
    {
        InitializeComponent();
    }

    public void SetData(string dateLabel, string emoji, string tempRange,
        string description, string precip, string wind, WeatherDay day)
    {
        Day = day;
        DateLabelText = dateLabel;
        DateLabel.Text = dateLabel;
        EmojiIcon.Emoji = emoji;
        TempLabel.Text = tempRange;
        DescriptionLabel.Text = description;
        PrecipLabel.Text = precip;
        WindLabel.Text = wind;
        // Both the card background and the date accent colour come from the same WeatherCode.
        Card.Background = WeatherColors.CardBackground(day.WeatherCode, 1f);
        DateLabel.TextColor = WeatherColors.Accent(day.WeatherCode);
    }

    void OnTapped(object sender, TappedEventArgs e)
    {
        // Marked before Tapped is raised, so the guard is set before any subscriber runs.
        FullscreenTapGuard.Mark();
        Tapped?.Invoke(this, EventArgs.Empty);
    }
}
