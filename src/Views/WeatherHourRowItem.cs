/*
 * Builds display rows for an hourly weather grid. From turns one WeatherHour into a
 * WeatherHourRowItem whose labels and colours are set once at creation. After that, only
 * IsSelected can change, and it raises PropertyChanged so bound views refresh. The partial page
 * part holds Beaufort lower wind limits and a helper that upper-cases the first letter of a label.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Seltabex.Display.Controls;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

public partial class WeatherDayDetailPage : ContentPage
{
    /// <summary>Nedre grænse (m/s) for Beaufort 1..12.</summary>
    private static readonly double[] BeaufortLimits = [0.3, 1.6, 3.4, 5.5, 8.0, 10.8, 13.9, 17.2, 20.8, 24.5, 28.5, 32.7];

    /// <summary>Stort forbogstav (ugedagsnavne er smaa i dansk kultur).</summary>
    private static string Capitalise(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0], System.Globalization.CultureInfo.CurrentCulture) + text[1..];
}

public sealed class WeatherHourRowItem : INotifyPropertyChanged
{
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The early return skips the event when the value is unchanged, so assigning the same
            // selection twice raises no PropertyChanged.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public required string TimeLabel { get; init; }
    public required string Emoji { get; init; }
    public required string TempLabel { get; init; }
    public required string PrecipLabel { get; init; }
    public required string WindLabel { get; init; }
    /// <summary>
    /// From sets this from the row index, so rows 0, 2 and 4 get true.
    /// </summary>
    public required bool IsEven { get; init; }
    /// <summary>
    /// Stays false unless From gets a nowHour exactly equal to the hour's TimeLocal.
    /// </summary>
    public bool IsNow { get; init; }

    public required Microsoft.Maui.Graphics.Color WeatherColor { get; init; }
    public required Microsoft.Maui.Graphics.Color TempColor { get; init; }
    public required Microsoft.Maui.Graphics.Color PrecipColor { get; init; }
    public required Microsoft.Maui.Graphics.Color WindColor { get; init; }

    /// <summary>
    /// Precompiles every per-hour formatting string at construction time so the
    /// grid never formats times or numbers inside a binding getter.
    /// </summary>
    public static WeatherHourRowItem From(WeatherHour hour, int index, DateTime? nowHour = null)
    {
        // Only the emoji from Describe is used; the second tuple element is discarded.
        var (emoji, _) = WeatherCodeMapper.Describe(hour.WeatherCode);
        // The escaped colon in HH\:mm stays literal rather than becoming the culture's time
        // separator. Example: TempC 12.6 gives 13°, and WindSpeedMs 7.46 gives "7.5 m/s" followed
        // by the compass abbreviation.
        return new WeatherHourRowItem
        {
            TimeLabel = hour.TimeLocal.ToString("HH\\:mm"),
            Emoji = emoji,
            TempLabel = $"{hour.TempC:0}°",
            PrecipLabel = $"{hour.PrecipitationProbabilityPercent}%",
            WindLabel = $"{hour.WindSpeedMs:0.#} m/s {WeatherCodeMapper.CompassAbbreviation(hour.WindDirectionDeg)}",
            IsEven = index % 2 == 0,
            IsNow = nowHour.HasValue && hour.TimeLocal == nowHour.Value,
            WeatherColor = WeatherColors.Accent(hour.WeatherCode),
            TempColor = WeatherColors.Temperature(hour.TempC),
            PrecipColor = WeatherColors.Precipitation(hour.PrecipitationProbabilityPercent),
            WindColor = WeatherColors.Wind(hour.WindSpeedMs),
        };
    }
}
