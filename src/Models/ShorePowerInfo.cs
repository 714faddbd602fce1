using System.Text.Json.Serialization;

namespace Seltabex.Display.Models;

/// <summary>
/// Snapshot of shore power readings. Measured values are nullable and stay null when the source
/// does not report them.
/// </summary>
public sealed class ShorePowerInfo
{
    public bool Available { get; init; }
    public string? Source { get; init; }
    public string? SourceRef { get; init; }
    public double? CurrentA { get; init; }       // Ampere (Shelly)
    public double? VoltageV { get; init; }       // Volt
    public double? PowerW { get; init; }         // Watt
    public double? FrequencyHz { get; init; }    // Hz
    public double? EnergyKWh { get; init; }      // Gesamtenergie
    public double LimitA { get; init; }
    public string? LimitSource { get; init; }
    public bool MeterKnown { get; init; }
    /// <summary>
    /// Defaults to an empty list when no channels are sent.
    /// </summary>
    public List<ShellyChannelOption> ShellyChannels { get; init; } = new();

    public DateTime? LastSeenUtc { get; init; }
    /// <summary>
    /// Example: received at 12:00:30 with AgeSeconds 30 gives MeasuredUtc 12:00:00. ReceivedUtc is
    /// set at construction, so the object should be created when the data arrives.
    /// </summary>
    public double? AgeSeconds { get; init; }     // = receivedUtc − measuredUtc

    // When the values were sampled, not when they were received:
    // receivedUtc − age = measuredUtc. Falls back to LastSeenUtc when the
    // module sends no age.
    public DateTime? MeasuredUtc =>
        AgeSeconds is { } age ? ReceivedUtc.AddSeconds(-age) : LastSeenUtc;
    public ShorePowerSettings? Settings { get; init; }

    // Nicht mitserialisieren: wird beim Empfang mit der eigenen Uhr gestempelt.
    [JsonIgnore]
    public DateTime ReceivedUtc { get; init; } = DateTime.UtcNow;
}

public sealed class ShellyChannelOption
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
}
