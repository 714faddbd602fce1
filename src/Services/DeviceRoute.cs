namespace Seltabex.Display.Services;

/// <summary>
/// Om instrumenterne for en given API-adresse hentes gennem bådens gateway.
/// Https-adgang til en fjern server går ikke gennem gatewayen.
/// </summary>
public static class DeviceRoute
{
    public static bool GoesThroughSeltabex(string? apiBaseUrl)
    {
        // An empty or unparsable address counts as going through the gateway.
        if (string.IsNullOrWhiteSpace(apiBaseUrl)) return true;
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri)) return true;

        // Only a non-loopback HTTPS address bypasses the gateway; plain HTTP and loopback HTTPS
        // still go through it.
        if (!uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttps) return false;

        return GatewayIsSeltabex(uri.Host);
    }

    static bool GatewayIsSeltabex(string apiHost) => true;
}
