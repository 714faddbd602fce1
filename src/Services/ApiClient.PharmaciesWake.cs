/*
 * Adds two calls to the shared API client: a lookup of pharmacies near a coordinate and a request
 * to wake a device's screens. The lookup formats every double with the invariant culture so a
 * decimal comma never enters the query string, and returns only the list from the parsed response.
 * The wake call posts directly, records failures in LastError and clears it on success.
 */
namespace Seltabex.Display.Services;

using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Seltabex.Api.Core;
using Seltabex.Display.Models;

public sealed partial class ApiClient : IApiClient
{
    private sealed partial record OnboardingClaim;
    private sealed record ErrorCode(string Code);
    private sealed record EndTripResult(bool Success, long? TripId, string Message);
    public async Task<System.Collections.Generic.List<Seltabex.Display.Models.PharmacyInfo>?> GetPharmaciesNearAsync(double lat,
        double lon,
        double radiusKm,
        int limit,
        System.Threading.CancellationToken ct = default) =>
        (await GetAsync<PharmacyListResponse>(
                $"api/pharmacies?lat={lat.ToString(System.Globalization.CultureInfo.InvariantCulture)}&lon={lon.ToString(System.Globalization.CultureInfo.InvariantCulture)}&radiusKm={radiusKm.ToString(System.Globalization.CultureInfo.InvariantCulture)}&limit={limit}",
                ct)
            .ConfigureAwait(false))?.Pharmacies;

    /// <summary>Wakes the device's sleeping screens and returns how many were woken; <c>null</c> when
    /// the call could not be made or failed.</summary>
    public async Task<int?> WakeScreensAsync(string deviceId, System.Threading.CancellationToken ct = default)
    {
        // A relative URL cannot be resolved without a base address, so the call returns null here
        // without touching LastError.
        if (_http.BaseAddress is null)
        {
            return null;
        }
        try
        {
            using var response = await _http.PostAsync(
                $"api/screens/wake?deviceId={Uri.EscapeDataString(deviceId)}", null, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                LastError = HttpFailure.Describe(response);
                return null;
            }
            LastError = null;
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var json = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
            // A successful body without an integer "woken" yields 0 rather than null, so callers
            // can still tell a failed call from one that woke nothing.
            return json.RootElement.TryGetProperty("woken", out var woken) && woken.TryGetInt32(out var n) ? n : 0;
        }
        catch (System.Exception ex)
        {
            LastError = HttpFailure.Describe(ex);
            return null;
        }
    }
}
