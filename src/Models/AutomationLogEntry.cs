/*
 * One automation log record: which item ran, when in UTC, whether it succeeded, its origin and an
 * optional detail.
 */
namespace Seltabex.Display.Models;

public sealed class AutomationLogEntry
{
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime Utc { get; set; }
    public bool Ok { get; set; }
    public string Origin { get; set; } = "";
    public string? Detail { get; set; }
}
