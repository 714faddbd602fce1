/*
 * Backs a settings screen that fetches and installs app builds on Android, shows license dates,
 * runs timed recordings, lists and installs device releases, reboots the device, reorders
 * instrument cards and edits switch-input alarm rules. Most actions share one pattern: set a busy
 * flag, await one _api call, clear the flag, then write a localized status text from Strings.
 * While a recording runs, RefreshRecordingsAsync starts a timer that polls recording status every
 * five seconds, and it stops that timer otherwise. Card moves and switch-input edits go through
 * ScheduleAutoSave, and switch names are saved separately after a 900 ms debounce keyed by a
 * version counter.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Seltabex.Display.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    [RelayCommand]
    private async Task DownloadLatestApp()
    {
        // The busy flag covers only the version lookup here. It is set again once a download
        // actually starts.
        AppUpdateBusy = true;
        AppUpdateStatusText = Strings.Get("Settings_CheckingVersion");
        AppBuildInfo? info = await _api.GetLatestAppBuildAsync();
        AppUpdateBusy = false;
        if (info == null)
        {
            // When _remoteState.IsRemote is true, a failure is reported as a version-fetch
            // failure, otherwise as the device being unreachable. Any _api.LastError is appended
            // in parentheses and logged.
            AppUpdateStatusText = _remoteState.IsRemote
                ? Strings.Get("Settings_AppVersionFetchFailed")
                : Strings.Get("Settings_DeviceUnreachable");
            string? error = _api.LastError;
            if (!string.IsNullOrEmpty(error))
            {
                AppUpdateStatusText = AppUpdateStatusText + " (" + error + ")";
                DebugLog.Write("App-opdatering", "Versionsopslag fejlede: " + error);
            }
            return;
        }

        // A build without a download URL is treated as unavailable, and the server's own Message
        // is preferred over the generic text.
        if (!info.Available || string.IsNullOrWhiteSpace(info.DownloadUrl))
        {
            AppUpdateStatusText = info.Message ?? Strings.Get("Settings_NoAppVersion");
            return;
        }

        // Versions are compared as plain strings ignoring case, so 1.2.0 and 1.2 count as
        // different and the download proceeds.
        if (string.Equals(AppInfo.Current.VersionString, info.Version, StringComparison.OrdinalIgnoreCase))
        {
            AppUpdateStatusText = Strings.Format("Settings_AlreadyNewest", [info.Version]);
            return;
        }

        // Example: SizeBytes 15,728,640 divided by 1024 twice gives 15, shown as 15.0 in the
        // current culture's number format.
        string sizeMb = (info.SizeBytes / 1024d / 1024d).ToString("0.0");
        AppUpdateBusy = true;
        AppUpdateStatusText = Strings.Format("Settings_AppDownloadProgress", [info.Version, sizeMb, 0]);
        // Progress<int> posts its callback to the context captured when it is created here, so
        // percentage updates from the installer reach AppUpdateStatusText on that context.
        var progress = new Progress<int>(p =>
            AppUpdateStatusText = Strings.Format("Settings_AppDownloadProgress", [info.Version, sizeMb, p]));
        (AppPackageInstaller.Outcome outcome, string? detail) = await AppPackageInstaller.DownloadAndInstallAsync(
            info.DownloadUrl, info.Version ?? "ny", info.SizeBytes, progress);
        AppUpdateBusy = false;
        // Any outcome not listed leaves an empty status text.
        AppUpdateStatusText = outcome switch
        {
            AppPackageInstaller.Outcome.Started => Strings.Format("Settings_AppInstallStarted", [info.Version]),
            AppPackageInstaller.Outcome.NeedsPermission => Strings.Get("Settings_AppInstallNeedsPermission"),
            AppPackageInstaller.Outcome.DownloadFailed => Strings.Format("Settings_AppDownloadFailed", [detail ?? "-"]),
            AppPackageInstaller.Outcome.SignatureMismatch => Strings.Format("Settings_AppSignatureMismatch", [info.Version]),
            _ => "",
        };
    }

    /// <summary>
    /// Visible only on Android and only while the server has not disabled app updates, a state
    /// LoadAppUpdateVisibilityAsync keeps in _appUpdateDisabled.
    /// </summary>
    public bool ShowAppUpdate => DeviceInfo.Platform == DevicePlatform.Android && !_appUpdateDisabled;

    /// <summary>
    /// Does nothing off Android. A failed lookup leaves both the version note and the visibility
    /// flag unchanged.
    /// </summary>
    public async Task LoadAppUpdateVisibilityAsync()
    {
        if (DeviceInfo.Platform != DevicePlatform.Android)
        {
            return;
        }

        AppBuildInfo? info = await _api.GetLatestAppBuildAsync();
        if (info == null)
        {
            return;
        }

        if (info.Available && !string.IsNullOrWhiteSpace(info.Version))
        {
            _latestAppVersion = info.Version;
            UpdateAppVersionNote();
        }

        // Only an explicit false disables updates, and a null Enabled counts as enabled. The flag
        // is persisted and ShowAppUpdate is raised only when the value actually changes.
        bool disabled = info.Enabled == false;
        if (disabled == _appUpdateDisabled)
        {
            return;
        }

        _appUpdateDisabled = disabled;
        Preferences.Default.Set(AppUpdateDisabledKey, disabled);
        OnPropertyChanged(nameof(ShowAppUpdate));
    }

    /// <summary>
    /// Fills the three license labels from _store.License, and shows "--" in each when no license
    /// is loaded.
    /// </summary>
    public void RefreshLicenseInfo()
    {
        LicenseStatus? license = _store.License;
        if (license == null)
        {
            LicenseKeyText = "--";
            LicensePurchasedText = "--";
            LicenseExpiresText = "--";
            return;
        }

        // A demo license shows a fixed label instead of any key.
        LicenseKeyText = license.IsDemo
            ? "Demo"
            : string.IsNullOrWhiteSpace(license.LicenseKey) ? "--" : license.LicenseKey;
        LicensePurchasedText = license.PurchasedUtc is DateTime purchased
            ? purchased.ToLocalTime().ToString("d. MMMM yyyy")
            : Strings.Get("Settings_KnownAfterNextCheck");

        // A license with no expiry date reads as never expiring for a demo, otherwise as unknown.
        if (license.ExpiresUtc is not DateTime expires)
        {
            LicenseExpiresText = license.IsDemo ? Strings.Get("Settings_NeverExpires") : "--";
            return;
        }

        string date = expires.ToLocalTime().ToString("d. MMMM yyyy");
        // Remaining days are rounded up, so part of a day counts as a whole day. 1.2 days gives 2
        // and 0.3 gives 1. -0.5 gives 0, shown as expiring today. Only from a full day past
        // expiry, such as -1.2 giving -1, does it read as expired.
        int daysLeft = (int)Math.Ceiling((expires - DateTime.UtcNow).TotalDays);
        LicenseExpiresText = daysLeft switch
        {
            < 0 => Strings.Format("Settings_LicenseExpired", [date]),
            0 => Strings.Format("Settings_LicenseExpiresToday", [date]),
            1 => Strings.Format("Settings_LicenseOneDayLeft", [date]),
            _ => Strings.Format("Settings_LicenseDaysLeft", [date, daysLeft]),
        };
    }

    [RelayCommand]
    private async Task StopRecordingAsync()
    {
        RecordingBusy = true;
        bool stopped = await _api.StopRecordingAsync();
        RecordingBusy = false;
        // The refresh runs even after a failed stop, so the list and timer follow the device's
        // actual state.
        RecordingStatusText = Strings.Get(stopped ? "Settings_RecordingStopping" : "Settings_RecordingStopFailed");
        await RefreshRecordingsAsync();
    }

    [RelayCommand]
    private async Task StartRecordingAsync()
    {
        RecordingBusy = true;
        // With no duration selected, it falls back to 300 seconds.
        int seconds = SelectedRecordingDuration?.Seconds ?? 300;
        StartRecordingResult? result = await _api.StartRecordingAsync(seconds);
        RecordingBusy = false;
        // A null result means the call failed. Otherwise the device's Message takes precedence
        // over the generic started or failed text.
        RecordingStatusText = result == null
            ? Strings.Get("Settings_RecordingStartFailed")
            : result.Started
                ? result.Message ?? Strings.Get("Settings_RecordingStarted")
                : result.Message ?? Strings.Get("Settings_RecordingStartFailed");
        await RefreshRecordingsAsync();
    }

    /// <summary>
    /// Creates the polling timer only once. Calls made while a timer exists do nothing.
    /// </summary>
    private void EnsureRecordingTimer()
    {
        if (_recordingTimer != null)
        {
            return;
        }

        // System.Timers.Timer raises Elapsed on a thread-pool thread, so the refresh is marshalled
        // to the main thread, where the bound collection and properties change.
        _recordingTimer = new System.Timers.Timer(5000);
        // Nothing awaits this async event handler, so exceptions are caught inside it and only
        // logged.
        _recordingTimer.Elapsed += async (_, _) =>
        {
            try
            {
                await MainThread.InvokeOnMainThreadAsync(() => RefreshRecordingsAsync());
            }
            catch (Exception ex)
            {
                // The next tick tries again.
                DebugLog.Write("Optagelse", "Opdatering af optagelser fejlede: " + ex.Message);
            }
        };
        _recordingTimer.Start();
    }

    /// <summary>
    /// Does nothing when no timer exists. Clearing the field lets EnsureRecordingTimer create a new
    /// timer later.
    /// </summary>
    private void StopRecordingTimer()
    {
        _recordingTimer?.Stop();
        _recordingTimer?.Dispose();
        _recordingTimer = null;
    }

    /// <summary>
    /// Updates the recording status first, then replaces the recording list. Either part is skipped
    /// when its call returns null, which leaves the previous values shown.
    /// </summary>
    public async Task RefreshRecordingsAsync()
    {
        RecordingStatus? status = await _api.GetRecordingStatusAsync();
        if (status != null)
        {
            // The previous state is kept so that a recording which ended between two polls is
            // reported as done.
            bool wasRecording = IsRecording;
            IsRecording = status.IsRecording;
            if (status.IsRecording && status.SecondsRemaining is int remaining)
            {
                // Example: 125 seconds shows as 2 minutes 5 seconds, while 45 seconds is shown in
                // seconds only.
                RecordingStatusText = remaining >= 60
                    ? Strings.Format("Settings_RecordingRemainingMinutes", [remaining / 60, remaining % 60])
                    : Strings.Format("Settings_RecordingRemainingSeconds", [remaining]);
                EnsureRecordingTimer();
            }
            else if (!string.IsNullOrEmpty(status.LastError))
            {
                // A reported error takes priority over the done message.
                RecordingStatusText = Strings.Format("Settings_RecordingLastFailed", [status.LastError]);
                StopRecordingTimer();
            }
            else if (wasRecording)
            {
                RecordingStatusText = Strings.Get("Settings_RecordingDone");
                StopRecordingTimer();
            }
            else
            {
                // No recording and no transition: only the timer stops, and the status text stays
                // as it was.
                StopRecordingTimer();
            }
        }

        List<LocalRecording>? recordings = await _api.GetRecordingsAsync();
        if (recordings == null)
        {
            return;
        }

        // The list is refilled in place, so bindings to Recordings stay attached.
        Recordings.Clear();
        foreach (LocalRecording recording in recordings)
        {
            Recordings.Add(recording);
        }
        OnPropertyChanged(nameof(HasNoRecordings));
    }

    [RelayCommand]
    private async Task DeleteRecording(LocalRecording recording)
    {
        // The row stays in the list when the device refuses the delete.
        if (!await _api.DeleteRecordingAsync(recording.Id))
        {
            return;
        }

        Recordings.Remove(recording);
        OnPropertyChanged(nameof(HasNoRecordings));
    }

    /// <summary>
    /// On a failed call, only the status text changes and the previous release list stays.
    /// </summary>
    public async Task LoadAvailableUpdatesAsync()
    {
        UpdateCheckBusy = true;
        AvailableUpdatesResult? result = await _api.GetAvailableUpdatesAsync();
        UpdateCheckBusy = false;
        if (result == null)
        {
            UpdateStatusText = Strings.Get("Settings_VersionFetchFailed");
            return;
        }

        InstalledVersion = result.InstalledVersion;
        AvailableReleases.Clear();
        foreach (ReleaseSummary release in result.Releases)
        {
            AvailableReleases.Add(release);
        }
        UpdateLatestAvailable();

        // A selected release whose version is no longer offered is cleared, so
        // InstallSelectedUpdateAsync asks for a new choice.
        if (SelectedRelease != null && !AvailableReleases.Any(r => r.Version == SelectedRelease.Version))
        {
            SelectedRelease = null;
        }

        // Priority order: no central connection, then an empty release list, then a description of
        // any pending request for the device.
        UpdateStatusText = !result.Connected
            ? Strings.Get("Settings_NoCentralConnection")
            : AvailableReleases.Count == 0
                ? Strings.Get("Settings_NoVersionsAvailable")
                : DescribeUpdateRequest(result.Request, result.InstalledVersion);
        // The device version note shows the request description only while connected.
        UpdateDeviceVersionNote(result.Connected ? DescribeUpdateRequest(result.Request, result.InstalledVersion) : "");
    }

    /// <summary>
    /// Returns null when the call fails, otherwise the installed version paired with the current
    /// update request.
    /// </summary>
    public async Task<(string, UpdateRequestInfo)?> PollRemoteUpdateAsync()
    {
        AvailableUpdatesResult? result = await _api.GetAvailableUpdatesAsync();
        return result == null ? null : (result.InstalledVersion, result.Request);
    }

    public static string DescribeRemoteRequest(UpdateRequestInfo request, string installed) =>
        DescribeUpdateRequest(request, installed);

    /// <summary>
    /// Returns an empty string when there is no request, no version, or the requested version is
    /// already installed (compared ignoring case), so a finished update leaves no note.
    /// </summary>
    private static string DescribeUpdateRequest(UpdateRequestInfo? request, string? installed)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.Version))
        {
            return "";
        }

        if (string.Equals(request.Version, installed, StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        // The waitingForWifi arm must stay above the plain Pending arm, because switch arms are
        // tested in order.
        return request.Status switch
        {
            "Pending" when request.Error == "waitingForWifi" => Strings.Format("Settings_UpdateWaitingForWifi", [request.Version]),
            "Pending" => Strings.Format("Settings_UpdateQueued", [request.Version]),
            "Installing" => Strings.Format("Settings_UpdateInstallingRemote", [request.Version]),
            "Failed" => Strings.Format("Settings_UpdateFailedRemote", [request.Version, request.Error ?? "-"]),
            _ => "",
        };
    }

    /// <summary>
    /// DeviceOnline is a nullable bool. Unknown (null) counts as available, so only an explicit
    /// false marks the device offline.
    /// </summary>
    public bool DeviceInternetAvailable => DeviceOnline != false;

    public bool DeviceOffline => DeviceOnline == false;

    public async Task LoadDeviceInternetAsync()
    {
        DeviceOnline = await _api.GetDeviceInternetAsync();
    }

    /// <summary>
    /// Rebooting is offered only on a local connection, and not while a reboot is already running.
    /// </summary>
    public bool CanReboot => !_remoteState.IsRemote && !RebootBusy;

    public async Task RebootDeviceAsync()
    {
        RebootBusy = true;
        RebootStatusText = "";
        bool accepted = await _api.RebootDeviceAsync();
        RebootStatusText = accepted
            ? Strings.Get("Settings_Rebooting")
            : Strings.Format("Settings_RebootFailed", [_api.LastError ?? "-"]);
        if (!accepted)
        {
            RebootBusy = false;
            return;
        }

        // After an accepted reboot, the busy flag is held for two minutes, which keeps CanReboot
        // false while the device restarts.
        await Task.Delay(TimeSpan.FromMinutes(2));
        RebootBusy = false;
    }

    public async Task InstallSelectedUpdateAsync()
    {
        if (SelectedRelease == null)
        {
            UpdateStatusText = Strings.Get("Settings_ChooseVersionFirst");
            return;
        }

        UpdateInstallBusy = true;
        UpdateStatusText = Strings.Format("Settings_InstallingVersion", [SelectedRelease.Version]);
        UpdateInstallResult? result = await _api.InstallUpdateAsync(SelectedRelease.Version);
        // A success with Queued set means the device installs later. Any other success uses the
        // device's Message or a restarting text.
        UpdateStatusText = result == null
            ? Strings.Get("Settings_InstallFailed")
            : result.Success
                ? result.Queued
                    ? Strings.Format("Settings_UpdateQueued", [SelectedRelease.Version])
                    : result.Message ?? Strings.Get("Settings_InstalledRestarting")
                : result.Message ?? Strings.Get("Settings_InstallFailed");
        UpdateInstallBusy = false;
    }

    [RelayCommand]
    private void MoveCardUp(InstrumentCardRow row)
    {
        // IndexOf returns -1 for a row that is not in the list, and the check rejects that along
        // with the top row.
        int index = InstrumentCards.IndexOf(row);
        if (index <= 0)
        {
            return;
        }

        InstrumentCards.Move(index, index - 1);
        // The moved card is reselected so the highlight follows it.
        SelectCard(row);
        ScheduleAutoSave();
    }

    [RelayCommand]
    private void MoveCardDown(InstrumentCardRow row)
    {
        int index = InstrumentCards.IndexOf(row);
        // Rejects a row that is not found, as well as the last row.
        if (index < 0 || index >= InstrumentCards.Count - 1)
        {
            return;
        }

        InstrumentCards.Move(index, index + 1);
        SelectCard(row);
        ScheduleAutoSave();
    }

    [RelayCommand]
    private void SelectCard(InstrumentCardRow row)
    {
        foreach (InstrumentCardRow card in InstrumentCards)
        {
            // Reference equality selects exactly the given row and clears every other.
            card.IsSelected = ReferenceEquals(card, row);
        }
    }

    [RelayCommand]
    private async Task DeleteSensorName(SensorNameRow row)
    {
        // The row leaves the list before the device is asked to delete the name.
        SensorNameRows.Remove(row);
        OnPropertyChanged(nameof(HasNoSensorNames));
        await _api.DeleteSensorNameAsync(row.SensorType, row.InstanceKey);
    }

    public ObservableCollection<SwitchInputRow> SwitchInputs { get; } = [];

    public bool SwitchBanksMissing => !SwitchBanksSeen;

    /// <summary>
    /// Counts the enabled rules. When there are none, it shows the off text.
    /// </summary>
    public string SwitchInputSummary
    {
        get
        {
            int active = SwitchInputs.Count(r => r.Enabled);
            if (active != 0)
            {
                return Strings.Format("SwitchAlarm_ActiveCount", [active]);
            }
            return Strings.Get("Settings2_Off");
        }
    }

    /// <summary>
    /// Builds one option per channel of every switch bank in _store.BusData, ordered by instance,
    /// then source, then channel. It also records in SwitchBanksSeen whether any bank exists.
    /// </summary>
    private List<SwitchChannelOption> BuildSwitchChannelOptions()
    {
        List<BusSwitchBank> banks = _store.BusData?.SwitchBanks ?? new List<BusSwitchBank>();
        SwitchBanksSeen = banks.Count > 0;

        // Instances reported by more than one source need the source in the label.
        HashSet<int> sharedInstances = banks
            .GroupBy(b => b.Instance)
            .Where(g => g.Select(b => b.Source).Distinct().Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();

        // Example: if instance 3 comes from two sources, each of its options carries that source
        // in its label and in Source. Options of any other instance have a null Source.
        List<SwitchChannelOption> options = [];
        foreach (BusSwitchBank bank in banks.OrderBy(b => b.Instance).ThenBy(b => b.Source))
        {
            foreach (BusSwitchChannel channel in bank.Channels.OrderBy(c => c.Channel))
            {
                // State 1 is on, 2 is fault, and any other value reads as off.
                string state = Strings.Get(channel.State switch
                {
                    1 => "SwitchAlarm_StateOn",
                    2 => "SwitchAlarm_StateFault",
                    _ => "SwitchAlarm_StateOff",
                });
                bool shared = sharedInstances.Contains(bank.Instance);
                string label = shared
                    ? Strings.Format("SwitchAlarm_ChannelLabelSource", [bank.Instance, channel.Channel, state, bank.Source])
                    : Strings.Format("SwitchAlarm_ChannelLabel", [bank.Instance, channel.Channel, state]);
                // A stored sensor name for the key instance:channel, such as 3:2, is placed in
                // front of the label.
                string? name = _store.FindSensorName("switch", $"{bank.Instance}:{channel.Channel}");
                if (!string.IsNullOrEmpty(name))
                {
                    label = name + " · " + label;
                }
                options.Add(new SwitchChannelOption(bank.Instance, channel.Channel, shared ? bank.Source : null, label));
            }
        }
        return options;
    }

    /// <summary>
    /// Rows are rebuilt only when the incoming rules differ from the current rows, compared in
    /// their JSON form, so reloading unchanged settings does not reset the rows.
    /// </summary>
    private void LoadSwitchInputs(AlarmSettings alarms)
    {
        List<SwitchInputRule> rules = alarms.SwitchInputs ?? new List<SwitchInputRule>();
        // With no rows yet, the comparison is skipped and rows are always built.
        if (SwitchInputs.Count > 0
            && JsonSerializer.Serialize(rules) == JsonSerializer.Serialize(SwitchInputRules()))
        {
            return;
        }

        List<SwitchChannelOption> options = BuildSwitchChannelOptions();
        SwitchInputs.Clear();
        foreach (SwitchInputRule rule in rules)
        {
            SwitchInputs.Add(new SwitchInputRow(WithSensorName(rule), options, OnSwitchInputChanged));
        }
        OnPropertyChanged(nameof(SwitchInputSummary));
    }

    /// <summary>
    /// Used for adds and deletes: it refreshes the summary and autosave but never schedules a name
    /// save.
    /// </summary>
    private void OnSwitchInputChanged()
    {
        OnSwitchInputChanged(null, null);
    }

    private void OnSwitchInputChanged(SwitchInputRow? row, string? property)
    {
        OnPropertyChanged(nameof(SwitchInputSummary));
        ScheduleAutoSave();
        // Only edits to a row's name or chosen channel lead to a sensor-name save.
        if (row != null && property is "Name" or "SelectedChannel")
        {
            ScheduleSwitchNameSave(row);
        }
    }

    private void ScheduleSwitchNameSave(SwitchInputRow row)
    {
        // The counter is shared by all rows, so a later edit on any row supersedes a save that is
        // still waiting.
        int version = ++_switchNameVersion;
        _ = SaveSwitchNameAsync(row, version);
    }

    private async Task SaveSwitchNameAsync(SwitchInputRow row, int version)
    {
        // If a newer edit bumps _switchNameVersion during this wait, this save is dropped.
        await Task.Delay(900);
        if (version != _switchNameVersion)
        {
            return;
        }

        SwitchChannelOption? channel = row.SelectedChannel;
        // Nothing is saved without a channel and a non-blank name.
        if (channel == null || string.IsNullOrWhiteSpace(row.Name))
        {
            return;
        }

        string key = $"{channel.Bank}:{channel.Channel}";
        string name = row.Name.Trim();
        // The call is skipped when the trimmed name already matches the stored one.
        if (_store.FindSensorName("switch", key) == name)
        {
            return;
        }

        await _api.SetSensorNameAsync("switch", key, name);
    }

    /// <summary>
    /// Fills a blank rule name from the stored sensor name for its bank and channel. The rule is
    /// changed in place and then returned.
    /// </summary>
    private SwitchInputRule WithSensorName(SwitchInputRule rule)
    {
        if (string.IsNullOrWhiteSpace(rule.Name))
        {
            string? name = _store.FindSensorName("switch", $"{rule.BankInstance}:{rule.Channel}");
            if (!string.IsNullOrEmpty(name))
            {
                rule.Name = name;
            }
        }
        return rule;
    }

    [RelayCommand]
    private void AddSwitchInput()
    {
        List<SwitchChannelOption> options = BuildSwitchChannelOptions();
        // Gathers the bank and channel pairs already in use, so the new rule takes the first
        // unused option in the ordered list.
        HashSet<(int?, int?)> brugt = SwitchInputs
            .Select(r => (r.SelectedChannel?.Bank, r.SelectedChannel?.Channel))
            .ToHashSet();
        SwitchChannelOption? free = options.FirstOrDefault(o => !brugt.Contains((o.Bank, o.Channel)));

        // A stored sensor name is preferred, otherwise a numbered default uses the row count plus
        // one. With no free channel, the rule falls back to bank 0, channel 1 and no source.
        SwitchInputRule rule = new()
        {
            Name = (free == null ? null : _store.FindSensorName("switch", $"{free.Bank}:{free.Channel}"))
                ?? Strings.Format("SwitchAlarm_DefaultName", [SwitchInputs.Count + 1]),
            BankInstance = free?.Bank ?? 0,
            Channel = free?.Channel ?? 1,
            Source = free?.Source,
        };
        SwitchInputs.Add(new SwitchInputRow(rule, options, OnSwitchInputChanged));
        // Refreshes the summary and schedules an autosave for the new row.
        OnSwitchInputChanged();
    }

    [RelayCommand]
    private void DeleteSwitchInput(SwitchInputRow? row)
    {
        if (row == null)
        {
            return;
        }

        SwitchInputs.Remove(row);
        OnSwitchInputChanged();
    }

    /// <summary>
    /// Converts the rows back into rules, the form LoadSwitchInputs compares against.
    /// </summary>
    private List<SwitchInputRule> SwitchInputRules() =>
        SwitchInputs.Select(r => r.ToRule()).ToList();
}
