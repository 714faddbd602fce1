using System.Text.Json.Serialization;

namespace Seltabex.Display.Models;

// Flowregler og scener for koblede apparater.
public sealed class AutomationSettings
{
    /// <summary>
    /// When JSON omits a list, System.Text.Json keeps the initializer, so a missing list is empty,
    /// never null.
    /// </summary>
    public List<AutomationFlow> Flows { get; set; } = new();
    public List<AutomationScene> Scenes { get; set; } = new();
}
