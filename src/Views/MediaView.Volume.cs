/*
 * Sends volume, mute and power commands for the media view, debouncing slider moves so that a
 * quick drag sends only its last value.
 */
using Seltabex.Display.Models;

namespace Seltabex.Display.Views;

public partial class MediaView : ContentView
{
    void AttachVolumeSlider(Slider slider, Label value, Microsoft.Maui.Controls.Shapes.Path icon, int zone)
    {
        slider.ValueChanged += (_, e) =>
        {
            var volLabel = value;
            var volIcon = icon;
            var v = (int)Math.Round(e.NewValue);
            ShowVolume(volLabel, volIcon, v, Player?.Muted == true);

            // Changes applied from player state only refresh the readout and are not sent back as
            // commands.
            if (_settingFromPlayer)
                return;

            _volumeTouchedUtc = DateTime.UtcNow;
            // Each move bumps the version, and a delayed send runs only if no later move came
            // within 350 ms: moves at versions 4, 5, 6 send once, using the slider's value at that
            // moment.
            var ver = ++_volumeVersion;
            var delayStart = ver;

            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(350), async () =>
            {
                if (delayStart != _volumeVersion)
                    return;
                await SendAsync("volume", (int)Math.Round(slider.Value), zone, false);
            });
        };
    }

    async void Mute_Clicked(object? sender, EventArgs e)
    {
        Press(MuteButton);
        await SendAsync(Player?.Muted == true ? "unmute" : "mute", null, null, true);
    }

    async void PowerButton_Clicked(object? sender, EventArgs e)
    {
        Press(PowerButton);
        // Only PowerOn explicitly false sends power-on, so an unknown state or a null Player sends
        // power-off.
        await SendAsync(Player?.PowerOn == false ? "power-on" : "power-off", null, null, true);
    }
}
