/*
 * Holds label-plus-value option records for settings pickers and a row view model for editing one
 * switch input alarm rule. The row copies a SwitchInputRule into observable fields, passes each
 * edit to a callback with the property name, and ToRule builds a fresh rule from the current
 * values.
 */
using System.ComponentModel;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using CommunityToolkit.Mvvm.Input;

namespace Seltabex.Display.ViewModels;

public sealed record BatteryOption(string Label, string Key, int Instance);
public sealed record LanguageOption(string Label, string? Code);
public sealed record VoltageThresholdOption(string Label, double? Volts);
public sealed record AisCollisionMinutesOption(string Label, int Minutes)
{
    public AisCollisionMinutesOption(int minutes) : this(Strings.Format("Nav_Minutes", minutes), minutes) { }
}

public sealed record AisPassingDistanceOption(string Label, int Meters)
{
    /// <summary>
    /// Converts nautical miles to whole meters at 1852 m per mile, so 0.5 gives 926.
    /// </summary>
    public AisPassingDistanceOption(double nauticalMiles) : this(Strings.Format("Nav_NmValue", nauticalMiles), (int)Math.Round(nauticalMiles * 1852)) { }
}
public sealed record SwitchChannelOption(int Bank, int Channel, int? Source, string Label);

public sealed partial class SwitchInputRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _name;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _enabled;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private int _whenIndex;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _soundEnabled;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _emailEnabled;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _smsEnabled;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private SwitchChannelOption _selectedChannel;
    private readonly Action<SwitchInputRow, string?> _changed;
    public IReadOnlyList<string> WhenOptions { get; } = [Strings.Get("SwitchAlarm_WhenOn"), Strings.Get("SwitchAlarm_WhenOff")];
    public SwitchInputRow(SwitchInputRule rule, IReadOnlyList<SwitchChannelOption> options, Action<SwitchInputRow, string?> changed)
    {
        Id = rule.Id;
        _name = rule.Name;
        _enabled = rule.Enabled;
        // Index 0 means alarm when on and 1 means when off, matching the order of WhenOptions.
        _whenIndex = rule.AlarmWhenOn ? 0 : 1;
        _soundEnabled = rule.Channels.SoundEnabled;
        _emailEnabled = rule.Channels.EmailEnabled;
        _smsEnabled = rule.Channels.SmsEnabled;
        var list = options.ToList();
        // A rule with no Source matches any source on the same bank and channel; a rule with a
        // Source needs an exact match.
        var current = list.FirstOrDefault(o => o.Bank == rule.BankInstance && o.Channel == rule.Channel && (!rule.Source.HasValue || o.Source == rule.Source));
        // When no option matches, a labelled placeholder is put first in the list so the saved
        // channel stays selected.
        if (current is null)
        {
            current = new SwitchChannelOption(rule.BankInstance, rule.Channel, rule.Source, Strings.Format("SwitchAlarm_ChannelNotSeen", rule.BankInstance, rule.Channel));
            list.Insert(0, current);
        }
        ChannelOptions = list;
        _selectedChannel = current;
        _changed = changed;
    }
    public string Id { get; }
    public IReadOnlyList<SwitchChannelOption> ChannelOptions { get; }
    public string Title => string.IsNullOrWhiteSpace(Name) ? Strings.Get("SwitchAlarm_Unnamed") : Name;
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Title depends on Name, so a Name change raises Title too.
        if (e.PropertyName == nameof(Name)) OnPropertyChanged(new PropertyChangedEventArgs(nameof(Title)));
        // Title events are not forwarded, so the callback gets one call per real edit.
        if (e.PropertyName == nameof(Title)) return;
        _changed?.Invoke(this, e.PropertyName);
    }
    /// <summary>
    /// With no selection this falls back to bank 0, channel 1 and no source; a null name becomes
    /// empty.
    /// </summary>
    public SwitchInputRule ToRule() => new()
    {
        Id = Id,
        Enabled = Enabled,
        Name = (Name ?? "").Trim(),
        BankInstance = SelectedChannel?.Bank ?? 0,
        Channel = SelectedChannel?.Channel ?? 1,
        Source = SelectedChannel?.Source,
        AlarmWhenOn = WhenIndex == 0,
        Channels = new AlarmChannels { SoundEnabled = SoundEnabled, EmailEnabled = EmailEnabled, SmsEnabled = SmsEnabled }
    };
}
