/*
 * Immutable records that carry a remote boat's details and the outcome of a remote sign-in.
 */
namespace Seltabex.Display.Services;

public sealed record AdminRemoteBoat(
    string? LicenseKey,
    string Label,
    string BoatName,
    string CustomerName,
    string Email,
    DateTime? LastSeenUtc,
    string InstalledVersion)
{
}

public sealed record RemoteSignInResult(
    bool Success,
    string Message,
    IReadOnlyList<RemoteInstallation>? Choices)
{
    /// <summary>
    /// This is true only for a non-null, non-empty Choices list, which only NeedsChoice supplies.
    /// </summary>
    public bool NeedsSelection => Choices is { Count: > 0 };

    public static RemoteSignInResult Ok(string message) => new(true, message, null);
    public static RemoteSignInResult Failed(string message) => new(false, message, null);
    /// <summary>
    /// Success stays false here, so given an empty list this result is identical to Failed.
    /// </summary>
    public static RemoteSignInResult NeedsChoice(string message, IReadOnlyList<RemoteInstallation> choices)
        => new(false, message, choices);
}
