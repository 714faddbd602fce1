namespace Seltabex.Display.Models;

/// <summary>
/// Estimeret varighed for en Auto-rute, beregnet i appen fra ruten og vejrets
/// vindvarsel.
/// </summary>
public sealed class RouteSailTime
{
    /// <summary>Herfra og til ankomst, i timer.</summary>
    public double DurationHours { get; init; }

    /// <summary>Tidspunktet vejrudsigten blev udstedt.</summary>
    public DateTime WeatherIssuedUtc { get; init; }

    /// <summary>Ben der krydses op mod vinden, 0-baseret.</summary>
    public List<int> BeatLegs { get; init; }

    /// <summary>Ben der må sejles for motor, 0-baseret.</summary>
    public List<int> MotorLegs { get; init; }
}
