/*
 * Drives the fullscreen wind gauge and two pill toggles for apparent and true wind. Each Refresh
 * copies speed and angle from WindReading.Get into WindGauge and restyles the toggles. A tap sets
 * the shared WindReading.PreferTrue flag and then re-runs Refresh with the last store. Before the
 * first Refresh, a tap only changes the preference. The highlighted toggle follows the trueActive
 * flag returned by Get, not PreferTrue directly.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

/// <summary>
/// DS-W2: the true/apparent gauge in fullscreen, with a toggle between the two
/// wind datasets (distinct colours). The true-wind toggle is dimmed when the
/// true-wind dataset is unavailable.
/// </summary>
public partial class WindFullscreenView : ContentView, IInstrumentCard
{
    readonly Border _apparent;
    readonly Border _true;
    /// <summary>
    /// Holds the store from the most recent Refresh so a toggle tap can redraw at once; it stays
    /// null until Refresh has run.
    /// </summary>
    LiveDataStore? _store;

    public WindFullscreenView()
    {
        InitializeComponent();
        _apparent = ModeButton(false);
        _true = ModeButton(true);
        ModeToggle.Children.Add(_apparent);
        ModeToggle.Children.Add(_true);
    }

    Border ModeButton(bool isTrue) =>
        FullscreenTapGuard.Guard(new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            StrokeThickness = 1.5,
            Padding = new Thickness(22, 10),
            MinimumWidthRequest = 120,
            Background = Colors.Transparent,
            Content = new Label
            {
                Text = WindReading.Label(isTrue),
                FontFamily = "Outfit", FontSize = 15, FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            },
            GestureRecognizers =
            {
                new TapGestureRecognizer { Command = new Command(() => {
                    FullscreenTapGuard.Mark();
                    WindReading.PreferTrue = isTrue;
                    if (_store != null) Refresh(_store);
                })}
            }
        })!;

    public void Refresh(LiveDataStore store)
    {
        _store = store;
        var (speed, angle, trueActive) = WindReading.Get(store);
        WindGauge.SpeedKnots = speed;
        WindGauge.AngleDegrees = angle;

        // Colours are read from the current theme on every Refresh, so a theme change appears only
        // after the next Refresh.
        var active = Application.Current?.RequestedTheme == AppTheme.Dark
            ? Color.FromArgb("#C8A96E") : Color.FromArgb("#D97706");
        var inactive = Application.Current?.RequestedTheme == AppTheme.Dark
            ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6480");
        // The two selection flags are complementary, so exactly one button is styled as selected.
        foreach (var (btn, sel) in new[] { (_apparent, !trueActive), (_true, trueActive) })
        {
            // An unselected button uses the inactive colour at 40% alpha for its stroke but at
            // full strength for its label.
            btn.Stroke = sel ? active : inactive.WithAlpha(0.4f);
            btn.BackgroundColor = sel ? active.WithAlpha(0.14f) : Colors.Transparent;
            ((Label)btn.Content).TextColor = sel ? active : inactive;
        }
        // Dimming is separate from selection: a true button that is selected while its dataset is
        // unavailable keeps the selected colours but drops to opacity 0.4.
        _true.Opacity = WindReading.TrueAvailable(store) ? 1 : 0.4;
    }
}
