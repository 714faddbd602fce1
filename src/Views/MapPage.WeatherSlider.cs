/*
 * Rounds each weather slider move to a whole hour, shows it, and tells the map only when the hour
 * changes.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Views;

public partial class MapPage : ContentView
{
    private async void OnWeatherTimeSliderChanged(object? sender, ValueChangedEventArgs e)
    {
        if (!_weatherOn || _weatherSliderFromSail) return;
        var h = Math.Round(e.NewValue);
        ShowWeatherWhen(h);
        // Repeated hours skip the map call, e.g. 2.6 then 3.4 both round to 3.
        if (_lastWeatherHourSent == h) return;
        _lastWeatherHourSent = h;
        await CallMapAsync(string.Create(CultureInfo.InvariantCulture, $"setWeatherHour({h});"));
        await RefreshWeatherChipsAsync();
    }
}
