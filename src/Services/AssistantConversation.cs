using System.Linq;
namespace Seltabex.Display.Services;

using Seltabex.Display.Models;

/// <summary>
/// Samtalen med assistenten.
/// </summary>
public sealed class AssistantConversation
{
    /// <summary>Beskederne i samtalen.</summary>
    public List<AssistantEntry> Entries { get; } = new();

    /// <summary>
    /// The list is cleared in place, so anyone holding the Entries reference also sees it empty.
    /// </summary>
    public void Clear() => Entries.Clear();

    /// <summary>Fejlbeskeder sendes ikke med; resten sendes som rolle og tekst.</summary>
    public object[] ForRequest() =>
        Entries.Where(e => !e.IsError)
            .Select(e => new { role = e.Role, text = e.Text })
            .ToArray();
}
