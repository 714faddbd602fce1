using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Seltabex.Display.Models;

namespace Seltabex.Display.Controls;

public partial class WeatherInstrumentCard : ContentView, IInstrumentCard
{
    private readonly WeatherForecastCache _cache;

    public WeatherInstrumentCard(WeatherForecastCache cache)
    {
        InitializeComponent();
        _cache = cache;
    }

    // Location badge shown next to the header title — shows the forecast's resolved location so the
    // user can tell at a glance which place the numbers are for. Capped at 12 chars + ellipsis to
    // keep it out of the way of the title.
    private const int MaxLocationChars = 12;

    public CompactReading Compact { get; private set; }
    public void Refresh(LiveDataStore store)
    {
        var day = _cache.Forecast?.Days.FirstOrDefault();
        // This is set before the null check so the compact reading is replaced on every refresh,
        // showing "--" when no forecast day exists.
        Compact = new CompactReading(Strings.Get("WeatherInstrumentCard_VEJRUDSIGT"), day == null ? "--" : day.TempMaxC.ToString("0"), "°", null);

        if (day == null)
        {
            // Placeholders while no forecast is available yet.
            EmojiIcon.Emoji = "⛅";
            TempLabel.Text = "--";
            DescriptionLabel.Text = Strings.Get("WeatherCard_Waiting");
            LocationBadgeLabel.Text = "—";
            return;
        }

        var (emoji, desc) = WeatherCodeMapper.Describe(day.WeatherCode);
        EmojiIcon.Emoji = emoji;
        TempLabel.Text = $"{day.TempMaxC:0}° / {day.TempMinC:0}°";
        DescriptionLabel.Text = desc;
        // A missing label falls back to the same dash used in the waiting state.
        LocationBadgeLabel.Text = Truncate(_cache.LocationLabel ?? "—", MaxLocationChars);
    }

    private static string Truncate(string text, int maxChars)
    {
        if (text.Length <= maxChars) return text;
        // The result can be up to 15 characters, since the ellipsis is added after the cap. A
        // 20-character label becomes its first 12 characters plus "...".
        return text.Substring(0, maxChars) + "...";
    }
}
