/*
 * Ok is the first member, so it is the enum's default value.
 */
namespace Seltabex.Display.Views;

public enum AccessCodeOutcome
{
    Ok,
    Remote,
    Cancelled,
}
