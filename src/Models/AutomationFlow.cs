/*
 * An automation flow: one trigger step followed by lists of condition steps and action steps.
 */
namespace Seltabex.Display.Models;

public sealed class AutomationFlow
{
    /// <summary>
    /// Each new flow gets a 32-character hex id from a fresh GUID in "N" format, which has no
    /// hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// A new flow starts with a manual trigger.
    /// </summary>
    public FlowStep Trigger { get; set; } = new() { Type = "manual" };
    public List<FlowStep> Conditions { get; set; } = [];
    public List<FlowStep> Actions { get; set; } = [];
}
