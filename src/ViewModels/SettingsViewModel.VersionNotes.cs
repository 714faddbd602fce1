/*
 * Supplies the settings screen with option lists, version texts and alarm-recipient state,
 * deriving display text and flags from its own fields. Loading the owner contact fills any empty
 * email and phone fields, stores the trimmed owner values and then recomputes whether no alarm
 * recipient exists. Release handling picks the highest parseable version from AvailableReleases,
 * compares it with InstalledVersion and sets flags that UpdateDeviceVersionNote reads, so
 * UpdateLatestAvailable has to run first. App and device version notes each choose a text and a
 * theme-dependent colour.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the options from _store but keeps the current list when the counts agree and every
    /// new option matches an existing one by Key and Label. An unchanged set therefore never
    /// replaces BatteryOptions or resets the selection. When the list is replaced, the selection is
    /// matched by key first, then by battery instance.
    /// </summary>
    public void RefreshBatteryOptions()
    {
        var options = BuildBatteryOptions(_store);
        if (options.Count == BatteryOptions.Count
            && options.All(o => BatteryOptions.Any(e => e.Key == o.Key && e.Label == o.Label)))
            return;
        BatteryOptions = options;
        SelectedShorePowerBattery = options.FirstOrDefault(o => o.Key == ShorePowerBatteryKey)
                                    ?? options.FirstOrDefault(
                                           o => o.Instance == ShorePowerBatteryInstance);
    }

    public List<AisCollisionMinutesOption> AisCollisionMinutesOptions { get; } = new()
    {
        new(3), new(10), new(20), new(30)
    };

    public List<AisPassingDistanceOption> AisPassingDistanceOptions { get; } =
        new() { new AisPassingDistanceOption(0.3), new AisPassingDistanceOption(0.5),
                new AisPassingDistanceOption(1.0), new AisPassingDistanceOption(1.5),
                new AisPassingDistanceOption(2.0), new AisPassingDistanceOption(3.0) };

    public event EventHandler? AisCollisionSetupRequested;

    private void UpdateAisCollisionSummary()
    {
        var actions = new List<string>();
        if (AisCollisionSoundEnabled) actions.Add(Strings.Get("SettingsPage_Lyd_3"));
        if (AisCollisionEmailEnabled) actions.Add(Strings.Get("SettingsPage_Email_3"));
        if (AisCollisionSmsEnabled)   actions.Add(Strings.Get("SettingsPage_Sms_3"));
        // Empty parts are dropped before joining. With no distance chosen but sound and SMS on,
        // the result is the minutes label, then " · ", then the two action texts joined by ", ".
        AisCollisionSummary = string.Join(" · ",
            new[] { SelectedAisCollisionMinutes?.Label,
                    SelectedAisPassingDistance?.Label,
                    actions.Count > 0 ? string.Join(", ", actions) : null }
                .Where(t => !string.IsNullOrEmpty(t)));
    }

    /// <summary>
    /// The null-forgiving operator only silences the compiler, so a null text throws here instead
    /// of counting as empty.
    /// </summary>
    public bool    HasWifiBand       => WifiBandText!.Length > 0;
    public bool    HasCellularStatus => CellularStatusText!.Length > 0;

    public bool    HasConnectedTo    => ConnectedToText!.Length > 0;
    public bool    HasNmeaBusStatus  => NmeaBusStatusText!.Length > 0;

    public bool    ShellyScanIdle       => !ShellyScanning;
    public bool    HasShellyScanStatus  => ShellyScanStatusText!.Length > 0;

    public List<ScreensaverTimeoutOption> ScreensaverTimeoutOptions { get; } =
        ScreensaverTimeoutOption.Standard;
    public List<LanguageOption> LanguageOptions { get; } = new();
    public ObservableCollection<WeatherLocationSearchResult> WeatherSearchResults { get; } = new();

    public string AppVersion
    {
        get
        {
            // Any exception while reading AppInfo gives a fixed fallback text instead of
            // propagating.
            try
            {
                return $"{AppInfo.Current.VersionString} (build {AppInfo.Current.BuildString})";
            }
            catch
            {
                return "ukendt";
            }
        }
    }

    public string AppVersionNumber
    {
        get
        {
            try { return AppInfo.Current.VersionString; } catch { return "ukendt"; }
        }
    }

    public string AppVersionBuild
    {
        get
        {
            // A failure here yields an empty string, unlike the fixed fallback text used by the
            // two properties above.
            try { return Strings.Format("Settings_Build", AppInfo.Current.BuildString); } catch { return ""; }
        }
    }
    public ObservableCollection<ReleaseSummary> AvailableReleases { get; } = new();

    public async Task LoadOwnerContactAsync()
    {
        var owner = await _api.GetOwnerContactAsync();
        // A null reply leaves the earlier owner values and _ownerContactKnown untouched.
        if (owner is null) return;
        var hasEmail = !string.IsNullOrWhiteSpace(owner.Email);
        var hasPhone = !string.IsNullOrWhiteSpace(owner.Phone);
        // The trimmed values are kept for comparisons, while the placeholders and fallback texts
        // show the owner text as received.
        _ownerEmail = hasEmail ? owner.Email.Trim() : null;
        _ownerPhone = hasPhone ? owner.Phone.Trim() : null;
        if (hasEmail) EmailPlaceholder = owner.Email;
        if (hasPhone) SmsPlaceholder = owner.Phone;
        // Ejerens kontakt udfyldes kun i et felt, der endnu er tomt.
        if (string.IsNullOrWhiteSpace(_emailAddress) && hasEmail)
        {
            _emailAddress = _ownerEmail!;
            OnPropertyChanged(nameof(EmailAddress));
        }
        if (string.IsNullOrWhiteSpace(_smsPhoneNumber) && hasPhone)
        {
            _smsPhoneNumber = _ownerPhone!;
            OnPropertyChanged(nameof(SmsPhoneNumber));
        }
        // UpdateNoAlarmRecipient can only report a missing recipient once this flag is set, so it
        // stays false until one owner reply has arrived.
        _ownerContactKnown = true;
        UpdateNoAlarmRecipient();
        // Picks one of four texts from the available owner fields. For example, an email with a
        // blank phone gives the email-only format.
        AlarmRecipientFallbackText = hasEmail && hasPhone
            ? Strings.Format("Settings_AlarmFallbackBoth", owner.Email, owner.Phone)
            : hasEmail
                ? Strings.Format("Settings_AlarmFallbackEmailOnly", owner.Email)
                : hasPhone
                    ? Strings.Format("Settings_AlarmFallbackPhoneOnly", owner.Phone)
                    : Strings.Get("Settings_AlarmFallbackNone");
    }

    private void UpdateNoAlarmRecipient()
    {
        NoAlarmRecipient = _ownerContactKnown
            && _ownerEmail == null && _ownerPhone == null
            && string.IsNullOrWhiteSpace(EmailAddress)
            && string.IsNullOrWhiteSpace(SmsPhoneNumber);
    }

    /// <summary>
    /// A null owner never matches. The value is trimmed and compared ignoring case, so " ABC "
    /// matches an owner value of "abc".
    /// </summary>
    private static bool SameAs(string? value, string? owner)
        => owner != null && string.Equals(value?.Trim(), owner, StringComparison.OrdinalIgnoreCase);

    public string? AlarmRecipientFooter => NoAlarmRecipient ? AlarmRecipientFallbackText! : null;

    private void UpdateLatestAvailable()
    {
        // Compares the versions as parsed Version values rather than as text. For example,
        // "1.10.0", "1.9.2" and "beta" give two parsed entries, and 1.10.0 wins, where a text sort
        // would pick 1.9.2. If none parse, the first release's text is used, and with no releases
        // the result is empty.
        var latest = AvailableReleases
            .Select(r => (Text: r.Version, Parsed: Version.TryParse(r.Version, out var v) ? v : null))
            .Where(x => x.Parsed is not null)
            .OrderByDescending(x => x.Parsed!)
            .Select(x => x.Text)
            .FirstOrDefault()
            ?? AvailableReleases.FirstOrDefault()?.Version
            ?? "";
        LatestAvailableVersion = latest;
        // Any textual difference counts as available, even an older release. With latest 1.2 and
        // installed 1.3, DeviceUpdateAvailable is true but LatestIsNewer is false. If either value
        // fails to parse, LatestIsNewer stays true.
        DeviceUpdateAvailable = latest.Length > 0
            && !string.IsNullOrWhiteSpace(InstalledVersion)
            && !string.Equals(latest, InstalledVersion, StringComparison.OrdinalIgnoreCase);
        LatestAvailableText = DeviceUpdateAvailable ? Strings.Format("Settings_NewerVersionExists", latest) : "";
        LatestIsNewer = DeviceUpdateAvailable && (!Version.TryParse(latest, out var newer) || !Version.TryParse(InstalledVersion, out var installed) || newer > installed);
    }

    /// <summary>
    /// With no known latest app version, updating is allowed whenever the device has internet.
    /// </summary>
    public bool CanUpdateApp =>
        DeviceInternetAvailable
        && (_latestAppVersion is null
            || !string.Equals(_latestAppVersion, AppInfo.Current.VersionString, StringComparison.OrdinalIgnoreCase));

    private static bool DarkTheme => Application.Current?.RequestedTheme == AppTheme.Dark;
    private static Microsoft.Maui.Graphics.Color NoteGold  => DarkTheme ? Microsoft.Maui.Graphics.Color.FromArgb("#C8A96E") : Microsoft.Maui.Graphics.Color.FromArgb("#D97706");
    private static Microsoft.Maui.Graphics.Color NoteMuted => DarkTheme ? Microsoft.Maui.Graphics.Color.FromArgb("#8A94A6") : Microsoft.Maui.Graphics.Color.FromArgb("#5A6373");

    private void UpdateAppVersionNote()
    {
        // Only the text is cleared here; the colour keeps its previous value.
        if (_latestAppVersion is null)
        {
            AppVersionNote = "";
        }
        else if (string.Equals(_latestAppVersion, AppInfo.Current.VersionString, StringComparison.OrdinalIgnoreCase))
        {
            AppVersionNote = Strings.Get("Settings_NewestVersion");
            AppVersionNoteColor = NoteMuted;
        }
        else
        {
            AppVersionNote = Strings.Format("Settings_NewerVersionExists", _latestAppVersion);
            AppVersionNoteColor = NoteGold;
        }

        // CanUpdateApp reads the plain field _latestAppVersion, so its change has to be announced
        // by hand after the note is updated.
        OnPropertyChanged(nameof(CanUpdateApp));
    }

    // Anmodningens egen status går forud.
    private void UpdateDeviceVersionNote(string requestStatus)
    {
        if (requestStatus.Length > 0)
        {
            DeviceVersionNote = requestStatus;
            DeviceVersionNoteColor = NoteGold;
        }
        else if (DeviceUpdateAvailable && LatestIsNewer)
        {
            DeviceVersionNote = LatestAvailableText;
            DeviceVersionNoteColor = NoteGold;
        }
        else if (!string.IsNullOrWhiteSpace(InstalledVersion) && AvailableReleases.Count > 0)
        {
            DeviceVersionNote = Strings.Get("Settings_NewestVersion");
            DeviceVersionNoteColor = NoteMuted;
        }
        else
        {
            DeviceVersionNote = "";
        }
    }

    /// <summary>
    /// Uses LatestIsNewer rather than DeviceUpdateAvailable, so a release that only differs by
    /// being older is not offered.
    /// </summary>
    public bool CanUpdateToLatest => LatestIsNewer && DeviceInternetAvailable;

    public bool SelectLatestRelease()
    {
        // Uses an exact, case-sensitive text match. It returns false when no releases are loaded
        // or the latest version is empty.
        var match = AvailableReleases.FirstOrDefault(r => r.Version == LatestAvailableVersion);
        if (match is null) return false;
        SelectedRelease = match;
        return true;
    }

    public bool CanStartRecording => !IsRecording;

    /// <summary>
    /// Each option pairs an hour count with a fixed label, and these labels are not looked up
    /// through Strings like the other texts here.
    /// </summary>
    public List<RecordingDurationOption> RecordingDurationOptions { get; } = new()
    {
        new RecordingDurationOption(1, "1 time"),
        new RecordingDurationOption(2, "2 timer"),
        new RecordingDurationOption(4, "4 timer"),
        new RecordingDurationOption(6, "6 timer"),
        new RecordingDurationOption(8, "8 timer"),
        new RecordingDurationOption(10, "10 timer"),
        new RecordingDurationOption(12, "12 timer"),
    };

    public ObservableCollection<LocalRecording> Recordings { get; } = new();

    public bool HasNoRecordings => Recordings.Count == 0;
}
