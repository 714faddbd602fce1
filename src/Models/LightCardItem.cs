namespace Seltabex.Display.Models;

/// <summary>
/// A light card's live state + appearance — bound to the UI.
/// </summary>
public partial class LightCardItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Each ObservableProperty field generates a public property that raises PropertyChanged; the
    /// plain properties in this class do not notify, so later changes to them won't update
    /// bindings.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _name = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private Display.Controls.LightIconType _icon;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool   _isOn;
    /// <summary>
    /// New cards start reachable, at brightness 100 and width fraction 0.25.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool   _isReachable = true;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private double _brightness  = 100;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private double _widthFraction = 0.25;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool   _isWide;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool   _isArranging;

    /// <summary>Toolkit preference; resolved to IsWide / WidthFraction at load.</summary>
    public bool? WidePreference { get; set; }
    public int? Group { get; set; }

    /// <summary>Console role — config-time assignment, an ordinary property.</summary>
    public LightFunction Function { get; set; }

    /// <summary>
    /// Init-only, like the other init fields below, so a card cannot be re-pointed after creation.
    /// </summary>
    public int ComponentId { get; init; }

    /// <summary>Optional auto-off timer in hours; absent means disabled.</summary>
    public int? AutoOffHours { get; set; }

    /// <summary>Marks the shore-power light.</summary>
    public bool IsShorePower { get; set; }

    /// <summary>
    /// Observable, unlike AutoOffHours: changing the hours alone raises no change notification.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string? _autoOffText;

    /// <summary>True for an ordinary light; relay-only switch-bank rows are not.</summary>
    public bool IsLightComponent { get; init; }

    /// <summary>A directPgn relay is still an independently addressed bus device;
    /// its controlKey alone is bank-local, e.g. "0:2".</summary>
    public bool IsBusRelay { get; init; }

    /// <summary>The row's switch bus button id, when the row is a real switch-bank
    /// channel.</summary>
    public string? SwitchButtonId { get; init; }

    /// <summary>When true, confirm before turning this light OFF.</summary>
    public bool ConfirmOff { get; set; }

    /// <summary>The confirm dialog's sentence.</summary>
    public string? ConfirmText { get; set; }

    /// <summary>Source-device name.</summary>
    public string DeviceName { get; init; } = "";
}
