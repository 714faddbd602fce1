/*
 * Init-only snapshot of one module's connection state, with its last update time, detail text and
 * optional signal strength.
 */
using System.Text.Json.Serialization;

namespace Seltabex.Display.Models;

public sealed class ModuleStatus
{
    public string Module { get; init; } = "";
    public bool Connected { get; init; }
    public DateTime? LastUpdateUtc { get; init; }
    public string? Detail { get; init; }
    public int? SignalPercent { get; init; }
}
