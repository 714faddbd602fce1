/*
 * Holds one low-battery alarm rule: an enabled flag, a voltage threshold defaulting to 11.8, and
 * the alarm channels to use.
 */
namespace Seltabex.Display.Models;

public sealed class LowBatteryRule
{
    public string Id { get; set; } = "";
    public bool Enabled { get; set; }
    public double ThresholdVoltage { get; set; } = 11.8;
    public AlarmChannels Channels { get; set; } = new();

    public int BatteryInstance { get; set; }
    public string? BatteryKey { get; set; }
}
