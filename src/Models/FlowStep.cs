/*
 * One step of an automation flow or scene, used as a trigger, condition or action. Type names the
 * step and every other field is optional, so each step sets only the fields it uses. Clone
 * produces an independent copy for editing.
 */
namespace Seltabex.Display.Models;

public sealed class FlowStep
{
    public string Type { get; set; } = "";
    public int? Bank { get; set; }
    public int? Channel { get; set; }
    public int? Source { get; set; }
    public string? Device { get; set; }
    public int? Component { get; set; }
    public string? Kind { get; set; }
    public string? State { get; set; }
    public int? Instance { get; set; }
    public int? OffsetMinutes { get; set; }
    public string? Time { get; set; }
    public string? Until { get; set; }
    /// <summary>
    /// The only mutable reference field, so it is the one that Clone has to copy into a new list.
    /// </summary>
    public List<int>? Days { get; set; }
    public double? Brightness { get; set; }
    public string? SceneId { get; set; }
    public string? Message { get; set; }
    public bool? Email { get; set; }
    public bool? Sms { get; set; }
    public int? Seconds { get; set; }
    public double? Value { get; set; }
    public int? Hours { get; set; }
    public int? Minutes { get; set; }
    public string? Sound { get; set; }

    /// <summary>
    /// Copies every property by hand; Days gets a new list, so editing the clone's days leaves the
    /// original unchanged. Any property added later must also be added here, or copies will quietly
    /// drop it.
    /// </summary>
    public FlowStep Clone() => new()
    {
        Type = Type,
        Bank = Bank,
        Channel = Channel,
        Source = Source,
        Device = Device,
        Component = Component,
        Kind = Kind,
        State = State,
        Instance = Instance,
        OffsetMinutes = OffsetMinutes,
        Time = Time,
        Until = Until,
        Days = Days?.ToList(),
        Brightness = Brightness,
        SceneId = SceneId,
        Message = Message,
        Email = Email,
        Sms = Sms,
        Seconds = Seconds,
        Value = Value,
        Hours = Hours,
        Sound = Sound,
        Minutes = Minutes
    };
}
