using Seltabex.Display.Core;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

/// <summary>
/// Vinden som kortene viser den: tilsyneladende vind, eller sand vind når brugeren
/// har valgt den i fuldskærm og boksen har den (sand retning og kurs).
/// </summary>
public static class WindReading
{
    private const string PreferTrueKey = "Wind.PreferTrue";

    public static bool PreferTrue
    {
        // Defaults to false, so apparent wind shows until the user picks true wind.
        get => Preferences.Default.Get(PreferTrueKey, false);
        set => Preferences.Default.Set(PreferTrueKey, value);
    }

    /// <summary>
    /// All three values are needed; the heading is what turns the true direction into an angle off
    /// the bow.
    /// </summary>
    public static bool TrueAvailable(LiveDataStore store) =>
        store.Wind is { TrueSpeedKnots: not null, TrueDirectionDegrees: not null } && store.Course?.HeadingDegrees is not null;

    /// <summary>Fart (kn), vinkel i forhold til stævnen (0–360) og om det er sand vind.</summary>
    public static (double? Speed, double? Angle, bool IsTrue) Get(LiveDataStore store)
    {
        var wind = store.Wind;
        if (PreferTrue && TrueAvailable(store))
        {
            // C# % keeps the dividend's sign, hence the fix below: direction 10°, heading 350°
            // gives -340, shown as 20°.
            var angle = (wind!.TrueDirectionDegrees!.Value - store.Course!.HeadingDegrees!.Value) % 360;
            return (wind.TrueSpeedKnots, angle < 0 ? angle + 360 : angle, true);
        }
        return (wind?.SpeedKnots, wind?.AngleDegrees, false);
    }

    public static string Label(bool isTrue) => isTrue ? "SAND" : Strings.Get("WindInstrumentCard_APPARENT");
}
