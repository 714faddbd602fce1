/*
 * Alarm settings for shore power, with the battery picked by instance or key.
 */
using System.Text.Json.Serialization;

namespace Seltabex.Display.Models;

public sealed class ShorePowerRule
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// By default, sound is off while email and SMS are on.
    /// </summary>
    public AlarmChannels Channels { get; set; } = new() { SoundEnabled = false, EmailEnabled = true, SmsEnabled = true };
    public int BatteryInstance { get; set; } = 0;
    public string? BatteryKey { get; set; }
}
