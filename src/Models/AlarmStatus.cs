/*
 * Alarm state as shown to the user: ActiveAlarm describes an alarm that is currently raised, and
 * AlarmHistoryItem describes a logged alarm. A history item has optional times for when the alarm
 * cleared, was closed by the user or was notified, plus a flag for whether it is still active.
 */
namespace Seltabex.Display.Models;

public sealed class ActiveAlarm
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTime TriggeredUtc { get; set; }
    public string Level { get; set; }
    public bool SoundEnabled { get; set; }
    public string Sound { get; set; }
}

public sealed class AlarmHistoryItem
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTime RaisedUtc { get; set; }
    public DateTime? ClearedUtc { get; set; }
    public DateTime? ClosedByUserUtc { get; set; }
    public DateTime? NotifiedUtc { get; set; }
    public bool IsActive { get; set; }
}
