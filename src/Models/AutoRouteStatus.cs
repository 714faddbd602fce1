/*
 * Whether auto-routing is enabled, with an optional reason, reason code and country.
 */
namespace Seltabex.Display.Models;

public sealed class AutoRouteStatus
{
    public bool Enabled { get; init; }
    public string? Reason { get; init; }
    public string? ReasonCode { get; init; }
    public string? Country { get; init; }
}
