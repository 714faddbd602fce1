/*
 * Tests ApiClient, DataPollingService, AccessCodeService and the remote connection over real HTTP.
 * Each test gets its own BoxFixture and services built in the constructor around one
 * LiveDataStore. Some tests instead use the running app's services and shared box (_app). Tests
 * break the box on purpose by removing endpoints or pointing the client at dead ports, then assert
 * on LastError, the store and the poller's remote offer.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Headless;
using Microsoft.Maui.Storage;
using Seltabex.Display.Services;
using Seltabex.Display.Views;

namespace Seltabex.Display.Tests;

/// <summary>ApiClient and the services over real HTTP against a box stand-in of their own, beside the running app:
/// the settings (shared with the app) keep the app's box address; this class's poller is told to leave its client's
/// address alone (IgnoredLocalUrl), so neither the app nor these services move to the other's box.</summary>
[Collection("app")]
public sealed class ServicesTests : IDisposable
{
    readonly AppFixture _app;
    /// <summary>
    /// A new box server for each test instance, disposed in Dispose, so removed endpoints never
    /// leak into other tests.
    /// </summary>
    readonly BoxFixture _box = new();
    readonly ApiClient _api;
    readonly LiveDataStore _store = new();
    readonly AccessCodeService _access;
    readonly DataPollingService _polling;

    public ServicesTests(AppFixture app)
    {
        _app = app;
        var settings = new SettingsService();
        var remote = new RemoteConnectionState();
        // BaseUrl points the client straight at this test's box, independent of the address kept
        // in settings.
        _api = new ApiClient(settings) { BaseUrl = _box.BaseUrl };
        _access = new AccessCodeService(_api, remote);
        _polling = new DataPollingService(_api, settings, _store, remote, new ApiDiscoveryService(), _access) { IgnoredLocalUrl = settings.GetApiBaseUrl() };
    }

    public void Dispose()
    {
        // The poller is stopped before the box is disposed so that no poll runs against a closed
        // server.
        _polling.Stop();
        _box.Dispose();
    }

    [Fact]
    public async Task Poller_fills_LiveDataStore_from_the_live_envelope()
    {
        var store = _store;
        var filled = new TaskCompletionSource();
        // Updated may fire more than once; TrySetResult ignores the repeats.
        store.Updated += (_, _) => filled.TrySetResult();
        var polling = _polling;
        polling.Start();
        // The poller is stopped in finally so it does not keep polling after the store has been
        // filled.
        try { await filled.Task.WaitAsync(TimeSpan.FromSeconds(10)); }
        finally { polling.Stop(); }

        Assert.True(_box.Received("GET", "api/live?deviceId="));
        Assert.True(store.IsApiReachable);
        // The expected values are those in the box's live data, read back through the store's
        // typed properties.
        Assert.Equal(1850, store.Engines.Single().Rapid?.Rpm);
        Assert.Equal(2, store.Batteries.Count);
        Assert.Equal(7.4, store.Depth?.DepthMeters);
        Assert.Equal("Havørnen", store.BoatName);
        Assert.Equal(2, store.AisTargets.Count);
        Assert.Equal("Startbatteri 11,9 V", store.ActiveAlarms.Single().Message);
        Assert.Equal(212, store.Solar?.TotalPvPowerW);
        Assert.False(store.License?.IsActivated);
    }

    [Fact]
    public async Task Remote_connection_polls_the_boat_through_the_cloud_with_the_stored_key()
    {
        var settings = new SettingsService();
        var state = new RemoteConnectionState();
        var api = new ApiClient(settings);
        var polling = new DataPollingService(api, settings, _store, state, new ApiDiscoveryService(), new AccessCodeService(api, state)) { IgnoredLocalUrl = settings.GetApiBaseUrl() };
        settings.SetRemoteApiKey("fjernnoegle");   // as a cloud sign-in stores it (the stand-in's cloud refuses sign-ins)
        try
        {
            // The remote requests reach the app's shared box (_app.Box) under /remote/, so the
            // assertion reads that box's log and not _box's. The key is cleared in finally so
            // other tests do not poll remotely.
            Assert.True(new RemoteConnectionService(api, settings, state).Connect("http://127.0.0.1:1/"));
            await polling.RefreshNowAsync();
        }
        finally { settings.SetRemoteApiKey(null); }

        Assert.Contains(_app.Box.Requests, l => l.StartsWith("GET /remote/api/live?deviceId="));
        Assert.True(state.IsRemote && _store.IsApiReachable);
        Assert.Equal(7.4, _store.Depth?.DepthMeters);
    }

    [Fact]
    public async Task Box_without_api_live_is_polled_piece_by_piece()
    {
        // With api/live gone, the poller fetches status, tanks, position and relays from their own
        // endpoints.
        _box.Remove("api/live");
        var store = _store;
        await _polling.RefreshNowAsync();

        Assert.True(_box.Received("GET", "api/status"));
        Assert.True(store.IsApiReachable);
        Assert.Equal(2, store.Tanks.Count);
        Assert.Equal(55.6875, store.Position?.LatitudeDegrees);
        Assert.Equal(2, store.ShellyDevices.Count);
    }

    [Fact]
    public void The_app_poller_confirms_a_pending_wifi_switch_and_clears_it()
    {
        var settings = _app.Get<ISettingsService>();
        // Uses the app's own settings and poller; one poll sends the token to the confirm endpoint
        // and then clears it.
        settings.SetPendingWifiSwitchToken("skift-4711");   // as SeltabexInternetPage stores it before the switch
        _app.PollNow();
        Assert.Contains(_app.Box.Requests, l => l.StartsWith("POST /api/system/wifi/confirm") && l.Contains("skift-4711"));
        Assert.Null(settings.GetPendingWifiSwitchToken());
    }

    [Fact]
    public async Task Access_code_is_sent_as_header_and_verified_by_the_door()
    {
        var api = _api;
        var access = _access;

        // Closing with a code makes the client send that code as a header on every later request;
        // the box logs it as "[code 4711]".
        Assert.Equal(AccessCodeCheck.Ok, await access.CloseAsync("4711"));
        Assert.True(access.IsClosed);
        _box.ClearRequests();
        await api.GetStatusAsync();
        // The log was cleared just before, so Single is the status request itself.
        Assert.EndsWith("[code 4711]", _box.Requests.Single());
        Assert.Equal(AccessCodeCheck.Ok, await api.VerifyAccessCodeAsync("4711"));
        Assert.Equal(AccessCodeCheck.Wrong, await api.VerifyAccessCodeAsync("1234"));

        // Opening clears Code, and later requests carry no code header.
        Assert.Equal(AccessCodeCheck.Ok, await access.OpenAsync("4711"));
        Assert.Null(access.Code);
        _box.ClearRequests();
        await api.GetStatusAsync();
        Assert.DoesNotContain("[code", _box.Requests.Single());
    }

    [Fact]
    public async Task Licence_refusal_reaches_the_callers_as_refused()
    {
        var api = _api;
        // The box refuses the activation with Success false and the code "notActivated" rather
        // than an error.
        var activation = await api.ActivateLicenseAsync("ABCD-EFGH");
        Assert.False(activation?.Success);
        Assert.Equal("notActivated", activation?.Code);

        string? told = null;
        // The app's RenewalFlow reports the refusal through the message callback and returns
        // false.
        Assert.False(await _app.Get<RenewalFlow>().StartAsync(null!, m => told = m));   // the app's, as MainPage runs it
        Assert.Equal("SELTABEX-licensen er ikke aktiveret", told);
        Assert.False((await api.RefreshLicenseAsync())?.IsValid);
    }

    [Fact]
    public async Task Errors_reach_LastError_and_the_poller_gives_up_after_three_failures()
    {
        var api = _api;
        _box.Remove("api/alarms/active");
        Assert.Null(await api.GetActiveAlarmsAsync());
        Assert.StartsWith("HTTP 404 Not Found", api.LastError);

        // Port 0 lets the system pick a free port. The listener accepts connections but never
        // answers, which with a one-second RequestTimeout produces the timeout error.
        var silent = new TcpListener(IPAddress.Loopback, 0);   // accepts, never answers
        silent.Start();
        api.RequestTimeout = TimeSpan.FromSeconds(1);
        api.BaseUrl = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/";
        Assert.Null(await api.GetStatusAsync());
        Assert.Equal("Intet svar inden for tidsgrænsen", api.LastError);
        silent.Stop();

        // A refused connection gives a different LastError from the timeout, and
        // VerifyAccessCodeAsync maps it to Unreachable.
        api.BaseUrl = "http://127.0.0.1:9/";   // nothing listens there
        Assert.Null(await api.GetStatusAsync());
        Assert.StartsWith("Ingen forbindelse", api.LastError);
        Assert.Equal(AccessCodeCheck.Unreachable, await api.VerifyAccessCodeAsync("4711"));

        var polling = _polling;
        // ConnectToAsync reports failure as a null address plus a reason instead of throwing.
        var (address, reason) = await polling.ConnectToAsync("127.0.0.1:9");
        Assert.Null(address);
        Assert.StartsWith("Ingen forbindelse", reason);
        // Three failed refreshes in a row mark the API unreachable and make the poller offer the
        // remote connection.
        for (int i = 0; i < 3; i++) await polling.RefreshNowAsync();
        Assert.False(_store.IsApiReachable);
        Assert.True(polling.ShouldOfferRemote);
    }
}
