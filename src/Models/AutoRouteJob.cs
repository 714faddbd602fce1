/*
 * Two shapes for an auto-route job: the reply when a job is started and a later status snapshot
 * with state, phase and percent; both can carry an AutoRouteResult.
 */
namespace Seltabex.Display.Models;

public sealed class AutoRouteJobStart
{
    public string? Id { get; init; }
    public AutoRouteResult? Result { get; init; }
}

public sealed class AutoRouteJobStatus
{
    public string Id { get; init; } = "";
    public string State { get; init; } = "";
    public string Phase { get; init; } = "";
    public int Percent { get; init; }
    public AutoRouteResult? Result { get; init; }
}
