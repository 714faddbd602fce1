/*
 * Signs the app in to the cloud, stores the returned key in settings, and points the shared
 * IApiClient at the cloud's remote endpoint with that key as Bearer, or back at a local address.
 * Normal sign-in (password or SMS code) persists the key, account and license key, while support
 * sign-in keeps its token and boat key only in memory. Connect reads either key, and Disconnect
 * and SignOut undo it, both reporting remote or local through RemoteConnectionState. Each cloud
 * call builds its own short-lived HttpClient and turns failures into a message or null instead of
 * throwing.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Seltabex.Api.Core;
using Seltabex.Display.Core;

namespace Seltabex.Display.Services;

/// <summary>
/// Fjernadgang gennem skyen: log ind (e-mail/adgangskode eller sms-kode), gem nøglen,
/// og peg ApiClient på skyens /remote med nøglen som Bearer. Skyens adresse tages fra
/// indstillingerne (GetRemoteBaseUrl), ellers den adresse kalderen giver.
/// Support (admin) kan logge ind og forbinde til en kundes båd uden at gemme noget.
/// </summary>
public sealed class RemoteConnectionService
{
    /// <summary>
    /// Applied to every HttpClient built by Client, so each sign-in, search and connect request
    /// gives up after 30 seconds.
    /// </summary>
    private static readonly TimeSpan CloudTimeout = TimeSpan.FromSeconds(30);

    private readonly IApiClient _api;
    private readonly ISettingsService _settings;
    private readonly RemoteConnectionState _state;
    /// <summary>
    /// Support token and support boat key live only in memory; a restart or a 401 on search loses
    /// the token.
    /// </summary>
    private string? _adminToken;
    private string? _adminBoatKey;

    public RemoteConnectionService(IApiClient api, ISettingsService settings, RemoteConnectionState state)
    {
        _api = api;
        _settings = settings;
        _state = state;
        // During a support session a rejected key is ignored; otherwise the stored login is
        // cleared and the app returns to the local base URL from settings before SignedOutByServer
        // fires.
        _api.RemoteKeyRejected += (_, _) =>
        {
            // Skyen afviser nøglen: licensen er ikke (længere) aktiveret.
            if (_adminBoatKey is not null) return;
            SignOut(_settings.GetApiBaseUrl());
            SignedOutByServer?.Invoke(this, EventArgs.Empty);
        };
    }

    /// <summary>Skyen loggede appen ud (nøglen afvist).</summary>
    public event EventHandler? SignedOutByServer;

    public bool HasStoredCredentials => !string.IsNullOrWhiteSpace(_settings.GetRemoteApiKey());

    public bool HasAdminToken => _adminToken is not null;

    public string? SignedInAccount => _settings.GetRemoteAccount();

    /// <summary>
    /// Trailing slashes are trimmed and exactly one added, so relative paths and "remote" join
    /// cleanly: "base//" becomes "base/", and a null setting falls back to the caller's address.
    /// </summary>
    private string CloudBase(string fallback) => (_settings.GetRemoteBaseUrl() ?? fallback).TrimEnd('/') + "/";

    /// <summary>Skift til skyen med den gemte nøgle (eller supportens). false uden nøgle.</summary>
    public bool Connect(string onlineApiBaseUrl)
    {
        // A support boat key takes precedence over the stored key, so Connect after
        // AdminConnectAsync opens the customer's boat.
        var key = _adminBoatKey ?? _settings.GetRemoteApiKey();
        if (string.IsNullOrWhiteSpace(key)) return false;
        _api.BearerToken = key;
        _api.BaseUrl = CloudBase(onlineApiBaseUrl) + "remote";
        // The state is told whether this is a support session; SetRemote resets boat name, network
        // and capture time whenever either flag changes.
        _state.SetRemote(true, _adminBoatKey is not null);
        return true;
    }

    /// <summary>Tilbage til båden lokalt (localUrl; null = ingen adresse).</summary>
    public void Disconnect(string? localUrl)
    {
        // Clearing the support key ends the support session, so the next Connect uses the stored
        // key again.
        _adminBoatKey = null;
        _api.BearerToken = null;
        _api.BaseUrl = localUrl;
        _state.SetRemote(false);
    }

    /// <summary>Glemmer login'et; er appen fjernforbundet, går den tilbage til localUrl.</summary>
    public void SignOut(string? localUrl)
    {
        _settings.SetRemoteApiKey(null);
        _settings.SetRemoteAccount(null);
        _settings.SetRemoteLicenseKey(null);
        // The local connection is left untouched when the app is not remote; only the stored
        // credentials are wiped.
        if (_state.IsRemote) Disconnect(localUrl);
    }

    /// <summary>
    /// The device id from settings goes with every sign-in, and the email serves as account name
    /// when the reply names none.
    /// </summary>
    public Task<RemoteSignInResult> SignInAsync(string portalBaseUrl, string email, string password, string? licenseKey = null) =>
        SignInCoreAsync(portalBaseUrl, "api/app/remote/sign-in", new { email, password, licenseKey, deviceId = _settings.GetOrCreateDeviceId() }, email);

    /// <summary>
    /// Same flow as password sign-in, with the phone number as fallback account name.
    /// </summary>
    public Task<RemoteSignInResult> SignInWithCodeAsync(string portalBaseUrl, string phone, string code, string? licenseKey = null) =>
        SignInCoreAsync(portalBaseUrl, "api/app/remote/sign-in-code", new { phone, code, licenseKey, deviceId = _settings.GetOrCreateDeviceId() }, phone);

    /// <summary>Beder skyen sende en login-kode på sms.</summary>
    public async Task<bool> RequestLoginCodeAsync(string portalBaseUrl, string phone, string language)
    {
        try
        {
            // No Bearer header: requesting a code needs no prior login.
            using var http = Client(portalBaseUrl, null);
            using var response = await http.PostAsJsonAsync("api/app/remote/login-code", new { phone, language }).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private sealed record SignInReply(string? ApiKey, string? Account, string? LicenseKey, string? Message, List<RemoteInstallation>? Installations);

    private async Task<RemoteSignInResult> SignInCoreAsync(string portalBaseUrl, string path, object body, string who)
    {
        try
        {
            using var http = Client(portalBaseUrl, null);
            using var response = await http.PostAsJsonAsync(path, body).ConfigureAwait(false);
            // The body is read before checking the status so a server message can explain a
            // failure; an unreadable body yields null and a generic HTTP description.
            var reply = await ReadAsync<SignInReply>(response).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return RemoteSignInResult.Failed(reply?.Message ?? HttpFailure.Describe(response));
            // More than one installation and no key means the account must pick one, so the list
            // is returned instead of an error.
            if (reply?.Installations is { Count: > 1 } valg && string.IsNullOrWhiteSpace(reply.ApiKey))
                return RemoteSignInResult.NeedsChoice(reply.Message ?? Strings.Get("Remote_ChooseInstallation"), valg);
            if (string.IsNullOrWhiteSpace(reply?.ApiKey))
                return RemoteSignInResult.Failed(reply?.Message ?? Strings.Get("Main_MissingLogin"));

            // Settings are written only after a key arrived; a failed sign-in leaves any earlier
            // login intact.
            _settings.SetRemoteApiKey(reply.ApiKey);
            _settings.SetRemoteAccount(reply.Account ?? who);
            _settings.SetRemoteLicenseKey(reply.LicenseKey);
            return RemoteSignInResult.Ok(reply.Message ?? "");
        }
        catch (Exception ex)
        {
            return RemoteSignInResult.Failed(HttpFailure.Describe(ex));
        }
    }

    // ---- Support (admin) ---------------------------------------------------------------------

    private sealed record AdminLoginReply(string? Token, string? Message);
    private sealed record AdminConnectReply(string? ApiKey, string? Message);

    /// <summary>null = logget ind; ellers grunden.</summary>
    public async Task<string?> AdminLoginAsync(string onlineApiBaseUrl, string email, string password)
    {
        try
        {
            using var http = Client(onlineApiBaseUrl, null);
            using var response = await http.PostAsJsonAsync("api/admin/login", new { email, password }).ConfigureAwait(false);
            var reply = await ReadAsync<AdminLoginReply>(response).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(reply?.Token))
                return reply?.Message ?? HttpFailure.Describe(response);
            // Kept in memory only, so HasAdminToken turns true without touching settings.
            _adminToken = reply.Token;
            return null;
        }
        catch (Exception ex)
        {
            return HttpFailure.Describe(ex);
        }
    }

    /// <summary>Bådene, der matcher søgningen; null ved fejl (401 tager tokenet tilbage).</summary>
    public async Task<List<AdminRemoteBoat>?> AdminSearchBoatsAsync(string onlineApiBaseUrl, string? query)
    {
        if (_adminToken is null) return null;
        try
        {
            using var http = Client(onlineApiBaseUrl, _adminToken);
            using var response = await http.GetAsync("api/admin/boats?q=" + Uri.EscapeDataString(query ?? "")).ConfigureAwait(false);
            // A 401 drops the token, making HasAdminToken false and later support calls fail
            // early.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) _adminToken = null;
            return response.IsSuccessStatusCode ? await ReadAsync<List<AdminRemoteBoat>>(response).ConfigureAwait(false) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Henter en nøgle til bådens licens; Connect bruger den derefter. null = klar.</summary>
    public async Task<string?> AdminConnectAsync(string onlineApiBaseUrl, string? licenseKey)
    {
        // Without a token the missing-login text is returned with no network call.
        if (_adminToken is null) return Strings.Get("Main_MissingLogin");
        try
        {
            using var http = Client(onlineApiBaseUrl, _adminToken);
            using var response = await http.PostAsJsonAsync("api/admin/connect", new { licenseKey }).ConfigureAwait(false);
            var reply = await ReadAsync<AdminConnectReply>(response).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(reply?.ApiKey))
                return reply?.Message ?? HttpFailure.Describe(response);
            // Only stored here; the caller must still call Connect to switch the API over.
            _adminBoatKey = reply.ApiKey;
            return null;
        }
        catch (Exception ex)
        {
            return HttpFailure.Describe(ex);
        }
    }

    private HttpClient Client(string fallbackBase, string? bearer)
    {
        // A new client per call, disposed by the caller's using; the handler comes from ApiClient
        // so cloud calls share its settings.
        var http = new HttpClient(ApiClient.CreateHandler()) { BaseAddress = new Uri(CloudBase(fallbackBase)), Timeout = CloudTimeout };
        if (bearer is not null) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        return http;
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response)
    {
        // Any parse failure returns default, which is null for the reply records and lists used
        // here.
        try { return await response.Content.ReadFromJsonAsync<T>(ApiClient.JsonOptions).ConfigureAwait(false); }
        catch { return default; }
    }
}
