/*
 * Turns a failed HTTP call, either an error response or the exception it threw, into one readable
 * Danish sentence for display.
 */
using System.Net.Sockets;

namespace Seltabex.Api.Core;

/// <summary>Én læsbar sætning om, hvorfor et HTTP-kald mislykkedes.</summary>
public static class HttpFailure
{
    public static string Describe(HttpResponseMessage response)
    {
        // Shows host, port and path but no query string; without a request message the suffix is
        // empty.
        var where = response.RequestMessage?.RequestUri is { } uri ? $" ({uri.Host}:{uri.Port}{uri.AbsolutePath})" : "";
        return $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}{where}";
    }

    public static string Describe(Exception exception) => exception switch
    {
        TaskCanceledException or OperationCanceledException => "Intet svar inden for tidsgrænsen",
        HttpRequestException { InnerException: SocketException s } => $"Ingen forbindelse: {s.Message}",
        HttpRequestException h => $"Ingen forbindelse: {h.Message}",
        _ => $"{exception.GetType().Name}: {exception.Message}",
    };
}
