/*
 * Shows the first day of the cached forecast as a fullscreen card with a summary line, a
 * sun-and-rain line and one row per hour. Refresh reads only the cache and ignores the passed
 * store. When no forecast day exists, it returns early and the previous content stays on screen.
 */
using System.Linq;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Views;
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Controls;

public partial class WeatherFullscreenView : ContentView, IInstrumentCard
{
    readonly WeatherForecastCache _cache;

    public WeatherFullscreenView(WeatherForecastCache cache)
    {
        InitializeComponent();
        _cache = cache;
    }

    public void Refresh(LiveDataStore store)
    {
        var day = _cache.Forecast?.Days.FirstOrDefault();
        if (day is null)
            return;

        SummaryLabel.Text = WeatherSummaryText.Day(day);
        // Sunrise and sunset appear only when both are known. Otherwise only the rain sum is
        // shown, and "0.#" drops a zero decimal, so 2.0 mm prints as 2.
        DetailLabel.Text = day.SunriseLocal.HasValue && day.SunsetLocal.HasValue
            ? Strings.Format("WeatherDay_SunAndRain",
                day.SunriseLocal.Value.ToString("HH\\:mm"),
                day.SunsetLocal.Value.ToString("HH\\:mm"),
                day.PrecipitationSumMm.ToString("0.#"))
            : Strings.Format("WeatherDay_RainOnly", day.PrecipitationSumMm.ToString("0.#"));

        BindableLayout.SetItemsSource(HoursList, day.Hours
            .Select((hour, index) => WeatherHourRowItem.From(hour, index))
            .ToList());
    }
}
