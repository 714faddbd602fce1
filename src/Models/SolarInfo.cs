/*
 * Solar charger readings and their totals. Every measurement is nullable, and each charger's data
 * age comes from either a reported value or its last-seen time.
 */
using System.Text.Json.Serialization;

namespace Seltabex.Display.Models;

public sealed class SolarInfo
{
    public bool Available { get; init; }
    public string? RadioProblem { get; init; }
    public double? TotalPvPowerW { get; init; }
    public double? TotalYieldTodayKWh { get; init; }
    public double? TotalCurrentA { get; init; }
    public List<SolarCharger> Chargers { get; init; } = new();
}

public sealed class SolarCharger
{
    public string Mac { get; init; } = "";
    public bool HasKey { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// A charger starts out as "notSeen" until a status is set.
    /// </summary>
    public string Status { get; init; } = "notSeen";
    public double? PvPowerW { get; init; }
    public double? BatteryVoltageV { get; init; }
    public double? BatteryCurrentA { get; init; }
    public double? YieldTodayKWh { get; init; }
    public double? LoadCurrentA { get; init; }
    public string? State { get; init; }
    public int? StateCode { get; init; }
    public int? ErrorCode { get; init; }
    public int? Rssi { get; init; }
    public DateTime? LastSeenUtc { get; init; }
    // Sekunden seit dem zuletzt empfangenen Datenpaket.
    public double? AgeSeconds { get; init; }
    /// <summary>
    /// Whether a charger has a battery is judged only by whether a battery voltage is present.
    /// </summary>
    public static bool HasBattery(SolarCharger c) => c.BatteryVoltageV is not null;
    /// <summary>
    /// A reported AgeSeconds wins. Otherwise the age is the seconds since LastSeenUtc, clamped at 0
    /// for future stamps. For example, a charger last seen 30 s ago gives 30. The value changes on
    /// each read because it uses the current clock.
    /// </summary>
    public double? Age => AgeSeconds ?? (LastSeenUtc is { } seen ? Math.Max(0, (DateTime.UtcNow - seen).TotalSeconds) : null);
}
