using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// Om skibets internetforbindelse betaler pr. megabyte.
/// </summary>
public sealed class UplinkStatus
{
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);

    private readonly IApiClient _api;
    private readonly RemoteConnectionState _remote;
    private bool _unmetered;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTime _checkedUtc = DateTime.MinValue;

    public UplinkStatus(IApiClient api, RemoteConnectionState remote)
    {
        _api = api;
        _remote = remote;

        // Fjernbetjening skifter serveren om; gammelt svar må ikke genbruges
        _remote.Changed += (_, _) => Invalidate();
    }

    public async Task<bool> IsUnmeteredAsync(CancellationToken ct = default)
    {
        // A remote connection always counts as unmetered, and the cache is skipped.
        if (_remote.IsRemote) return true;
        // This fast path reads the 30-second cache without taking the lock.
        if (DateTime.UtcNow - _checkedUtc < CacheFor) return _unmetered;

        // The wait stays outside the try, so a cancelled wait never releases a gate it never took.
        await _gate.WaitAsync(ct);
        try
        {
            // De der ventede har måske allerede fået svaret
            if (DateTime.UtcNow - _checkedUtc < CacheFor) return _unmetered;

            if (!DeviceRoute.GoesThroughSeltabex(_api.BaseUrl))
            {
                _unmetered = true;
                _checkedUtc = DateTime.UtcNow;
                return true;
            }

            var uplink = await _api.GetUplinkChannelAsync(ct);
            // A missing uplink answer counts as metered.
            _unmetered = uplink is not null && !uplink.Metered;
            _checkedUtc = DateTime.UtcNow;
            return _unmetered;
        }
        catch
        {
            // Vi ved det ikke — sig ikke at forbindelsen er fri
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// MinValue makes the next call fetch again. Errors are never cached, so a failed call retries
    /// next time.
    /// </summary>
    public void Invalidate() => _checkedUtc = DateTime.MinValue;
}
