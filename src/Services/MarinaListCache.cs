using Seltabex.Api;
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// Havneregistret en gang for alle.
///
/// Registret hentes én gang og bliver hængende, til forbindelsens kilde skifter.
/// Alle der spørger deler det samme opslag.
/// </summary>
public sealed class MarinaListCache
{
    public event EventHandler? ListeForaeldet;

    readonly IApiClient _api;
    List<Marina>? _liste;
    Task<List<Marina>>? _paaVej;
    readonly object _laas = new();

    public MarinaListCache(IApiClient api, RemoteConnectionState remote)
    {
        _api = api;
        // Forbindelsen skifter ad og til - og med den skifter kilden
        // til havneregistret. Det hidtil hentede register glemmes da.
        bool sidst = remote.IsRemote;
        // Only a real change in IsRemote drops the list; Changed events with an unchanged value
        // are ignored.
        remote.Changed += (_, _) =>
        {
            if (remote.IsRemote == sidst) return;
            sidst = remote.IsRemote;
            lock (_laas) _liste = null;
            DebugLog.Write("Havne", $"Kilden skiftede ({(sidst ? "skyen" : "båden")}) - listen hentes forfra næste gang");
            // Raised outside the lock.
            ListeForaeldet?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>Hent havneregistret - kun én gang på hele appen.</summary>
    public Task<List<Marina>> GetAsync()
    {
        // A cached list is returned as the same instance to every caller.
        lock (_laas)
        {
            if (_liste is not null)
            {
                DebugLog.Write("Havne", $"Listen taget fra appens gemte kopi ({_liste.Count} havne)");
                return Task.FromResult(_liste);
            }
            // Højst én hentning ad gangen.
            return _paaVej ??= HentAsync();
        }
    }

    /// <summary>
    /// Because of ConfigureAwait(false), the continuation may run off the UI thread.
    /// </summary>
    async Task<List<Marina>> HentAsync()
    {
        // _paaVej is cleared whether the fetch succeeds or throws, so the next call starts a new
        // fetch. An exception reaches every caller sharing this task.
        try
        {
            var liste = await _api.GetAllMarinasAsync().ConfigureAwait(false);
            // En tom liste hæfter sig ikke fast - den skal prøves igen.
            if (liste is { Count: > 0 }) lock (_laas) _liste = liste;
            // An empty result is still handed to all waiting callers, but it is not cached.
            return liste;
        }
        finally { lock (_laas) _paaVej = null; }
    }
}
