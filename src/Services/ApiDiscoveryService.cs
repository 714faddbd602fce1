/*
 * Searches the local IPv4 subnets for a server answering on a given port and returns its base URL,
 * or null. Each address on an up, non-loopback interface with a prefix of /22 or narrower
 * contributes its network address. Subnets are scanned one after another, and within a subnet
 * every host is probed concurrently behind a semaphore. A probe needs a TCP connect within 300 ms,
 * then a successful GET of /api/status within 500 ms.
 */
using System.Linq;
using System.Net.NetworkInformation;
namespace Seltabex.Display.Services;

using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Seltabex.Display.Core;

public sealed class ApiDiscoveryService : IApiDiscoveryService
{
    /// <summary>Every host of a subnet is probed concurrently; this bounds a large subnet's request burst.</summary>
    private const int MaxParallelProbes = 12;

    /// <summary>
    /// Static and shared by every probe and every call, so hosts are probed through one handler
    /// instead of one per request.
    /// </summary>
    private static readonly System.Net.Http.HttpClient SharedProbeClient = new(ApiClient.CreateHandler());

    public async Task<string> DiscoverAsync(int port, IProgress<string> progress, CancellationToken ct)
    {
        foreach (var (network, prefixLength) in GetLocalIPv4Subnets())
        {
            progress?.Report($"Scanner {network}/{prefixLength}...");

            // A fresh semaphore per subnet; disposing it at the end of the iteration is fine
            // because WhenAll has already awaited every probe that used it.
            using var throttle = new SemaphoreSlim(MaxParallelProbes);
            // ToArray starts all probe tasks at once; each waits for a slot, so at most twelve run
            // ProbeAsync at a time.
            var probes = EnumerateHostAddresses(network, prefixLength)
                .Select(async ip =>
                {
                    await throttle.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        progress?.Report(Strings.Format("Discovery_SearchingAt", ip));
                        return await ProbeAsync(ip, port, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        throttle.Release();
                    }
                })
                .ToArray();

            // All probes finish before a result is chosen, and the lowest matching address in
            // enumeration order wins, not the fastest: if .5 and .20 both answer, .5 is returned.
            // Cancelling ct makes WaitAsync throw, which WhenAll rethrows.
            var endpoint = (await Task.WhenAll(probes).ConfigureAwait(false)).FirstOrDefault(result => result is not null);
            if (endpoint is not null)
            {
                return endpoint;
            }
        }

        return null;
    }

    private static async Task<string> ProbeAsync(IPAddress ip, int port, CancellationToken ct)
    {
        // The TCP check is what bounds this: an unanswered SYN burns its whole timeout inside the
        // connect call, so HTTP-level cancellation alone never releases a probe slot.
        if (!await TcpProbe.CanConnectAsync(ip, port, TimeSpan.FromMilliseconds(300)).ConfigureAwait(false))
        {
            return null;
        }

        try
        {
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // The linked token fires on caller cancellation or after 500 ms; either exception is
            // swallowed below and counts as a miss.
            var response = await SharedProbeClient.GetAsync($"http://{ip}:{port}/api/status", linkedCts.Token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return $"http://{ip}:{port}";
            }
        }
        catch
        {
            // Ikke vores enhed, fortsæt
        }

        return null;
    }

    private static List<(IPAddress, int)> GetLocalIPv4Subnets()
    {
        var result = new List<(IPAddress, int)>();

        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            foreach (var unicast in ni.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                // Subnets wider than a /22 skip the scan: DiscoverAsync would have to probe
                // over two thousand hosts for that one interface.
                if (unicast.PrefixLength < 22)
                {
                    continue;
                }

                var bytes = unicast.Address.GetAddressBytes();
                var mask = PrefixLengthToMask(unicast.PrefixLength);

                for (var i = 0; i < 4; i++)
                {
                    bytes[i] &= mask[i];
                }

                result.Add((new IPAddress(bytes), unicast.PrefixLength));
            }
        }

        return result;
    }

    private static byte[] PrefixLengthToMask(int prefixLength)
    {
        // Zero is handled apart because C# masks a uint shift count to five bits, so shifting by
        // 32 would leave all ones instead of zero.
        var bits = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
        return new[]
        {
            (byte)(bits >> 24),
            (byte)(bits >> 16),
            (byte)(bits >> 8),
            (byte)bits
        };
    }

    private static IEnumerable<IPAddress> EnumerateHostAddresses(IPAddress network, int prefixLength)
    {
        // For /24 this is 256, so hosts 1 through 254 are yielded; /31 and /32 yield none.
        var hostCount = 1u << (32 - prefixLength);
        // The address bytes are big-endian; reversing them gives a value that BitConverter reads
        // as the address number on little-endian hosts, so adding i steps through consecutive
        // addresses, and the reverse below restores byte order.
        var networkValue = BitConverter.ToUInt32(network.GetAddressBytes().Reverse().ToArray(), 0);

        // Skip network address (index 0) and broadcast address (last)
        for (var i = 1u; i < hostCount - 1; i++)
        {
            var bytes = BitConverter.GetBytes(networkValue + i).Reverse().ToArray();
            yield return new IPAddress(bytes);
        }
    }
}
