/*
 * Data holders for grouped switch buttons, switch device channels, alarm rules on switch inputs,
 * and tank levels.
 */
namespace Seltabex.Display.Models;

public sealed class SwitchButtonMember
{
    public int Bank { get; set; }
    public int Channel { get; set; }
}

public sealed class SwitchButtonInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// One button can drive several bank and channel pairs. IsOn is null when the state is unknown.
    /// </summary>
    public List<SwitchButtonMember> Members { get; set; } = new();
    public bool ConfirmOff { get; set; }
    public string? ConfirmText { get; set; }
    public bool? IsOn { get; set; }
    public bool IsReachable { get; set; }
}

public sealed class YdSwitchChannelInfo
{
    public int Channel { get; set; }
    public int State { get; set; }
}

public sealed class YdSwitchDeviceInfo
{
    public int Source { get; set; }
    public string ModelId { get; set; } = "";
    public string? SerialCode { get; set; }
    public string? SoftwareVersion { get; set; }
    public int? Bank { get; set; }
    public bool CanControl { get; set; }
    public List<YdSwitchChannelInfo> Channels { get; set; } = new();
}

/// <summary>
/// Each new rule gets a 32-hex-digit GUID Id without hyphens, unless a later assignment overwrites
/// it.
/// </summary>
public sealed class SwitchInputRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool Enabled { get; set; } = true;
    public string Name { get; set; } = "";
    public int BankInstance { get; set; }
    /// <summary>
    /// Channel defaults to 1, and Source stays null unless it is set.
    /// </summary>
    public int Channel { get; set; } = 1;
    public int? Source { get; set; }
    public bool AlarmWhenOn { get; set; } = true;
    /// <summary>
    /// By default the rule alarms when the input is on, through sound, email and SMS.
    /// </summary>
    public AlarmChannels Channels { get; set; } = new() { SoundEnabled = true, EmailEnabled = true, SmsEnabled = true };
}

public sealed class FluidLevelValue
{
    public int Instance { get; init; }
    public int FluidType { get; init; }
    public double LevelPercent { get; init; }
    public double? CapacityLitres { get; init; }
    public DateTime Timestamp { get; init; }
    public int Source { get; init; }
}
