/*
 * Three independent setup flags, each false until a caller sets it.
 */
namespace Seltabex.Display.Models;

/// <summary>Setup progress flags.</summary>
public sealed class SetupState
{
    public bool Preparing { get; set; }
    public bool Busy { get; set; }
    public bool Activated { get; set; }
}
