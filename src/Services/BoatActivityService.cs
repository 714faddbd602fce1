/*
 * Works out what the boat is doing from live data, checking in order the alarm-settings mode, then
 * speed over ground, then whether a marina lies close by. Update is meant to be called repeatedly.
 * When it reaches the harbour check it may start a background marina lookup, whose answer lands in
 * fields and only shows on a later Update. DisplayName turns Current into localized text.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

public sealed class BoatActivityService
{
    /// <summary>
    /// Stays Still until the first Update sets it.
    /// </summary>
    public BoatActivity Current { get; private set; } = BoatActivity.Still;

    private readonly LiveDataStore _store;
    private readonly IApiClient _api;

    /// <summary>
    /// Speed over ground at or above this counts as sailing; 0.5 knots falls through to the harbour
    /// check.
    /// </summary>
    const double SailingKnots = 0.7;
    const double HarbourRadiusMetres = 400;
    /// <summary>
    /// A new lookup starts when the position has moved more than LookupMoveMetres from the last
    /// successful lookup, or when this much time has passed since it.
    /// </summary>
    static readonly TimeSpan LookupInterval = TimeSpan.FromMinutes(5);
    const double LookupMoveMetres = 200;

    /// <summary>
    /// Position of the last successful lookup; null until one succeeds, which forces the first
    /// lookup.
    /// </summary>
    double? _lookupLat, _lookupLon;
    /// <summary>
    /// _looking keeps at most one lookup running at a time; _nearHarbour holds the last answer
    /// between updates.
    /// </summary>
    bool _looking, _nearHarbour;
    DateTime _lastLookupUtc = DateTime.MinValue;

    public BoatActivityService(LiveDataStore store, IApiClient api)
    {
        _store = store;
        _api = api;
    }

    public void Update()
    {
        var mode = _store.AlarmSettings?.Mode;
        if (mode == BoatMode.Standby) { Current = BoatActivity.Standby; return; }
        if (mode == BoatMode.Anchored) { Current = BoatActivity.Anchored; return; }
        if (_store.Speed?.SpeedOverGroundKnots is { } sog && sog >= SailingKnots) { Current = BoatActivity.Sailing; return; }
        EnsureHarbourLookup();
        // Reads the cached answer, which may come from an earlier position while a new lookup is
        // still running.
        Current = _nearHarbour ? BoatActivity.InHarbour : BoatActivity.Still;
    }

    void EnsureHarbourLookup()
    {
        var pos = _store.Position;
        if (pos is null) return;
        if (_looking) return;
        var coordsChanged = _lookupLat is null || _lookupLon is null ||
            GeoMath.HaversineMeters(_lookupLat.Value, _lookupLon.Value,
                pos.LatitudeDegrees, pos.LongitudeDegrees) > LookupMoveMetres;
        // Moving 150 m three minutes after the last lookup starts nothing, while moving 250 m
        // starts a lookup at once.
        if (!coordsChanged && DateTime.UtcNow - _lastLookupUtc < LookupInterval) return;
        _looking = true;
        // Not awaited, so Update returns without waiting for the network.
        _ = LookupAsync(pos.LatitudeDegrees, pos.LongitudeDegrees);
    }

    async Task LookupAsync(double lat, double lon)
    {
        try
        {
            var nearby = await _api.GetNearbyMarinasAsync(lat, lon, 1.0, 1).ConfigureAwait(false);
            // A null reply keeps the old answer and leaves the lookup time unchanged, so the next
            // Update tries again.
            if (nearby is null) return;
            _nearHarbour = nearby.Count > 0
                && GeoMath.HaversineMeters(lat, lon, nearby[0].Latitude, nearby[0].Longitude) <= HarbourRadiusMetres;
            _lookupLat = lat;
            _lookupLon = lon;
            _lastLookupUtc = DateTime.UtcNow;
        }
        catch { /* keep the last answer; we retry on the next update */ }
        finally
        {
            // Cleared in finally so a failed call does not block later lookups.
            _looking = false;
        }
    }

    public string DisplayName => Current switch
    {
        BoatActivity.InHarbour => Strings.Get("BoatActivity_InHarbour"),
        BoatActivity.Sailing => Strings.Get("BoatActivity_Sailing"),
        BoatActivity.Anchored => Strings.Get("BoatMode_Anchored"),
        BoatActivity.Standby => Strings.Get("BoatMode_Standby"),
        _ => Strings.Get("BoatActivity_Still"),
    };
}
