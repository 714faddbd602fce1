namespace Seltabex.Display.Models;

/// <summary>
/// A light's configuration: name, icon, and optional width, group and function.
/// </summary>
public sealed record LightConfig(
    string Name,
    Display.Controls.LightIconType Icon,
    bool? Wide = null,
    int? Group = null,
    LightFunction? Function = null);
