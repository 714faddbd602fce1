/*
 * Settings objects for alarms: AlarmSettings groups the boat mode, the per-type rules, an
 * emergency contact and notification settings, and each rule such as AisCollisionRule carries its
 * own AlarmChannels choice.
 */
namespace Seltabex.Display.Models;

public sealed class AlarmSettings
{
    public BoatMode Mode { get; set; }
    public AisCollisionRule AisCollision { get; set; }
    public RouteWeatherRule RouteWeather { get; set; }
    public List<LowBatteryRule> LowBatteryRules { get; set; } = new();
    public GeofenceRule Geofence { get; set; } = new();
    public ShorePowerRule ShorePower { get; set; } = new();
    public List<SwitchInputRule> SwitchInputs { get; set; }
    public EmergencyContact EmergencyContact { get; set; }
    public NotificationSettings Notifications { get; set; } = new();
}

public sealed class EmergencyContact
{
    public string? Name { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
}

// Kanalvalg pr. hændelse: lyd, mail og sms.
public sealed class AlarmChannels
{
    /// <summary>
    /// Sound is on by default, while email and SMS stay off until chosen.
    /// </summary>
    public bool SoundEnabled { get; set; } = true;
    public bool EmailEnabled { get; set; }
    public bool SmsEnabled { get; set; }
}

public sealed class AisCollisionRule
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// A new collision rule starts enabled with WarningMinutes 3 and PassingDistanceMeters 100; the
    /// distance is nullable, so it can be cleared.
    /// </summary>
    public int WarningMinutes { get; set; } = 3;
    public int? PassingDistanceMeters { get; set; } = 100;
    public AlarmChannels Channels { get; set; } = new();
}
