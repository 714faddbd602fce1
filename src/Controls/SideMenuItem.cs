using Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Controls;

/// <summary>
/// Ein Eintrag des Panel-Menüs, optional mit Teilmenü.
/// </summary>
public sealed record SideMenuItem(
    string Title,
    string? Icon = null ,
    Func<Task>? Action = null,
    Func<IReadOnlyList<SideMenuItem>>? Children = null,
    Func<bool>? IsOn = null,
    Func<bool>? Selected = null,
    Func<bool>? Disabled = null,
    string? Hint = null,
    bool KeepOpen = false,
    Geometry? Figure = null,
    bool Danger = false,
    bool OpensPage = false);
