/*
 * Stores the app's settings in the platform's default preferences store, one key per value,
 * reading and writing straight through with no in-memory copy. Text goes through Get and Set,
 * which treat a missing or blank value as absent and delete the key instead of storing it. Lists
 * and dictionaries are kept as JSON text and read back through Read. Screen-on and night mode
 * raise their events only when the stored value actually changes.
 */
using System.Text.Json;
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// Appens indstillinger, gemt i Preferences: boksens adresse, fjernadgangens login,
/// enhedens id, ventende tokens, lys, layout, pauseskærm, skærm tændt, nattilstand og sprog.
/// </summary>
public sealed class SettingsService : ISettingsService
{
    /// <summary>
    /// These are the key names in the store. Renaming one leaves any value already saved under the
    /// old name unread.
    /// </summary>
    private const string ApiBaseUrlKey = "ApiBaseUrl";
    private const string RemoteApiKeyKey = "RemoteApiKey";
    private const string RemoteBaseUrlKey = "RemoteBaseUrl";
    private const string RemoteAccountKey = "RemoteAccount";
    private const string RemoteLicenseKeyKey = "RemoteLicenseKey";
    private const string DeviceIdKey = "DeviceId";
    private const string PendingWifiSwitchTokenKey = "PendingWifiSwitchToken";
    private const string PendingOnboardingCompleteKey = "PendingOnboardingComplete";
    private const string LightConfigsKey = "LightConfigs";
    private const string PendingLayoutKey = "PendingInstrumentLayout";
    private const string PendingLayoutBoxIdKey = "PendingInstrumentLayoutBoxId";
    private const string ScreensaverKey = "ScreensaverTimeoutSeconds";
    private const string KeepScreenOnKey = "KeepScreenOn";
    private const string NightModeKey = "NightMode";
    private const string LocalNetworkIntroKey = "LocalNetworkIntroShown";
    private const string LanguageKey = "Language";

    private static IPreferences Prefs => Preferences.Default;

    public event EventHandler? KeepScreenOnChanged;
    public event EventHandler? NightModeChanged;

    /// <summary>
    /// A stored zero-length string reads the same as a missing key, so callers only need to test
    /// for null.
    /// </summary>
    private static string? Get(string key) => Prefs.Get<string?>(key, null) is { Length: > 0 } v ? v : null;

    private static void Set(string key, string? value)
    {
        // Null, empty or whitespace-only input deletes the key, which keeps Get's null meaning
        // "absent". For example, SetApiBaseUrl("  ") trims to nothing and removes the saved
        // address.
        if (string.IsNullOrWhiteSpace(value)) Prefs.Remove(key);
        else Prefs.Set(key, value);
    }

    /// <summary>Boksens adresse; null når ingen er gemt (så leder appen efter boksen).</summary>
    public string GetApiBaseUrl() => Get(ApiBaseUrlKey);
    public void SetApiBaseUrl(string url) => Set(ApiBaseUrlKey, url?.Trim());

    public string GetRemoteApiKey() => Get(RemoteApiKeyKey);
    public void SetRemoteApiKey(string? apiKey) => Set(RemoteApiKeyKey, apiKey);

    /// <summary>Skyens adresse til fjernadgang (null = den indbyggede).</summary>
    public string GetRemoteBaseUrl() => Get(RemoteBaseUrlKey);
    public void SetRemoteBaseUrl(string? url) => Set(RemoteBaseUrlKey, url?.Trim());

    public string GetRemoteAccount() => Get(RemoteAccountKey);
    public void SetRemoteAccount(string? account) => Set(RemoteAccountKey, account);

    public string GetRemoteLicenseKey() => Get(RemoteLicenseKeyKey);
    public void SetRemoteLicenseKey(string? licenseKey) => Set(RemoteLicenseKeyKey, licenseKey);

