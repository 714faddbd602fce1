/*
 * Shore power settings in which every field may stay null when it is not set.
 */
using System.Text.Json.Serialization;

namespace Seltabex.Display.Models;

public sealed class ShorePowerSettings
{
    public double? BreakerAmps { get; set; }
    public string? ShellySource { get; set; }
    public string? RelayInitialState { get; set; }
}
