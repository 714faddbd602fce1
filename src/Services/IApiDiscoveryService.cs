using System.Net.Sockets;

namespace Seltabex.Display.Services;

/// <summary>
/// Looks for the API host on the local network at the given port.
/// Returns the host found, or <c>null</c>.
/// </summary>
public interface IApiDiscoveryService
{
    /// <summary>
    /// progress may be null; without a token the search cannot be cancelled.
    /// </summary>
    Task<string?> DiscoverAsync(
        int port,
        IProgress<string>? progress,
        CancellationToken ct = default);
}