    /// <summary>
    /// Once created, the id is the same on every call. The first call with nothing stored makes a
    /// GUID written as 32 hex digits without dashes and saves it, and later calls read it back.
    /// </summary>
    public string GetOrCreateDeviceId()
    {
        var id = Get(DeviceIdKey);
        if (id is null)
        {
            id = Guid.NewGuid().ToString("N");
            Prefs.Set(DeviceIdKey, id);
        }
        return id;
    }

    public string? GetPendingWifiSwitchToken() => Get(PendingWifiSwitchTokenKey);
    public void SetPendingWifiSwitchToken(string? token) => Set(PendingWifiSwitchTokenKey, token);

    public string? GetPendingOnboardingComplete() => Get(PendingOnboardingCompleteKey);
    public void SetPendingOnboardingComplete(string? maskedLicenseKey) => Set(PendingOnboardingCompleteKey, maskedLicenseKey);

    /// <summary>
    /// Falls back to an empty dictionary both when nothing is saved and when the saved JSON can't
    /// be parsed, so callers never get null.
    /// </summary>
    public Dictionary<string, LightConfig> GetLightConfigs() =>
        Read<Dictionary<string, LightConfig>>(LightConfigsKey) ?? new();

    public void SaveLightConfigs(Dictionary<string, LightConfig> configs) =>
        Prefs.Set(LightConfigsKey, JsonSerializer.Serialize(configs));

    public List<InstrumentCardSetting>? GetPendingInstrumentLayout() => Read<List<InstrumentCardSetting>>(PendingLayoutKey);

    public void SetPendingInstrumentLayout(List<InstrumentCardSetting>? layout, string? boxId = null)
    {
        // The box id is written or cleared together with the layout. A null layout removes both
        // keys, and a layout saved with no boxId also removes any earlier id.
        Set(PendingLayoutKey, layout is null ? null : JsonSerializer.Serialize(layout));
        Set(PendingLayoutBoxIdKey, layout is null ? null : boxId);
    }

    public string? GetPendingInstrumentLayoutBoxId() => Get(PendingLayoutBoxIdKey);

    /// <summary>null = pauseskærmen er slået fra.</summary>
    public int? GetScreensaverTimeoutSeconds() => Prefs.ContainsKey(ScreensaverKey) ? Prefs.Get(ScreensaverKey, 0) : null;

    /// <summary>
    /// Null removes the key, and GetScreensaverTimeoutSeconds checks ContainsKey first, so it reads
    /// that as off. Any number, including 0, is stored and returned as is.
    /// </summary>
    public void SetScreensaverTimeoutSeconds(int? seconds)
    {
        if (seconds is { } s) Prefs.Set(ScreensaverKey, s);
        else Prefs.Remove(ScreensaverKey);
    }

    public bool GetKeepScreenOn() => Prefs.Get(KeepScreenOnKey, false);

    public void SetKeepScreenOn(bool keepOn)
    {
        // Returning early on an unchanged value keeps KeepScreenOnChanged from firing when the
        // same value is set again; SetNightMode uses the same guard.
        if (GetKeepScreenOn() == keepOn) return;
        Prefs.Set(KeepScreenOnKey, keepOn);
        KeepScreenOnChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool GetNightMode() => Prefs.Get(NightModeKey, false);

    public void SetNightMode(bool on)
    {
        if (GetNightMode() == on) return;
        Prefs.Set(NightModeKey, on);
        NightModeChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool GetLocalNetworkIntroShown() => Prefs.Get(LocalNetworkIntroKey, false);
    public void SetLocalNetworkIntroShown(bool shown) => Prefs.Set(LocalNetworkIntroKey, shown);

    /// <summary>Det valgte sprog; null = følg enheden.</summary>
    public string GetLanguage() => Get(LanguageKey);
    public void SetLanguage(string? language) => Set(LanguageKey, language);

    private static T? Read<T>(string key) where T : class
    {
        var json = Get(key);
        if (json is null) return null;
        // Malformed JSON, or JSON whose shape doesn't match T, gives null instead of an exception,
        // so a bad saved value behaves like a missing one.
        try { return JsonSerializer.Deserialize<T>(json); }
        catch (JsonException) { return null; }
    }
}
