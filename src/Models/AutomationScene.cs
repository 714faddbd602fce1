/*
 * A named scene with an optional icon and a list of action steps, identified by a fresh GUID
 * string.
 */
namespace Seltabex.Display.Models;

public sealed class AutomationScene
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public List<FlowStep> Actions { get; set; } = [];
}
