/*
 * Declares the get and set pairs for app settings, a device id that is returned if present or else
 * created, and pending values for a Wi-Fi switch, onboarding and an instrument layout. Only
 * keep-screen-on and night mode raise change events, so other settings must be read again to see
 * updates.
 */
using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

public interface ISettingsService
{
    string GetApiBaseUrl();
    void SetApiBaseUrl(string url);

    string GetRemoteApiKey();
    void SetRemoteApiKey(string? apiKey);

    string GetRemoteBaseUrl();
    void SetRemoteBaseUrl(string? url);

    string GetRemoteAccount();
    void SetRemoteAccount(string? account);

    string GetRemoteLicenseKey();
    void SetRemoteLicenseKey(string? licenseKey);

    string GetOrCreateDeviceId();

    string? GetPendingWifiSwitchToken();
    void SetPendingWifiSwitchToken(string? token);

    string? GetPendingOnboardingComplete();
    void SetPendingOnboardingComplete(string? maskedLicenseKey);

    Dictionary<string, LightConfig> GetLightConfigs();
    void SaveLightConfigs(Dictionary<string, LightConfig> configs);

    List<InstrumentCardSetting>? GetPendingInstrumentLayout();

    /// <summary>
    /// The optional box id is read back separately through GetPendingInstrumentLayoutBoxId.
    /// </summary>
    void SetPendingInstrumentLayout(List<InstrumentCardSetting>? layout, string? boxId = null);

    string? GetPendingInstrumentLayoutBoxId();

    int? GetScreensaverTimeoutSeconds();
    void SetScreensaverTimeoutSeconds(int? seconds);

    bool GetKeepScreenOn();
    void SetKeepScreenOn(bool keepOn);
    event EventHandler? KeepScreenOnChanged;

    bool GetNightMode();
    void SetNightMode(bool on);
    event EventHandler? NightModeChanged;

    bool GetLocalNetworkIntroShown();
    void SetLocalNetworkIntroShown(bool shown);

    string GetLanguage();
    void SetLanguage(string? language);
}
